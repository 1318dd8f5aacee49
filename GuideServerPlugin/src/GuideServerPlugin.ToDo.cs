using System;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.Web;
using System.Data;
using System.Timers;
using Finisar.SQLite;
using Microsoft.Win32;
using WiRNS;
using WiRNS.Replay;

namespace WiRNS {
    public partial class GuideServerPlugin {

        /// <summary>
        /// Returns HTML covering shows from now to the end of the day that is 'days' days ahead.
        /// When email is true, the page header, legend, RSS links, hover popups and edit links are
        /// left out, and the record column shows only a status word. Compact and conflict filtering
        /// are also never applied then.
        /// </summary>
        private string DoToDo(int days, bool email) {
            
            // Called before the database is opened; the deQueue calls in the catch block and after
            // the commit match it on the paths that leave the try block.
            WiRNSMain.waitForQueue(60);
            // Per-status text colours; a missing registry value falls back to the default passed
            // as the second argument to GetValue.
            RegistryKey sKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration\pageformat",false);
            String todoNo = (string)sKey.GetValue("todoNo", "#FF0000");
            String todoMaybe = (string)sKey.GetValue("todoMaybe", "#FFFF00");
            String todoAlready = (string)sKey.GetValue("todoAlready", "#64FA0A");
            String todoEarlier = (string)sKey.GetValue("todoEarlier", "#F9972B");
            sKey.Close();
            SQLiteConnection WiRNSconnection = WiRNSMain.OpenDatabase();
            SQLiteCommand WiRNScommand = WiRNSconnection.CreateCommand();

            // Commit happens only after all replays have been read successfully; the catch block
            // closes the connection without committing.
            IDbTransaction mytrans = WiRNSconnection.BeginReaderTransaction();

            StringBuilder result = new StringBuilder();

            try {

                RegistryKey rKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration",true);
                String dtu = (string)rKey.GetValue("ToDoUpdated");
                String dbUpdate = "";
                try {
                    DateTime dt = Convert.ToDateTime(dtu);
                    dbUpdate = dt.ToString("G", WiRNSMain.dtf);
                }
                catch (Exception) { dbUpdate = "Failed"; }

                // Defaults to true, so repeated start times are blanked unless the setting is
                // explicitly "false" (see the tmpTime check in the row loop).
                Boolean suppressTimes = Convert.ToBoolean((string)rKey.GetValue("SuppressTimes", "true"));


                bool compactToDo = false;
                bool conflictToDo = false;
                // At most one filter is active: compact is read first and conflict is read only
                // when compact is off, and neither is read for e-mail output.
                if (!email) {
                    compactToDo = Convert.ToBoolean((string)rKey.GetValue("CompactToDo", "false"));
                    if (!compactToDo) {
                        conflictToDo = Convert.ToBoolean((string)rKey.GetValue("ConflictToDo", "false"));
                    }
                }

                // f3 is the name of the view being shown; f1/f2 and their paths are the two
                // buttons offered. By default the buttons lead to the compact and conflict views.
                // When one of those is active, its button is swapped to "Full List", so the
                // buttons always point at the other two views.
                string f1 = "No Conflicts";
                string f2 = "Only Conflicts";
                string f3 = "Full List";
                string f1p = "/manage/ToDoListCompact";
                string f2p = "/manage/ToDoListConflict";

                if (compactToDo) {
                    f1 = f3;
                    f3 = "No Conflicts";
                    f1p = "/manage/ToDoListFull";
                } else if (conflictToDo) {
                    f2 = f3;
                    f3 = "Only Conflicts";
                    f2p = "/manage/ToDoListFull";
                }

                result.Append("<title>WiRNS - ToDo List: " + f3 + "</title>");
                // Header table, view buttons, RSS icon, legend and the popup scripts are only
                // useful in a browser, so e-mail output starts directly with the outer table.
                if (!email) {
                    result.Append("<TABLE CLASS=\"pageheader\" BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR>");
                    result.Append("<TD><IMG SRC=\"/img/guideimage/?color=banner1&type=WiRNS\"><FONT FACE=\"Verdana\" SIZE=\"3\" WIDTH=\"99%\">ToDo List: " + f3 + "</FONT></TD>");
                    result.Append("<TD align=\"center\"><FONT FACE=\"Verdana\" SIZE=\"2\">Last ToDo Refresh: " + dbUpdate + "</FONT> <FORM METHOD=\"POST\" ACTION=\"/manage/ToDoRefresh\" STYLE=\"DISPLAY:INLINE\"><INPUT TYPE=\"submit\" VALUE=\"Refresh\" TITLE=\"Press to refresh ToDo\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px\"></FORM></TD>");
                    result.Append("<TD align=\"right\"><FONT FACE=\"Verdana\" SIZE=\"2\">Date: " + System.DateTime.Now.ToString("G", WiRNSMain.dtf) + "</FONT></TD></TR></TABLE>");
                    result.Append("<FORM METHOD=\"LINK\" ACTION=\"" + f1p + "\" STYLE=\"DISPLAY:INLINE\"><INPUT TYPE=\"submit\" VALUE=\"" + f1 + "\" STYLE=\"font-size: 7pt;font-family: verdana;width: 72px;background-color: #CCCCFF\"></FORM> ");
                    result.Append("<FORM METHOD=\"LINK\" ACTION=\"" + f2p + "\" STYLE=\"DISPLAY:INLINE\"><INPUT TYPE=\"submit\" VALUE=\"" + f2 + "\" STYLE=\"font-size: 7pt;font-family: verdana;width: 81px;background-color: #CCCCFF\"></FORM> ");
                    if (WiRNSMain.doRSS) { result.Append("<a href=\"/RSS/ToDo\" target=\"_blank\"><IMG SRC=\"/img/guideimage/?color=rss&type=feed\" border=0 alt=\"WiRNS ToDo List Feed.  All Replays.\"/></a>"); }
                    // The compact view keeps only conflict = 0 rows, which use the default black
                    // colour, so the legend for the other statuses is not shown there.
                    if (!compactToDo) {
                        result.Append("<FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"white\">&nbsp;<b>Legend:</b></FONT>");
                        result.Append("<FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + todoNo + "\">&nbsp;<IMG SRC=\"/img/guideimage/?color=no&type=record\" WIDTH=\"15\" HEIGHT=\"15\">&nbsp;Will&nbsp;Not&nbsp;Record</FONT>");
                        result.Append("<FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + todoAlready + "\">&nbsp;<IMG SRC=\"/img/guideimage/?color=already&type=record\" WIDTH=\"15\" HEIGHT=\"15\">&nbsp;Already&nbsp;Recorded</FONT>");
                        result.Append("<FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + todoEarlier + "\">&nbsp;<IMG SRC=\"/img/guideimage/?color=earlier&type=record\" WIDTH=\"15\" HEIGHT=\"15\">&nbsp;Records&nbsp;Earlier</FONT>");
                        result.Append("<FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + todoMaybe + "\">&nbsp;<IMG SRC=\"/img/guideimage/?color=maybe&type=record\" WIDTH=\"15\" HEIGHT=\"15\">&nbsp;May&nbsp;Record</FONT>");
                    }
                    result.Append("</DIV>");
                    result.Append("<SCRIPT LANGUAGE=\"JavaScript\">function popUp(URL) {\nday = new Date();\nid = day.getTime();\neval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=0,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=1,width=530,height=420,left = 262,top = 134');\");}\n</script>");
                    result.Append(WiRNSMain.pupWindow);
                    result.Append("<SCRIPT language=JavaScript>contentTop();</SCRIPT>");
                }
                // Outer table has one row; each enabled replay appends one TD holding its own
                // inner table, so replays are laid out side by side. The row and table are closed
                // after the try block.
                result.Append("<TABLE CELLPADDING=0 CELLSPACING=0 BORDER=1><TR VALIGN=\"TOP\">");


                // replays is indexed by position; GetKey(i) gives the replay's key, which the
                // query matches against c.name.
                for (int i = 0; i < WiRNSMain.replays.Count; i++) {
                    ReplayType replay = (ReplayType)WiRNSMain.replays.GetByIndex(i);
                    // Five base columns: tuning, title, record icon, start time and total minutes.
                    // Optional columns widen the colspan of the replay title and date header rows.
                    int cols = 5;

                    string priString = "";
                    string cfString = "";
                    string rowClass = "darkrow";

                    // priString and cfString are format placeholders {5} and {6}; they are spliced
                    // into the row format string and filled from the priority column and cfStr in
                    // the AppendFormat arguments.
                    if (WiRNSMain.config.showPriorities) {
                        cols = cols + 1;
                        priString = "<TD ALIGN=\"RIGHT\">{5}</TD>";
                    }
                    // The clawfoot column appears only for local replays whose rtvtype is 5000 or
                    // more, so column count can differ between replays on one page.
                    if (WiRNSMain.config.showClawfoot && replay.rtvtype >= 5000 && !replay.RemoteReplay) {
                        cols = cols + 1;
                        cfString = "<TD ALIGN=\"RIGHT\">{6}</TD>";
                    }
                    bool firstLine = true;
                    DateTime lastDate = System.DateTime.Now;
                    // Replays with rtvtype 4998 or 4999 and disabled replays get no column at all.
                    if (replay.rtvtype != 4998 && replay.rtvtype != 4999 && replay.enabled == true) {
                        String rss = "";
                        if (WiRNSMain.doRSS && !email) {
                            rss = "<a href=\"/RSS/ToDo?serial=" + replay.serial + "\" target=\"_blank\"><IMG SRC=\"/img/guideimage/?color=rss&type=feed\" border=0 alt=\"WiRNS ToDo List Feed for " + replay.name + "\"/></a>";
                        }

                        result.Append("<TD><TABLE CELLPADDING=2 CELLSPACING=2 BORDER=1>");
                        String tmpColor = " COLOR=\"white\" ";
                        if (replay.UpdateFailed) {
                            tmpColor = " COLOR = \"red\" ";
                        } 
                        // rForm is concatenated into the AppendFormat format string below, so
                        // braces in the replay key are doubled; a single brace would throw
                        // FormatException or be read as a placeholder.
                        String rForm = "<FORM METHOD=\"POST\" ACTION=\"/manage/ToDoRefresh\" STYLE=\"DISPLAY:INLINE\"><INPUT TYPE=\"HIDDEN\" NAME=\"replay\" VALUE=\"" + Convert.ToString(WiRNSMain.replays.GetKey(i)).Replace("{", "{{").Replace("}", "}}") + "\"><INPUT TYPE=\"submit\" VALUE=\"Refresh\" TITLE=\"Press to refresh ToDo\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px\"></FORM>";
                        // Title text turns red when the replay's last update failed; the name and
                        // RSS link go in as format arguments, so braces in them need no escaping.
                        result.AppendFormat("<TR><TD BGCOLOR=\"#29414A\" COLSPAN=\"" + cols + "\"><FONT FACE=\"Verdana\"" + tmpColor + "SIZE=\"2\"><B>" + rForm + "<I>{0} {1}</I></B></TD></TR>", replay.name, rss);

                        // The window starts at the current time in Unix seconds (UTC). A row
                        // qualifies when its show has not yet ended and it starts at or before
                        // 'later'.
                        String now = Convert.ToString(WiRNSMain.UnixTime(System.DateTime.Now.ToUniversalTime()));
                        // Moves to the same clock time days+1 ahead, then strips hours, minutes
                        // and seconds plus one second. Example: now Mon 14:30:20 with days = 2
                        // gives Thu 14:30:20, then Thu 00:00:20, then Wed 23:59:59 local time,
                        // converted to UTC Unix time.
                        DateTime tmp = System.DateTime.Now.AddDays(days+1);
                        tmp = tmp.AddHours(-1 * tmp.Hour);
                        tmp = tmp.AddMinutes(-1 * tmp.Minute);
                        tmp = tmp.AddSeconds(-1 * (tmp.Second+1));
                        String later = Convert.ToString(WiRNSMain.UnixTime(tmp.ToUniversalTime()));

                        // Column order here fixes the reader indices used below, e.g. 2 conflict,
                        // 3 title, 11/12 pre/post pad, 13 channelType, 14 autorecord, 24
                        // guaranteed, 27 a.repeat, 28 guidetime. Adding or moving a column shifts
                        // every GetXxx index after it.
                        String qstr = "SELECT DISTINCT a.tuning, a.unixtime, a.conflict, b.title, b.subtitle, b.description, d.unixduration, d.station, a.priority, a.program, a.provider, a.PrePad, a.PostPad, a.channelType, a.autorecord, c.name, a.channelID, a.daysofweek, a.category, c.type, a.keep, a.partNumber, a.partTotal, a.clawfoot, a.guaranteed, a.quality, d.repeat, a.repeat, a.guidetime, b.starRating, b.originalAirDate, b.year, d.tvRating, b.mpaaRating FROM todo AS a, programs AS b, replays AS c, schedules as d";
                         if (conflictToDo) { qstr += ", todo as e"; } 
                        // Single quotes in the replay key are doubled so the name stays one SQL
                        // string literal.
                        qstr += " WHERE c.name='" + Convert.ToString(WiRNSMain.replays.GetKey(i)).Replace("'", "''") + "' AND a.serialnumber=c.serialnumber AND d.program=a.program AND d.station=a.station AND (a.unixtime + d.unixduration) >= " + now + " AND a.unixtime <= " + later + " AND a.unixtime=d.unixtime AND b.id=a.program ";
                        if (compactToDo) { qstr += "and a.conflict = 0 "; }
                        if (conflictToDo) { qstr += "and e.conflict != 0 and a.serialnumber = e.serialnumber and ((a.unixtime <= e.unixtime and a.unixtime + a.showduration > e.unixtime) or (a.unixtime > e.unixtime and a.unixtime < e.unixtime + e.showduration)) "; }
                        // Sorts by recording start including pre-pad (minutes converted to
                        // seconds), matching the ctime shown per row, so date headers and time
                        // suppression see rows in time order.
                        qstr += "ORDER BY a.unixtime - (a.PrePad * 60), a.conflict, a.tuning";

                        WiRNScommand.CommandText = qstr;
                        
                        IDataReader queryResult = WiRNScommand.ExecuteReader();

                        int count = 0;
                        // Starts one day in the past so the first row's time is normally printed
                        // even when times are suppressed.
                        DateTime lastTime = System.DateTime.Now.AddDays(-1);
                        while (queryResult.Read()) {
                            int channelOffset = 0;
                            int channelID = queryResult.GetInt32(16);
                            int daysOfWeek = queryResult.GetInt32(17);
                            int cfCategory = queryResult.GetInt32(18);
                            Boolean manual = false;
                            String replayid = queryResult.GetString(15);
                            if (replay.input1 == queryResult.GetString(10)) { channelOffset = WiRNSMain.config.Offset1; } else if (replay.input2 == queryResult.GetString(10)) { channelOffset = WiRNSMain.config.Offset2; } else if (replay.input3 == queryResult.GetString(10)) { channelOffset = WiRNSMain.config.Offset3; }
                            int iii = queryResult.GetInt32(0); //placebo
                            String regImage = "";
                            String replayImage = "";
                            String smallReplayImage = null;
                            String cfImage = "";
                            // a is the channelType, which selects the record-type icon and the
                            // kind of edit link. A NULL a.repeat is treated as 1 so it cannot
                            // trigger the rev2 remapping below.
                            int a = queryResult.GetInt32(13);
                            int g = queryResult.IsDBNull(27) ? 1 : queryResult.GetInt32(27);
                            String tmpa = a.ToString();
                            //This catches reimplemented rev2-only templates.
                            if (g == 0 && a == 1) { tmpa = "2"; }
                            // autorecord 0 marks a manual entry; manual rows get a manual icon
                            // flag and, except for types 2 and 4, no edit links.
                            if (queryResult.GetInt32(14) == 0) { manual = true; } else { manual = false; }
                            // 4 zone, 3 single, 2 theme and 1 double build the background icon
                            // query string in the colour of the replay named in c.name. Any other
                            // type leaves smallReplayImage null, so the row gets no record icon.
                            switch (a) {
                                case 4:
                                    smallReplayImage = "color=" + ((ReplayType)WiRNSMain.replays[replayid]).color + "&type=zone";
                                    break;
                                case 3:
                                    smallReplayImage = "color=" + ((ReplayType)WiRNSMain.replays[replayid]).color + "&type=single";
                                    // guaranteed = 0 adds the "open" flag. Manual takes precedence
                                    // over padding, so a manual padded show gets only the manual
                                    // flag.
                                    if (queryResult.GetInt64(24) == 0){smallReplayImage+="&open=open";}
                                    if (manual) { smallReplayImage += "&manual=manual"; } else if (queryResult.GetInt32(11) != 0 || queryResult.GetInt32(12) != 0) { smallReplayImage += "&padded=padded"; }
                                    break;
                                case 2:
                                    smallReplayImage = "color=" + ((ReplayType)WiRNSMain.replays[replayid]).color + "&type=theme";
                                    break;
                                case 1:
                                    smallReplayImage = "color=" + ((ReplayType)WiRNSMain.replays[replayid]).color + "&type=double";
                                    if (queryResult.GetInt64(24) == 0) { smallReplayImage += "&open=open"; }
                                    if (manual) { smallReplayImage += "&manual=manual"; } else if (queryResult.GetInt32(11) != 0 || queryResult.GetInt32(12) != 0) { smallReplayImage += "&padded=padded"; }
                                    break;
                            }
                            // Record status from the conflict column: 0 yes, 1 no, -1 maybe, -2
                            // already, -3 earlier. The status picks the icon foreground and its
                            // tooltip; other values leave both empty.
                            if (smallReplayImage != null) {
                                switch (queryResult.GetInt32(2)) {
                                    case 0:
                                        regImage = "yes";
                                        cfImage = "TITLE=\"Show records at " + WiRNSMain.GetQuality(queryResult.GetInt32(25),true) + " quality.\"";
                                        break;
                                    case 1:
                                        regImage = "no";
                                        if (WiRNSMain.config.showPriorities) {
                                            cfImage = "TITLE=\"Lowest channel # wins when priorities are same.\"";
                                        } else {
                                            cfImage = "TITLE=\"Show will not record.\"";
                                        }
                                        break;
                                    case -1:
                                        regImage = "maybe";
                                        cfImage = "TITLE=\"Show may record.\"";
                                        break;
                                    case -2:
                                        regImage = "already";
                                        cfImage = "TITLE=\"Show already recorded.\"";
                                        break;
                                    case -3:
                                        regImage = "earlier";
                                        cfImage = "TITLE=\"Show records earlier.\"";
                                        break;
                                }
                                // E-mail gets the bare status word; the browser gets a status
                                // image whose CSS background is the record-type icon built above.
                                if (email) {
                                    replayImage = regImage;
                                } else {
                                    replayImage = "<IMG SRC=\"/img/guideimage/?color=" + regImage + "&type=record\" BORDER=\"0\" style=\"background-image: url(/img/guideimage/?" + smallReplayImage + "); background-repeat: no-repeat; background-position:center center\"" + cfImage + ">";
                                }
                            }
                            String dayofweeks = " Scheduled to record on " + WiRNSMain.GetRecordDays(daysOfWeek);
                            String s1color = "black";
                            // Duration is in seconds and divided with integer division. Example:
                            // 1800 s with PrePad 1 and PostPad 2 gives 30 + 1 + 2 = 33, shown as
                            // "33m".
                            int showminute = queryResult.GetInt32(6) / 60;
                            int totalminutes = showminute + queryResult.GetInt32(11) + queryResult.GetInt32(12);
                            String totalstr = Convert.ToString(totalminutes) + "m";

                            // Same status codes as the icon switch; conflict 0 and unknown codes
                            // keep black text.
                            switch (queryResult.GetInt32(2)) {
                                case 1:
                                    s1color = todoNo;
                                    break;
                                case -1:
                                    s1color = todoMaybe;
                                    break;
                                case -2:
                                    s1color = todoAlready;
                                    break;
                                case -3:
                                    s1color = todoEarlier;
                                    break;
                            }

                            string desc = "";
                            // The hover description is built as HTML: italic subtitle, part count
                            // when partTotal is positive, then the description unless away mode
                            // hides it. Database text is un-escaped and then HTML-encoded.
                            if (!queryResult.IsDBNull(4) && queryResult.GetString(4) != null && queryResult.GetString(4).Length > 0) {
                                desc += "<i>" + HttpUtility.HtmlEncode(sqlUnEscape(queryResult.GetString(4))) + "</i><BR>";
                            } 
                            if (queryResult.GetInt32(22) > 0) {
                                desc += "(Part " + queryResult.GetInt32(21) + " of " + queryResult.GetInt32(22) + ")<BR>";
                            }
                            if (!WiRNSMain.config.awayMode && !queryResult.IsDBNull(5)) {
                                desc += HttpUtility.HtmlEncode(sqlUnEscape(queryResult.GetString(5)));
                            }
                            string repeat = "";
                            // d.repeat is stored as text; only the exact string "true" counts as a
                            // repeat.
                            if (queryResult.GetString(26) == "true") {
                                repeat = " (Repeat)";
                            }
                            string firstAired = queryResult.IsDBNull(30) ? "" : sqlUnEscape(queryResult.GetString(30));
                            string firstAiredOrRepeat = "";
                            // Produces e.g. " (Repeat, First Aired: <short date>)", or just one
                            // part of it, or nothing when neither value is present.
                            if (repeat.Length > 0 || firstAired.Length > 0 ) {
                                firstAiredOrRepeat = " (";
                                if (repeat.Length > 0) {
                                    firstAiredOrRepeat += "Repeat";
                                    if (firstAired.Length > 0) { firstAiredOrRepeat += ", "; }
                                }
                                if (firstAired.Length > 0) {
                                    firstAiredOrRepeat += "First Aired: " + Convert.ToDateTime(firstAired).ToString("d", WiRNSMain.dtf);
                                }
                                firstAiredOrRepeat += ")";
                            }
                            desc = desc + firstAiredOrRepeat + "<BR>" + dayofweeks;

                            // Start time is the guide time minus pre-pad minutes converted to
                            // seconds, so the displayed time and date header reflect when
                            // recording begins.
                            int ctime = queryResult.GetInt32(28) - queryResult.GetInt32(11) * 60;
                            DateTime ntime = WiRNSMain.MakeTime(ctime);
                            DateTime rtime = ntime.ToLocalTime();
                            // A date header row is written before the first row and whenever the
                            // local day-of-month changes from the previous row.
                            if (rtime.Day != lastDate.Day || firstLine) {
                                result.AppendFormat("<TR><TD COLSPAN=\"" + cols + "\" BGCOLOR=\"#214563\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"3\" COLOR=\"WHITE\"><b>{0:dddd, MMM d, yyyy}</b></FONT></TD></TR>", rtime);
                                lastDate = rtime;
                                firstLine = false;
                            }
                            string tmpTime = "&nbsp;";
                            // The embedded quote closes the HREF value early and adds
                            // target="_blank" as a separate attribute when the anchor is built.
                            String showPage = "/manage/ShowSearch?option=is&field=title&showtitle=" + HttpUtility.UrlEncode(sqlUnEscape(queryResult.GetString(3))) + "\" target=\"_blank";
                            String showReplay = null;
                            // With suppression on, a row starting at the same local time as the
                            // previous row shows a blank time cell.
                            if (rtime > lastTime || !suppressTimes) {
                                tmpTime = ntime.ToLocalTime().ToString("h:mm tt");
                            }

                            // Single and double recordings (types 1 and 3) get a popup that edits
                            // the slot; all show data is passed along, text fields hex-encoded and
                            // then URL-encoded. Year is added only when longer than three
                            // characters.
                            if (!manual) {
                                if (a == 1 || a == 3) {
                                    showReplay = "javascript:popUp('/manage/SlotRequest?ShowTime=" + queryResult.GetInt32(1) + "&tmsid=" + queryResult.GetInt32(7) + "&year=" + ntime.Year + "&month=" + ntime.Month + "&day=" + ntime.Day + "&hour=" + ntime.Hour + "&minute=" + ntime.Minute + "&duration=" + showminute + "&title=" + HttpUtility.UrlEncode(WiRNSMain.EncodeHex(sqlUnEscape(queryResult.GetString(3)))) + "&subtitle=" + HttpUtility.UrlEncode(WiRNSMain.EncodeHex(sqlUnEscape(queryResult.GetString(4)))) + "&description=" + HttpUtility.UrlEncode(WiRNSMain.EncodeHex(sqlUnEscape(queryResult.GetString(5) + repeat))) + "&starRating=" + HttpUtility.UrlEncode(WiRNSMain.EncodeHex(queryResult.GetString(29))) + "&firstAired=" + HttpUtility.UrlEncode(WiRNSMain.EncodeHex(firstAired)) + "&moreInfo=" + HttpUtility.UrlEncode(
                                        (queryResult.GetString(31).Length > 3 ? WiRNSMain.EncodeHex("<B>Year: </B>"+queryResult.GetString(31)+"<BR>\n") : "") +
                                        (queryResult.GetString(32).Length > 0 ? WiRNSMain.EncodeHex("<B>TV Rating: </B>" + queryResult.GetString(32) + "<BR>\n") : "") +
                                        (queryResult.GetString(33).Length > 0 ? WiRNSMain.EncodeHex("<B>MPAA Rating: </B>" + queryResult.GetString(33) + "<BR>\n") : "")
                                    ) + "&Action=Change&channelID=" + channelID + "&daysofweek=" + daysOfWeek + "&category=" + cfCategory + "&prepad=" + queryResult.GetInt32(11) + "&postpad=" + queryResult.GetInt32(12) + "&keep=" + queryResult.GetInt32(20) + "&replayid=" + replayid + "&guaranteed=" + queryResult.GetString(24) + "&quality=" + queryResult.GetString(25) + "&recordtype=" + tmpa + "&programID=" + queryResult.GetString(9) + "&tuning=" + queryResult.GetString(0) + "')";
                                }
                            }
                            // Manual rows get an inert title link and no edit popup.
                            if (manual) {
                                showPage = "javascript://";
                                showReplay = null;
                            }

                            // Runs after the manual block, so theme and zone rows always get their
                            // search link and popup, even when manual. The title search defaults
                            // to a contains match on both fields.
                            if (a == 2 || a == 4) {
                                showPage = "/manage/ShowSearch?option=contains&field=both&showtitle=" + HttpUtility.UrlEncode(sqlUnEscape(queryResult.GetString(3))) + "\" target=\"_blank";
                                for (int pup = 0; pup < replay.guideEntries.Count; pup++) {
                                    ReplayGuideEntry rge = (ReplayGuideEntry)replay.guideEntries[pup];
                                    // The first guide entry on the row's channel decides the
                                    // search: theme searches by its tuning and title, zone by its
                                    // suzuki value. With no match the contains search stays.
                                    if (rge.channelID == channelID) {
                                        if (a == 2) {
                                            showPage = "/manage/ShowSearch?option=theme&field=" + rge.channelTuning + "&showtitle=" + HttpUtility.UrlEncode(rge.showTitle) + "\" target=\"_blank";
                                        } else {
                                            showPage = "/manage/ShowSearch?option=zone&showtitle=" + rge.suzuki + "\" target=\"_blank";
                                        } 
                                        break;
                                    }
                                }
                                // This popup sends channeltype rather than the pad, keep, quality
                                // and days settings sent for types 1 and 3.
                                showReplay = "javascript:popUp('/manage/SlotRequest?ShowTime=" + queryResult.GetInt32(1) + "&tmsid=" + queryResult.GetInt32(7) + "&year=" + ntime.Year + "&month=" + ntime.Month + "&day=" + ntime.Day + "&hour=" + ntime.Hour + "&minute=" + ntime.Minute + "&duration=" + showminute + "&title=" + HttpUtility.UrlEncode(WiRNSMain.EncodeHex(sqlUnEscape(queryResult.GetString(3)))) + "&subtitle=" + HttpUtility.UrlEncode(WiRNSMain.EncodeHex(sqlUnEscape(queryResult.GetString(4)))) + "&description=" + HttpUtility.UrlEncode(WiRNSMain.EncodeHex(sqlUnEscape(queryResult.GetString(5) + repeat))) + "&starRating=" + HttpUtility.UrlEncode(WiRNSMain.EncodeHex(queryResult.GetString(29))) + "&firstAired=" + HttpUtility.UrlEncode(WiRNSMain.EncodeHex(firstAired)) + "&moreInfo=" + HttpUtility.UrlEncode(
                                        (queryResult.GetString(31).Length > 3 ? WiRNSMain.EncodeHex("<B>Year: </B>" + queryResult.GetString(31) + "<BR>\n") : "") +
                                        (queryResult.GetString(32).Length > 0 ? WiRNSMain.EncodeHex("<B>TV Rating: </B>" + queryResult.GetString(32) + "<BR>\n") : "") +
                                        (queryResult.GetString(33).Length > 0 ? WiRNSMain.EncodeHex("<B>MPAA Rating: </B>" + queryResult.GetString(33) + "<BR>\n") : "")
                                    ) + "&Action=Change&channelID=" + channelID + "&replayid=" + replayid + "&channeltype=" + tmpa + "&programID=" + queryResult.GetString(9) + "&tuning=" + queryResult.GetString(0) + "')";
                            }

                            String cfStr = queryResult.GetString(23);

                            // A clawfoot value of "-1" is shown as an empty cell.
                            if (cfStr == "-1") { cfStr = ""; }

                            // dG stays a format placeholder so the record icon ({3}) is still
                            // filled by AppendFormat, either bare or wrapped in the edit link.
                            String dG = (showReplay == null) ? "{3}" : "<A HREF=\"" + showReplay + "\">{3}</A>";

                            // Arguments map to {0} tuning, {1} encoded title, {2} time text, {3}
                            // record icon or status word, {4} total minutes, {5} priority, {6}
                            // clawfoot. Placeholders 5 and 6 exist only when their optional
                            // columns are on; String.Format ignores arguments that no placeholder
                            // uses.
                            if (email) {
                                result.AppendFormat("<TR CLASS=\"" + rowClass + "\"><TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + s1color + "\">{0}</FONT></TD><TD><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + s1color + "\">{1}</FONT></TD>" + priString + cfString + "<TD ALIGN=\"LEFT\">{3}</TD><TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + s1color + "\">{2:h:mm tt}</FONT></TD><TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + s1color + "\">{4}</FONT></TD></TR>", queryResult.GetInt32(0), HttpUtility.HtmlEncode(sqlUnEscape(queryResult.GetString(3))), tmpTime, replayImage, totalstr, queryResult.GetString(8), cfStr);
                            } else {
                                // The description is JavaScript-string-encoded, then
                                // attribute-encoded for the onmouseover value, then brace-doubled
                                // because it becomes part of the format string. The DIV id joins
                                // the row counter and replay index.
                                result.AppendFormat("<TR CLASS=\"" + rowClass + "\"><TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + s1color + "\">{0}</FONT></TD><TD><DIV ID=\"D" + count + "" + i + "\"><A onmouseover=\"popup('" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(desc)).Replace("{", "{{").Replace("}", "}}") + "','lavender')\" onmouseout=\"kill()\" HREF=\"" + showPage + "\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + s1color + "\">{1}</FONT></A></DIV></TD>" + priString + cfString + "<TD ALIGN=\"RIGHT\">" + dG + "</TD><TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + s1color + "\">{2:h:mm tt}</FONT></TD><TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + s1color + "\">{4}</FONT></TD></TR>", queryResult.GetInt32(0), HttpUtility.HtmlEncode(sqlUnEscape(queryResult.GetString(3))), tmpTime, replayImage, totalstr, queryResult.GetString(8), cfStr);
                            }
                            // Alternates row classes; rowClass resets to darkrow for each replay.
                            if (rowClass == "darkrow") {
                                rowClass = "lightrow";
                            } else {
                                rowClass = "darkrow";
                            }
                            count++;
                            lastTime = rtime;
                        }
                        // The reader is closed before the shared command runs the next replay's
                        // query.
                        queryResult.Close();
                        result.Append("</TABLE></TD>");
                    }
                }
            } catch (Exception e) {
                // On any failure the partial HTML is dropped; the database is closed and the queue
                // released before returning only the error text.
                WiRNSconnection.Close();
                WiRNSMain.deQueue();
                WiRNSMain.DebugLogger.Log("ToDo: " + e);
                result = new StringBuilder();
                return ("\n<SCRIPT language=JavaScript>contentTop();</SCRIPT><BR>Unable to display the ToDoList.  Please try again");
            }
            

            // Reached only when every replay was rendered; the outer row and table opened before
            // the loop are closed last.
            mytrans.Commit();
            WiRNSconnection.Close();
            WiRNSMain.deQueue();
            result.Append("</TR></TABLE>");
            return (result.ToString());
        }
    }
}
