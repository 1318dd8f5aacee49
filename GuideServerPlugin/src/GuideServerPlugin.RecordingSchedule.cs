/*
 * Renders the recording-schedule page as an HTML fragment, with one column for each enabled replay
 * unit in WiRNSMain.replays. A header shows the guide refresh time read from the registry and a
 * Refresh form. Each unit then gets a nested table: its header row carries its own Refresh form,
 * and its body lists the unit's guide entries, sorted by a composite string key. Each row's icon,
 * colour, hover text and edit link come from the entry's channel type, padding, days of week and
 * stored count. Any exception while building the body discards the partial page and returns a
 * short error message instead.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Web;
using System.Collections;
using Microsoft.Win32;

namespace WiRNS
{
    public partial class GuideServerPlugin
    {
        /// <summary>
        /// The result is a fragment. It has a title tag but no HTML or BODY tags, and it is never
        /// null.
        /// </summary>
        private string DoRecordingSchedule()
        {
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration\pageformat", false);
            string todocolor = (string)regKey.GetValue("todoNo", "#FF0000");
            regKey.Close();
            DateTime now = DateTime.Now;
            StringBuilder page = new StringBuilder();
            RegistryKey guidereg;
            string guideTime;
            string s;
            DateTime dt;
            try
            {
                guidereg = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
                guideTime = (string)guidereg.GetValue("GuideRefreshed");
                s = "";
                try
                {
                    // Reformats the stored refresh time with the shared WiRNSMain.dtf format
                    // provider; the "G" pattern gives the date plus the long time.
                    s = Convert.ToDateTime(guideTime).ToString("G", WiRNSMain.dtf);
                }
                catch (Exception) //GuideTime is null
                {
                    // Any value that Convert.ToDateTime cannot parse ends up here, so the header
                    // reads "Last Refresh: Failed" and the page is still built.
                    s = "Failed";
                }
				page.Append("<title>WiRNS - Recording Schedule List</title>");
                page.Append("<TABLE CLASS=\"pageheader\" BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR>");
                page.Append("<TD><IMG SRC=\"/img/guideimage/?color=banner1&type=WiRNS\"><FONT FACE=\"Verdana\" SIZE=\"3\" WIDTH=\"99%\">Recording Schedule List</FONT></TD>");
                page.Append("<TD align=\"center\"><FONT FACE=\"Verdana\" SIZE=\"2\">Last Refresh: "+s+"</FONT> <FORM METHOD=\"POST\" ACTION=\"/manage/RecordingScheduleRefresh\" STYLE=\"DISPLAY:INLINE\"><INPUT TYPE=\"submit\" VALUE=\"Refresh\" TITLE=\"Press to refresh schedules\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px\"></FORM></TD>");
                page.Append("<TD align=\"right\"><FONT FACE=\"Verdana\" SIZE=\"2\">Date: "+now.ToString("G", WiRNSMain.dtf)+"</FONT></TD></TR></TABLE>");
                page.Append("</DIV>");
                // popUp names each new window after the current time in milliseconds, so repeated
                // clicks open separate windows rather than reusing one. The eval keeps each handle
                // in a global named "page" followed by that number.
                page.Append("<SCRIPT LANGUAGE=\"JavaScript\">function popUp(URL) {"
                    +"\nday = new Date();"
                    +"\nid = day.getTime();"
                    +"\neval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=0,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=1,width=530,height=420,left = 262,top = 134');\");}\n</script>");
                page.Append(WiRNSMain.pupWindow);
                page.Append("<SCRIPT language=JavaScript>contentTop();</SCRIPT>");
                page.Append("<TABLE CELLPADDING=0 CELLSPACING=0 BORDER=1><TR VALIGN=\"TOP\">");
                // Each replay adds one cell to this single table row, so the units appear side by
                // side; i is also part of the DIV id of every row.
                for (int i = 0; i < WiRNSMain.replays.Count; i++)
                {
                    Replay.ReplayType replay = (Replay.ReplayType)WiRNSMain.replays.GetByIndex(i);
                    // Five columns match the five cells of each schedule row: index, title, icon,
                    // time and duration. The optional priority column raises this to six so the
                    // header row still spans the whole nested table.
                    int colspan=5;
                    string shifted = "";
                    string rowcolor = "darkrow";
                    // The extra cell holds argument {5}, the priority string. It is inserted
                    // between the title and icon cells only for units with rtvtype 5000 or more
                    // that are not remote.
                    if (WiRNSMain.config.showClawfoot && replay.rtvtype>=5000 && !replay.RemoteReplay)
                    {
                        colspan++;
                        shifted = "<TD ALIGN=\"RIGHT\">{5}</TD>";
                    }
                    // Units of rtvtype 4998 or 4999, and disabled units, get no column at all, yet
                    // they still advance i.
                    if (replay.rtvtype != 4998 && replay.rtvtype != 4999 
                        && replay.enabled)
                    {
                        string label = replay.name;
                        string color = replay.color;
                        string todoc="";
                        page.Append("<TD><TABLE CELLPADDING=2 CELLSPACING=2 BORDER=1>");
                        string replaycolor = " COLOR=\"white\" ";
                        if (replay.UpdateFailed)
                            replaycolor = " COLOR = \"red\" ";
                        // Braces in the unit key are doubled because this form becomes part of an
                        // AppendFormat format string, where a lone brace would throw a
                        // FormatException. For example, key "{abc}" is written as "{{abc}}" and
                        // renders back as "{abc}".
                        string refresh = "<FORM METHOD=\"POST\" ACTION=\"/manage/RecordingScheduleRefresh\" STYLE=\"DISPLAY:INLINE\"><INPUT TYPE=\"HIDDEN\" NAME=\"replay\" VALUE=\"" + Convert.ToString(WiRNSMain.replays.GetKey(i)).Replace("{", "{{").Replace("}", "}}") + "\"><INPUT TYPE=\"submit\" VALUE=\"Refresh\" TITLE=\"Press to refresh schedules\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px\"></FORM>";
                        string updatetime = "";
                        // With a guideFileTime of zero, no update time is shown. Otherwise the
                        // converted time is shown in local time after " @ ".
                        if (replay.guideFileTime != 0)
                        {
                            DateTime ut = WiRNSMain.MakeTime(replay.guideFileTime);
                            DateTime lt = ut.ToLocalTime();
                            string gt = lt.ToString("g", WiRNSMain.dtf);
                            // Removes the space before the meridiem, so "9:15 PM" becomes
                            // "9:15PM".
                            gt = gt.Replace(" AM", "AM");
                            gt = gt.Replace(" PM", "PM");
                            updatetime = " @ " + gt;
                        }
                        page.AppendFormat("<TR><TD BGCOLOR=\"#29414A\" COLSPAN=\"" + colspan + "\"><FONT FACE=\"Verdana\""
                            +replaycolor + "SIZE=\"2\"><B>"+refresh+"<I>{0}</I>: {2} {3}{4} {1}</B></TD></TR>",
                            HttpUtility.HtmlEncode(label),todoc,replay.guideEntries.Count,
                            replay.guideEntries.Count==1?"schedule":"schedules",
                            updatetime);
                        //Sort replay schedules
                        SortedList sl = new SortedList();
                        // SortedList orders by its string key, so entries appear grouped by label,
                        // then channel type, then automatic before manual, then guide index and
                        // channel ID. Two entries that produce the same key make Add throw; the
                        // catch below then replaces the whole page with the error message.
                        for (int m = 0; m < replay.guideEntries.Count; m++)
                        {
                            Replay.ReplayGuideEntry rge = (Replay.ReplayGuideEntry)replay.guideEntries[m];
                            // Zero-padding guideIndex to four digits and channelID to ten makes
                            // string order match numeric order for non-negative values. For
                            // example, index 12 becomes "0012" and sorts before 100 ("0100"). The
                            // manual digit is "1" when autorecord is 0, so automatic entries come
                            // first.
                            sl.Add(rge.label + "\t" + rge.channelType.ToString("D1")
                                + (rge.autorecord == 0 ? "1" : "0")
                            + rge.guideIndex.ToString("D4") + rge.channelID.ToString("D10"), rge);
                        }
                        // j counts the rows within this unit and, together with i, forms each
                        // row's DIV id.
                        int j = 0;
                        for (int k = 0; k < sl.Count; k++)
                        {
                            Replay.ReplayGuideEntry rge = (Replay.ReplayGuideEntry)sl.GetByIndex(k);
                            int channelID = rge.channelID;
                            int daysOfWeek = rge.daysOfWeek;
                            int category = rge.category;
                            bool manual = false;
                            int showType = rge.channelType;
                            string schedIMG = null;
                            int recordLimit = rge.repeat;
                            string recordType = showType.ToString();
                            if (rge.autorecord == 0)
                                manual = true;
                            // Bit 1 of flags sets received; for example, flags 6 (binary 110)
                            // gives (6>>1)&1 = 1. Received changes the hover text from "Records"
                            // to "Received" and removes the title search link.
                            bool received = ((rge.flags >> 1) & 1) == 1;
                            int st = rge.showTime;
                            DateTime startTime = WiRNSMain.MakeTime(st);
                            int beforePad = 0;
                            int afterPad = 0;
                            string received_recording = received ? "Received" : "Records";
                            string infonote = null;
                            bool blackout = false;
                            switch (showType)
                            {
                                case 4: //Zone
                                    schedIMG = "color=" + color + "&type=zone";
                                    // A zone, like a theme below, counts as blacked out when its
                                    // minutes value is zero.
                                    if (rge.minutes == 0)
                                        blackout = true;
                                    break;
                                case 3: //Record
                                    schedIMG = "color=" + color + "&type=single";
                                    if (rge.spaceAllocated == 0)
                                        schedIMG += "&open=open";
                                    if (manual)
                                        schedIMG += "&manual=manual";
                                    else
                                    {
                                        beforePad = rge.beforePadding;
                                        afterPad = rge.afterPadding;
                                        if (beforePad != 0 || afterPad != 0)
                                            schedIMG += "&padded=padded";
                                    }
                                    string st_str = startTime.ToLocalTime().ToString("d");
                                    infonote = "Scheduled to record on " + startTime.ToLocalTime().ToString("dddd ") + st_str;
                                    // A one-off recording is blacked out once its end has passed,
                                    // measured as local start plus duration plus after-padding.
                                    // For example, a 30-minute show starting at 8:00 with 5
                                    // minutes of after-padding is blacked out from 8:35 on.
                                    if (startTime.ToLocalTime().AddMinutes(rge.showDuration + afterPad) <= now)
                                        blackout = true;
                                    break;
                                case 2:
                                    schedIMG = "color=" + color + "&type=theme";
                                    if (rge.minutes == 0)
                                        blackout = true;
                                    break;
                                case 1:
                                    schedIMG = "color=" + color + "&type=double";
                                    if (rge.spaceAllocated == 0)
                                        schedIMG += "&open=open";
                                    if (manual)
                                    {
                                        schedIMG += "&manual=manual";
                                        // daysOfWeek is a day mask: 127 (all seven low bits set)
                                        // reads as every day, 0 as none, and any other value is
                                        // turned into day names by GetRecordDays.
                                        if (daysOfWeek == 127)
                                            infonote = "Scheduled to record every day";
                                        else if (daysOfWeek == 0)
                                        {
                                            infonote = "Not scheduled to record";
                                            blackout = true;
                                        }
                                        else
                                            infonote = "Scheduled to record every " + WiRNSMain.GetRecordDays(daysOfWeek);
                                    }
                                    else
                                    {
                                        // Automatic recurring entries take their padding only when
                                        // at least one day is set. With no days, padding stays 0,
                                        // so neither the padded marker nor the padding text
                                        // appears.
                                        if (daysOfWeek == 0)
                                        {
                                            infonote = "Not scheduled to record";
                                            blackout = true;
                                        }
                                        else
                                        {
                                            beforePad = rge.beforePadding;
                                            afterPad = rge.afterPadding;
                                            if (daysOfWeek == 127)
                                                infonote = "Scheduled to record on any day";
                                            else
                                                infonote = "Scheduled to record any " + WiRNSMain.GetRecordDays(daysOfWeek);
                                        }
                                        if (beforePad != 0 || afterPad != 0)
                                            schedIMG += "&padded=padded";
                                    }
                                    // For recurring entries the hover text shows the keep count
                                    // instead of Records/Received. A repeat of 0 also forces
                                    // recordType to "2" for the edit link; for example, keep 3
                                    // with repeat 0 gives "Keep 3 first run  episodes".
                                    received_recording = "Keep " + rge.keep;
                                    if (recordLimit == 0)
                                    {
                                        recordType = "2";
                                        received_recording += " first run ";
                                    }
                                    received_recording += " " + (rge.keep == 1 ? "episode" : "episodes");
                                    break;
                            }
                            // The icon is layered. The foreground image's color parameter is yes
                            // or no depending on blackout, and the type-specific query built above
                            // supplies the background image.
                            if (schedIMG != null)
                                schedIMG = "<IMG SRC=\"/img/guideimage/?color=" + (blackout ? "no" : "yes") + "&type=record\" BORDER=\"0\" style=\"background-image: url(/img/guideimage/?" + schedIMG + "); background-repeat: no-repeat; background-position:center center\">";
                            string message_color = "black";
                            if (blackout)
                                message_color = todocolor;
                            int duration = rge.showDuration;
                            string strDuration = System.Convert.ToString(duration) + "m";
                            string time = "&nbsp;";
                            string guideIndex = "&nbsp;";
                            // The link ends with a quote followed by target="_blank". Once
                            // inserted inside HREF="...", it closes the attribute and opens the
                            // search in a new window.
                            string guideData = "/manage/ShowSearch?option=is&field=title&showtitle=" + HttpUtility.UrlEncode(rge.showTitle) + "\" target=\"_blank";
                            string recordLink = null;
                            long reservedslots = rge.spaceAllocated;
                            // Only single and recurring entries have a start time and tuning
                            // index. Theme and zone rows show "Any" and an hour-based duration
                            // instead of minutes.
                            if (showType == 1 || showType == 3)
                            {
                                time = startTime.ToLocalTime().ToString("h:mm tt");
                                guideIndex = rge.guideIndex.ToString();
                            }
                            else if (showType == 2 || showType == 4)
                            {
                                // Minutes are shown in whole hours, adding a half when the
                                // remainder is 30 or more. For example, 150 gives "2&frac12;h", 45
                                // gives "&frac12;h" (the 0 is dropped) and 20 gives "0h".
                                int hours = rge.minutes / 60;
                                strDuration = hours.ToString();
                                if (rge.minutes % 60 >= 30)
                                {
                                    if (hours == 0)
                                        strDuration = "";
                                    strDuration += "&frac12;";
                                }
                                strDuration += "h";
                                guideIndex = "Any";
                                
                            }
                            string quality = WiRNSMain.GetQuality(rge.Quality,true);
                            if (reservedslots != 0)
                            {
                                received_recording = received_recording + " reserved";
                            }
                            received_recording = received_recording + " at " + quality + " quality";
                            string priority="";

                            if (showType == 1 || showType == 3)
                            {
                                // The edit link passes every field of the entry to SlotRequest.
                                // Manual entries add manual=1, and add the input source only when
                                // channelTuning is 65535 and tmsid is 0. Any apostrophe left by
                                // EscapeDataString becomes %27 so it cannot end the single-quoted
                                // JavaScript argument.
                                recordLink = "javascript:popUp('/manage/SlotRequest?ShowTime=" + rge.showTime +
                                    "&year=" + startTime.Year + "&month=" + startTime.Month +
                                    "&day=" + startTime.Day + "&hour=" + startTime.Hour +
                                    "&minute=" + startTime.Minute + "&duration=" + duration +
                                    "&title=" + WiRNSMain.EncodeHex(rge.showTitle) + "&Action=Change"
                                    + "&channelID=" + channelID + "&daysofweek=" + daysOfWeek
                                    + "&category=" + category
                                    + "&prepad=" + rge.beforePadding
                                    + "&postpad=" + rge.afterPadding
                                    + "&keep=" + rge.keep
                                    + "&replayid=" + Uri.EscapeDataString(label).Replace("'", "%27")
                                    + "&guaranteed=" + reservedslots
                                    + "&quality=" + rge.Quality
                                    + "&recordtype=" + recordType
                                    + "&programID=recording"
                                    + "&tuning=" + rge.guideIndex
                                    + (manual ? "&manual=1" + (rge.channelTuning == 65535 && rge.tmsid==0 ? "&input=" + rge.inputSource : "") : "")
                                    + "&tmsid=" + rge.tmsid
                                    + "&stored=" + rge.stored
                                    + "')";
                                // The entry priority appears as "+N" in the hover note only on
                                // units with rtvtype 5000 or more that are not remote, and only
                                // when it is positive. The same string fills the optional priority
                                // column.
                                if (replay.rtvtype >= 5000 && !replay.RemoteReplay && rge.showPriority>0)
                                {
                                    priority = "+" + rge.showPriority;
                                    infonote = infonote + " with priority " + priority;
                                }
                            }
                            if (manual || received)
                                guideData = "javascript://";
                            if (showType == 2 || showType == 4)
                            {
                                if (showType == 2)
                                    guideData = "/manage/ShowSearch?option=theme&field=" +rge.channelTuning + "&showtitle=" + HttpUtility.UrlEncode(rge.showTitle) + "\" target=\"_blank";
                                else
                                    guideData = "/manage/ShowSearch?option=zone&showtitle=" + rge.suzuki + "\" target=\"_blank";

                                // Theme and zone edit links send the theme flags, suzuki, minutes
                                // and themePriority (as clawfoot) instead of a time slot.
                                recordLink = "javascript:popUp('/manage/SlotRequest?title=" + WiRNSMain.EncodeHex(rge.showTitle) +
                                    "&Action=Change&channelID=" + channelID 
                                    + "&replayid=" + Uri.EscapeDataString(label).Replace("'", "%27")
                                    + "&guaranteed=" + reservedslots
                                    + "&quality=" + rge.Quality
                                    + "&channeltype=" + recordType
                                    + "&programID=recording&category=" + rge.category
                                    + "&label=" + WiRNSMain.EncodeHex(rge.showTitle) 
                                    + "&themeflags=" + rge.channelTuning
                                    + "&suzuki=" + rge.suzuki
                                    + "&minutes=" + rge.minutes
                                    + "&clawfoot=" + rge.themePriority
                                    + "&stored=" + rge.stored
                                    + "')";

                                // Theme priority is shown inverted as 99 - themePriority, so a
                                // themePriority of 4 shows as 95.
                                if (replay.rtvtype >= 5000 && !replay.RemoteReplay)
                                {
                                    priority = (99 - rge.themePriority).ToString();
                                    received_recording = received_recording + " with priority " + priority;

                                }
                            }
                            // The stored count comes last in the hover text; for example, stored 1
                            // gives " (1 episode stored)".
                            received_recording += " (" + rge.stored + " "+ (rge.stored==1 ? "episode" : "episodes") +" stored)";
                            string stats = received_recording;
                            if (infonote != null)
                            {
                                // Padding is nonzero only for automatic single and recurring
                                // entries. For example, 5 before and 1 after yields " with 5 mins
                                // before show and 1 min after show".
                                if (beforePad > 0 || afterPad > 0)
                                {
                                    infonote += " with ";
                                    if (beforePad > 0)
                                    {
                                        infonote += beforePad + " " + (beforePad == 1 ? "min" : "mins") + " before show";
                                    }
                                    if (afterPad > 0)
                                    {
                                        if (beforePad > 0)
                                            infonote += " and ";
                                        infonote += afterPad + " " + (afterPad == 1 ? "min" : "mins") + " after show";
                                    }
                                }
                                stats += "<BR>" + infonote;
                            }
                            // {3} is filled with the icon markup, so entries without an edit link
                            // show the icon without a link.
                            string showData = recordLink == null ? "{3}" : "<A HREF=\"" + recordLink + "\">{3}</A>";

                            // The hover text sits in a single-quoted JavaScript call inside a
                            // double-quoted attribute. Apostrophes are therefore
                            // backslash-escaped, and each double quote becomes two escaped
                            // apostrophes. Because time is a string, the h:mm tt format in {2} has
                            // no effect and the preformatted text is written as is.
                            page.AppendFormat("<TR CLASS=\"" + rowcolor + "\"><TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + message_color + "\">{0}</FONT></TD><TD><DIV ID=\"D" + j + "" + i + "\"><A onmouseover=\"popup('" + stats.Replace("'", "\\'").Replace("\"", "\\'\\'") + "','lavender')\" onmouseout=\"kill()\" HREF=\"" + guideData + "\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + message_color + "\">{1}</FONT></A></DIV></TD>" + shifted + "<TD ALIGN=\"RIGHT\">" + showData + "</TD><TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + message_color + "\">{2:h:mm tt}</FONT></TD><TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + message_color + "\">{4}</FONT></TD></TR>",
                                guideIndex, HttpUtility.HtmlEncode(rge.label), time, schedIMG, strDuration, priority);

                            // Row shading alternates within a unit and restarts at darkrow for
                            // each unit, since rowcolor is declared inside the loop.
                            if (rowcolor == "darkrow")
                                rowcolor = "lightrow";
                            else rowcolor = "darkrow";
                            j++;
                        }
                        page.Append("</TABLE></TD>");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and the partly built page is dropped. The returned
                // fragment still calls contentTop(), as the normal page does.
                WiRNSMain.DebugLogger.Log("RecordingSchedule: " + ex);
                page = new StringBuilder(); ;
                return "\n<SCRIPT language=JavaScript>contentTop();</SCRIPT><BR>Unable to display the Recording Schedule List.  Please try again";
            }
            // Closes the single row and the table opened before the replay loop.
            page.Append("</TR></TABLE>");

            return page.ToString();
        }

    }
}
