/*
 * Renders the HTML replay guide page from display options taken from the query string, which are
 * saved to the registry and then read back, so a request with no values reuses the last settings.
 * Under the shared database queue it opens a reader transaction, builds a header whose sort form
 * posts back field names this same parser reads, then queries each enabled replay unit's shows
 * with a whitelisted ORDER BY and emits one row per show with state classes and buttons. Count
 * placeholders are written first and replaced once counts are known. The queue, transaction and
 * connection are released on both the success and the error path.
 */
namespace WiRNS
{
    #region Imports

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing.Drawing2D;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Timers;
    using System.Web;
    using Microsoft.Win32;
    using WiRNS.Replay;
    using Finisar.SQLite;

    #endregion // Imports

    /// <summary>
    /// Plugin server for guide
    /// </summary>
    public partial class GuideServerPlugin
    {
        /// <summary>
        /// Returns the page body as one HTML string. requestValues is a raw query string such as
        /// "Days=3&amp;sort0=lower%28program%29&amp;Desc0=DESC&amp;sort1=episode"; null means
        /// "reuse the stored settings" and leaves the registry untouched.
        /// </summary>
        private string DoReplayGuide(string requestValues)
        {
            int c;
            Int32 sortIndex;
            Microsoft.Win32.RegistryKey reg;
            string[] request, parts;
            // Opened writable because the parsed options are written back below; the same key
            // supplies every later setting in this method.
            reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);


            // Both flags default to true/false when the value is absent; they decide whether the
            // stop-stream icon and the per-show play links are rendered.
            bool doStream = Convert.ToBoolean(reg.GetValue("DoStreaming", ("true").ToLower()));
            bool useVLC = Convert.ToBoolean(reg.GetValue("UseVLC", ("false").ToLower()));

            // Defaults apply to any key missing from the request; unchecked checkboxes are not
            // submitted, so a missing Grouped or Totaled means false and is saved as such.
            string days = "0";
            StringBuilder sort = new StringBuilder();
            string group = "false";
            string total = "false";
            string displaySort = "";

            if (requestValues != null)
            {
                // Each pair is split on '=' and values are URL-decoded, so "lower%28program%29"
                // becomes "lower(program)".
                request = requestValues.Split('&');
                sortIndex = 0;
                for (c = 0; c < request.Length; c++)
                {
                    parts = request[c].Split('=');
                    string key = parts[0];
                    // Keys such as "sort2" carry their column index after the four-letter prefix;
                    // the index is kept and the key normalised so the switch can match it.
                    if (key.IndexOf("sort") == 0)
                    {
                        sortIndex = Convert.ToInt32(key.Substring(4));
                        key = "sort";
                    }
                    // "Desc2" uses the same four-character prefix length, so Substring(4) yields
                    // the index here too.
                    if (key.IndexOf("Desc") == 0)
                    {
                        sortIndex = Convert.ToInt32(key.Substring(4));
                        key = "Desc";
                    }
                    switch (key)
                    {
                        case "Days":
                            days = HttpUtility.UrlDecode(parts[1]);
                            break;
                        // Sort fields are joined with commas in request order; index 0 gets no
                        // leading comma, e.g. sort0=program then sort1=episode gives
                        // "program,episode".
                        case "sort":
                            if (sortIndex > 0)
                                sort.Append(",");
                            sort.Append(HttpUtility.UrlDecode(parts[1]));
                            break;
                        // The DESC suffix is appended to whatever was added last, which relies on
                        // the form posting each Desc checkbox right after its sort select:
                        // "sort0=program&Desc0=DESC" gives "program DESC".
                        case "Desc":
                            sort.Append(" ");
                            sort.Append(HttpUtility.UrlDecode(parts[1]));
                            break;
                        case "Grouped":
                            group = "true";
                            break;
                        case "Totaled":
                            total = "true";
                            break;
                    }
                }
                // Every submitted option is persisted even when empty; an empty sort string later
                // falls back to the default field list because no entry passes the whitelist.
                reg.SetValue("ReplayGuideDays", days);
                reg.SetValue("ReplayGuideSort", sort.ToString());

                reg.SetValue("GroupReplayGuide", group);
                reg.SetValue("TotalReplayGuide", total);
            }

            SQLiteConnection cn;
            SQLiteCommand cmd;
            IDataReader dr;

            IDbTransaction trans;

            StringBuilder sb = new StringBuilder();

            //inits
            WiRNSMain.waitForQueue();
            // OpenDatabase runs only after waitForQueue returns; every exit path below calls
            // deQueue to release that slot.
            cn = WiRNSMain.OpenDatabase();
            cmd = cn.CreateCommand();
            // One reader transaction covers the hider query and every per-replay guide query.
            trans = cn.BeginReaderTransaction();

            try
            {
                // Passed as a string into each row's delShow call, so the client script decides
                // whether to ask before deleting.
                string confirmDelete = (string)reg.GetValue("ConfirmDelete", "true");

                string guideUpdateTime = (string)reg.GetValue("GuideRefreshed");
                string guideUpdateTime2 = "";
                // Any missing or unparseable refresh time shows the text "Failed" instead of
                // aborting the page.
                try
                {
                    DateTime gd = Convert.ToDateTime(guideUpdateTime);
                    guideUpdateTime2 = gd.ToString("G", WiRNSMain.dtf);
                }
                catch (Exception)
                {
                    guideUpdateTime2 = "Failed";
                }

                //showDays = days
                int showDays = 0;
                // A non-numeric stored value leaves showDays at 0, which means no date filter and
                // enables the disk-usage display.
                try
                {
                    showDays = Convert.ToInt32((string)reg.GetValue("ReplayGuideDays", "0"));
                }
                catch
                {
                }
                long startTime = 0;
                // Start is local midnight (showDays - 1) days back, in Unix seconds, less 30
                // seconds: showDays=1 keeps today's shows, showDays=3 keeps today and the two days
                // before.
                if (showDays > 0)
                {
                    DateTime startDate = DateTime.Today;
                    startDate = startDate.AddDays(-showDays + 1);
                    startTime = WiRNSMain.UnixTime(startDate.ToUniversalTime()) - (long)30;
                }

                //showSort = sort
                //setup showSort
                string sortBy = (string)reg.GetValue("ReplayGuideSort", "program,episode,startTimeGMT,Category");
                string[] showSort = sortBy.Split(',');
                List<string> sortFields = new List<string>();
                foreach (string field in showSort)
                {
                    if (IsReplayGuideSortField(field))
                        sortFields.Add(field);
                }
                // If nothing survives the whitelist (e.g. an empty saved string), the default
                // four-field order is used.
                if (sortFields.Count == 0)
                    sortFields.AddRange("program,episode,startTimeGMT,Category".Split(','));
                showSort = sortFields.ToArray();
                // Qualifies each field with the replayguide alias so it binds in the join:
                // "lower(program) DESC" becomes "lower(a.program) DESC" and "episode" becomes
                // "a.episode".
                for (int j = 0; j < showSort.Length; j++)
                {
                    if (showSort[j].IndexOf("lower") == 0)
                        showSort[j] = showSort[j].Replace("lower(", "lower(a.");
                    else
                        showSort[j] = "a." + showSort[j];
                }
                bool showGroup = Convert.ToBoolean((string)reg.GetValue("GroupReplayGuide", "false"));
                bool showTotal = Convert.ToBoolean((string)reg.GetValue("TotalReplayGuide", "false"));

                sb.Append("<title>WiRNS - ReplayGuide </title>");
                sb.Append("<TABLE CLASS=\"pageheader\" BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR><TD><IMG SRC=\"/img/guideimage/?color=banner1&type=WiRNS\"><FONT FACE=\"Verdana\" SIZE=\"3\" WIDTH=\"99%\">Replay Guide List</FONT></TD>");
                sb.Append("<TD align=\"center\"><FONT FACE=\"Verdana\" SIZE=\"2\">Last Refresh: " + guideUpdateTime2 + "</FONT> <FORM METHOD=\"POST\" ACTION=\"/manage/ReplayGuideRefresh\" STYLE=\"DISPLAY:INLINE\"><INPUT TYPE=\"submit\" VALUE=\"Refresh\" TITLE=\"Press to refresh guide\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px\"></FORM></TD>");
                sb.Append("<TD align=\"right\"><FONT FACE=\"Verdana\" SIZE=\"2\">Date: " + DateTime.Now.ToString("G", WiRNSMain.dtf) + "</FONT></TD></TR></TABLE>");
                sb.Append("<TABLE CLASS=\"MenuItem\"BORDER=0 CELLPADDING=2 CELLSPACING=2 WIDTH=\"100%\"><TR STYLE=\"font-size: 8pt; font-weight: 500; font-family: verdana; text-align:center;\"><FORM METHOD=\"LINK\" ACTION=\"/manage/ReplayGuide\">");

                // The first header cell holds the stop-stream link (VLC with streaming only) and
                // the global RSS link when RSS is on.
                string temp = "<TD STYLE=\"width:20%;\">";
                if (useVLC)
                {
                    if (doStream)
                        temp += "<A TITLE=\"Stop Streaming Server\" HREF=\"/manage/StopStream\"><IMG border=0 SRC=\"/img/guideimage/?color=blue&type=stop\"></A>";
                }
                displaySort = "";
                if ((WiRNSMain.doRSS))
                    displaySort = "<a href=\"/RSS/ReplayGuide\" target=\"_blank\"><IMG SRC=\"/img/guideimage/?color=rss&type=feed\" border=0 alt=\"WiRNS ReplayGuide Feed for all Replays.\"/></a>";
                temp += " " + displaySort + "</TD>";
                sb.Append(temp);

                temp = "<TD STYLE=\"width:15%;\">Days: <SELECT NAME=\"Days\" style=\"vertical-align:middle; font-size: 8pt; font-weight: 500; font-family: verdana;\"><OPTION VALUE=\"0\">All<OPTION VALUE=\"1\">1<OPTION VALUE=\"2\">2<OPTION VALUE=\"3\">3<OPTION VALUE=\"4\">4<OPTION VALUE=\"5\">5<OPTION VALUE=\"6\">6<OPTION VALUE=\"7\">7<OPTION VALUE=\"8\">8<OPTION VALUE=\"9\">9<OPTION VALUE=\"10\">10<OPTION VALUE=\"11\">11<OPTION VALUE=\"12\">12<OPTION VALUE=\"13\">13<OPTION VALUE=\"14\">14</SELECT></TD>";
                // Marks the saved day count as selected; the closing quote in the match stops
                // showDays=1 from also matching VALUE="10".
                sb.Append(temp.Replace("OPTION VALUE=\"" + showDays + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + showDays + "\""));

                sb.Append("<TD ALIGN=\"CENTER\" STYLE=\"width:40px;\"><INPUT TYPE=\"submit\" STYLE=\"width:33px;\" VALUE=\"Sort\"></TD>");
                // One select per active sort field, named sort0, sort1 and so on, so the submitted
                // form round-trips through the parser above.
                for (int i = 0; i < showSort.Length; i++)
                {
                    temp = "<option value=\"program\">Title cs</option><option value=\"lower(program)\">Title</option><option value=\"episode\">Episode cs</option><option value=\"lower(episode)\">Episode</option><option value=\"startTimeGMT\">Date</option><option value=\"Category\">Cat cs</option><option value=\"lower(Category)\">Category</option><option value=\"CHANNEL\">Channel cs</option><option value=\"lower(CHANNEL)\">Channel</option></select>";
                    displaySort = "";
                    //set sortby selected
                    int descIndex = showSort[i].IndexOf(" DESC");

                    // Removes the alias and suffix to get back the option value, e.g.
                    // "lower(a.program) DESC" becomes "lower(program)", which then matches one
                    // option to select.
                    string sortField = showSort[i].Replace(" DESC", "").Replace("a.", "");
                    string cellWidth = "15%";
                    // The first column is wider because it also carries the Group and Total
                    // checkboxes.
                    if (i == 0)
                        cellWidth = "20%";

                    if (descIndex > 0)
                        displaySort = " CHECKED";
                    temp = temp.Replace("option value=\"" + sortField + "\"", "option SELECTED=\"selected\" VALUE=\"" + sortField + "\" ");
                    sb.Append("<TD NOWRAP STYLE=\"width:" + cellWidth + ";\"><SELECT NAME=\"sort" + i + "\" style=\"vertical-align:middle; font-size: 8pt; font-weight: 500; font-family: verdana;\">" + temp);
                    sb.Append("<INPUT TYPE=\"CHECKBOX\" NAME=\"Desc" + i + "\" " + displaySort + " VALUE=\"DESC\" style=\"vertical-align:bottom; \">Desc");
                    if (i == 0)
                    {
                        displaySort = "";
                        if (showGroup)
                            displaySort = " CHECKED ";
                        sb.Append("<INPUT TYPE=\"CHECKBOX\" NAME=\"Grouped\"" + displaySort + " VALUE=\"TRUE\" style=\"vertical-align:middle;\">Group");
                        displaySort = "";
                        if (showTotal)
                            displaySort = " CHECKED ";
                        sb.Append("<INPUT TYPE=\"CHECKBOX\" NAME=\"Totaled\"" + displaySort + " VALUE=\"TRUE\" style=\"vertical-align:middle;\">Total");
                    }
                    sb.Append("</TD>");
                }

                sb.Append("</FORM></TR></TABLE>");
                // Legend cells use the same CSS class names that are assigned to show rows as
                // linkState below.
                sb.Append("<TABLE WIDTH=\"100%\" CELLPADDING=1 CELLSPACING=1 BORDER=1><TR ALIGN=\"CENTER\" STYLE=\"FONT-SIZE: 75%; FONT-WEIGHT:Bold;\">");
                sb.Append("<TD WIDTH=\"17%\" CLASS=\"duplicate\">Duplicate Recording</TD>");
                sb.Append("<TD WIDTH=\"17%\" CLASS=\"download\">Download Later</TD>");
                sb.Append("<TD WIDTH=\"17%\" CLASS=\"downloading\">Downloading</TD>");
                sb.Append("<TD WIDTH=\"16%\" CLASS=\"downloaded\">Downloaded</TD>");
                sb.Append("<TD WIDTH=\"17%\" CLASS=\"dupdown\">Downloaded & Duplicate</TD>");
                sb.Append("<TD WIDTH=\"16%\" CLASS=\"deleted\">Deleted</TD>");
                sb.Append("</TR></TABLE>");
                sb.Append("</DIV>");
                // popUp opens each show's management page in a new window, named by the current
                // timestamp so each click gets its own window.
                sb.Append("<SCRIPT LANGUAGE=\"JavaScript\">" +
                      "function popUp(URL) {\n" +
                      "day = new Date();\n" +
                      "id = day.getTime();\n" +
                      "eval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=0,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=1,width=530,height=420,left = 262,top = 134');\");}\n" +
                      "</script>");

                sb.Append("<BODY>\n");
                sb.Append(WiRNSMain.pupWindow);
                sb.Append("<SCRIPT language=JavaScript>contentTop();</SCRIPT>");

                sb.Append("<TABLE CELLPADDING=0 CELLSPACING=0 BORDER=1><TR VALIGN=\"TOP\">");

                // replays is read by index for both the value (GetByIndex) and the display key
                // (GetKey), so the two stay aligned per replayCounter.
                for (int replayCounter = 0; replayCounter < WiRNSMain.replays.Count; replayCounter++)
                {
                    if (((ReplayType)WiRNSMain.replays.GetByIndex(replayCounter)).enabled == true)
                    {
                        ReplayType rep = (ReplayType)WiRNSMain.replays.GetByIndex(replayCounter);

                        // Both entries start as "fail" so the size block below is skipped unless
                        // GetVolInfo returns values.
                        string[] dv = new string[2] { "fail", "fail" };
                        bool isOpenCable = false;

                        // Hider controls are only built for types 4000 and up, excluding 4999,
                        // with either doPoopli or doIVSBase set.
                        if (rep.rtvtype >= 4000 && rep.rtvtype != 4999)
                        {
                            if (rep.doPoopli || rep.doIVSBase)
                                isOpenCable = true;
                        }

                        ulong fMaxSpace = 0;
                        ulong fAvailableSpace = 0;
                        String DLOwnerShowID = "";
                        string replayIP = "";
                        string replayName = "";
                        string replayDisplay = "";

                        // Live disk usage is only fetched when all days are shown and the unit is
                        // a local 4000-series unit.
                        if (showDays == 0 && rep.rtvtype >= 4000 && rep.RemoteReplay == false)
                        {
                            try
                            {
                                if (WiRNSMain.IsReplayAlive(rep.ip))
                                {
                                    // Assigns the shared fileStuff member for this unit; the
                                    // download state below is read from static FileStuff members.
                                    fileStuff = new Replay.FileStuff(rep.ip);
                                    if (Replay.FileStuff.DownloadThread != null)
                                        if (Replay.FileStuff.IsFileDownloading())
                                        {
                                            // The current download's file string is trimmed by 7
                                            // characters at the front and 4 at the end to compare
                                            // against show ids; the name drops its last 4
                                            // characters.
                                            DLOwnerShowID = Replay.FileStuff.file;
                                            DLOwnerShowID = DLOwnerShowID.Remove(0, 7);
                                            DLOwnerShowID = DLOwnerShowID.Remove(DLOwnerShowID.Length - 4, 4);
                                            replayIP = Replay.FileStuff.replayIP;
                                            replayName = Replay.FileStuff.name;
                                            replayName = replayName.Remove(replayName.Length - 4, 4);
                                        }
                                    // GetVolInfo yields "max,available"; a reply with fewer than
                                    // two parts throws at dv[1] below and is caught, leaving no
                                    // usage text.
                                    dv = fileStuff.GetVolInfo().Split(',');
                                }
                                else
                                {
                                    dv[0] = "fail";
                                }
                            }
                            catch (Exception)
                            {
                                dv[0] = "fail";
                            }

                            try
                            {
                                // Byte counts with more than 7 digits are shown in GB, else MB:
                                // dv[0]="250059350016" gives 232GB and dv[1]="5000000000" gives 4,
                                // so " using 4 of 232GB".
                                if (dv[0] != "fail" || dv[1] != "fail")
                                {
                                    fMaxSpace = Convert.ToUInt64(dv[0]);
                                    fAvailableSpace = Convert.ToUInt64(dv[1]);

                                    string max = (fMaxSpace / 1024 / 1024) + "MB";
                                    string avail = (fAvailableSpace / 1024 / 1024).ToString();
                                    if (dv[0].Length > 7)
                                        max = (fMaxSpace / 1024 / 1024 / 1024) + "GB";
                                    if (dv[1].Length > 7)
                                        avail = (fAvailableSpace / 1024 / 1024 / 1024).ToString();
                                    else if (dv[0].Length > 7)
                                        avail += "MB";
                                    replayDisplay = " using " + avail + " of " + max;
                                }
                            }
                            catch (Exception)
                            {
                                replayDisplay = "";
                            }
                        }
                        else
                        {
                            // Units not queried live use the stored totals, and only when showing
                            // all days.
                            if (showDays == 0 && rep.totalSize != 0)
                            {
                                fMaxSpace = rep.totalSize;
                                // The "available" figure shown is really used space: total
                                // 80,000,000,000 with 30,000,000,000 free gives " using 46 of
                                // 74GB".
                                fAvailableSpace = fMaxSpace - rep.spaceAvailable;

                                string max = (fMaxSpace / 1024 / 1024) + "MB";
                                string avail = (fAvailableSpace / 1024 / 1024).ToString();
                                if (fMaxSpace.ToString().Length > 7)
                                    max = (fMaxSpace / 1024 / 1024 / 1024) + "GB";
                                if (fAvailableSpace.ToString().Length > 7)
                                    avail = (fAvailableSpace / 1024 / 1024 / 1024).ToString();
                                else if (fMaxSpace.ToString().Length > 7)
                                    avail += "MB";

                                replayDisplay = " using " + avail + " of " + max;
                            }
                        }

                        string hideAllLabel = "Hide";
                        string hideAllColor = "#66FF33";
                        string tempHider = "";
                        string hiderInputs = "";
                        // Any PoopliHider row of type 'unit' for this serial means the unit is
                        // hidden, so the toggle starts as a red Unhide.
                        if (isOpenCable)
                        {
                            // Single quotes in the serial are doubled to keep the SQL string
                            // literal intact.
                            cmd.CommandText = "SELECT id from PoopliHider where serialnumber='" + (rep.serial ?? "").Replace("'", "''") + "' AND type='unit'";
                            dr = cmd.ExecuteReader();
                            if (dr.Read())
                            {
                                hideAllLabel = "Unhide";
                                hideAllColor = "#FF0000";
                            }
                            dr.Close();

                            hiderInputs = "<FORM ACTION=\"/manage/UpdateHider\" METHOD=\"POST\" STYLE=\"display:inline\"><INPUT TYPE=\"HIDDEN\" NAME=\"id\"    VALUE=\"true\"><INPUT TYPE=\"HIDDEN\" NAME=\"serialnumber\"    VALUE=\"" + rep.serial + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"type\"    VALUE=\"unit\">";
                            // setState flips the button's label, colour and title on click, before
                            // the form posts to UpdateHider.
                            sb.Append("<SCRIPT LANGUAGE=\"JavaScript\">function setState(button) {var btext=button.value;\nvar newv='Hide';\nvar newc='#66FF33';\nvar btitle=button.title;\nvar newt='unhide';\nswitch(btext){\ncase 'Hide': \nnewv='Unhide';newc='#FF0000';newt=btitle.replace('hide','unhide');break; \ncase 'Unhide': \nnewt=btitle.replace('unhide','hide');break;} \nbutton.value=newv; button.style.background=newc; button.title=newt;}\n</script>\n");
                            tempHider = "\t\t" + hiderInputs + " <INPUT TYPE=\"SUBMIT\" NAME=\"action\" VALUE=\"" + hideAllLabel + "\" TITLE=\"Press to " + hideAllLabel.ToLower() + " all shows\" onclick=\"setState(this)\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px; background-color: " + hideAllColor + "\">\n\t</FORM>\n";
                        }

                        // Braces in the replay key are doubled because this text is concatenated
                        // into the AppendFormat pattern below, where single braces would be read
                        // as format items.
                        string tempRefresher = "<FORM METHOD=\"POST\" ACTION=\"/manage/ReplayGuideRefresh\" STYLE=\"DISPLAY:INLINE\"><INPUT TYPE=\"HIDDEN\" NAME=\"replay\" VALUE=\"" + Convert.ToString(WiRNSMain.replays.GetKey(replayCounter)).Replace("{", "{{").Replace("}", "}}") + "\"><INPUT TYPE=\"submit\" VALUE=\"Refresh\" TITLE=\"Press to refresh guide\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px\"></FORM>";
                        sb.Append("<TD><TABLE CELLPADDING=2 CELLSPACING=2 BORDER=1>");
                        displaySort = "";
                        if (WiRNSMain.doRSS)
                            displaySort = "<a href=\"/RSS/ReplayGuide?serial=" + rep.serial + "\" target=\"_blank\"><IMG SRC=\"/img/guideimage/?color=rss&type=feed\" border=0 alt=\"WiRNS ReplayGuide Feed for " + rep.name + "\"/></a>";
                        string redder = " COLOR=\"white\" ";
                        // A failed last update shows the unit heading in red instead of white.
                        if (rep.UpdateFailed)
                            redder = " COLOR = \"red\" ";
                        string updatedTime = "";
                        // A zero time means no guide file time is known, so the "@ time" suffix is
                        // omitted; otherwise " AM"/" PM" lose their space to save width.
                        if (rep.guideFileTime != 0)
                        {
                            DateTime dd = WiRNSMain.MakeTime(rep.guideFileTime);
                            dd = dd.ToLocalTime();
                            string when = dd.ToString("g", WiRNSMain.dtf);
                            when = when.Replace(" AM", "AM");
                            when = when.Replace(" PM", "PM");
                            updatedTime = " @ " + when;
                        }
                        // --showcount-- stays in the header until this unit's rows are counted;
                        // {0} is the unit key, {1} usage, {3} update time and {2} the RSS link.
                        sb.AppendFormat("<TR><TD  BGCOLOR=\"#29414A\" COLSPAN=\"3\"><FONT FACE=\"Verdana\"" + redder + "SIZE=\"2\"><B>" + tempHider + tempRefresher + "<I>{0}</I>: --showcount-- {1}{3} {2}</B></TD></TR>", WiRNSMain.replays.GetKey(replayCounter), replayDisplay, displaySort, updatedTime);

                        int showCounter = 0;
                        int groupCounter = 0;
                        // The left join on downloadshows fills column 17 (d.showid) only when this
                        // show is queued for download on this unit's IP; column positions here are
                        // what every GetString/GetInt32 index below relies on.
                        StringBuilder orderBy = new StringBuilder("SELECT DISTINCT a.program, a.episode, a.description, a.showid, a.recordtime, a.duration, a.quality, a.actors, a.gueststars, a.producers, a.director, c.name, a.channelID, a.downloaded, a.duplicate, a.partNumber, a.partTotal, d.showid, a.Category, a.serialnumber, a.hidden, a.tuning, a.stationName, a.Flags, a.channel FROM replayguide AS a, replays AS c left join downloadshows as d on (d.replay = c.ipaddress  and d.showid = a.showid) WHERE c.name='" + (rep.name ?? "").Replace("'", "''") + "' AND a.serialnumber=c.serialnumber");
                        // showid is compared with a Unix time, as show ids are also used as start
                        // times (MakeTime on column 3 below).
                        if (startTime > 0)
                            orderBy.Append(" AND a.showid >= " + startTime);
                        orderBy.Append(" ORDER BY ");
                        for (int i = 0; i < showSort.Length; i++)
                        {
                            // Channel sorting uses the lowercase column plus channelID as
                            // tiebreaker, and repeats DESC on it: "lower(a.CHANNEL) DESC" becomes
                            // "lower(a.channel) DESC,a.channelID DESC".
                            if (showSort[i].Contains("CHANNEL"))
                            {
                                orderBy.Append(showSort[i].Replace("CHANNEL", "channel"));
                                orderBy.Append(",a.channelID");
                                if (showSort[i].Contains(" DESC"))
                                    orderBy.Append(" DESC");
                            }
                            else
                                orderBy.Append(showSort[i]);
                            orderBy.Append(",");
                        }
                        // Drops the trailing comma left by the loop.
                        cmd.CommandText = orderBy.ToString().Substring(0, orderBy.Length - 1);
                        dr = cmd.ExecuteReader();

                        int review = 0;
                        string clump = null;
                        string clump2 = "";
                        string clump3 = "";
                        // Rows with no state class alternate between darkrow and lightrow.
                        string darker = "darkrow";
                        string order2 = "";
                        try
                        {
                            while (dr.Read())
                            {
                                showCounter++;
                                string stateColor = "black";
                                DateTime GMTrise = WiRNSMain.MakeTime(dr.GetInt32(3));
                                GMTrise = GMTrise.ToLocalTime();
                                string idString = GMTrise.ToString("G", WiRNSMain.dtf);
                                string descGuide = null;
                                // desc holds the show id text (column 3), label the episode title
                                // (column 1) and episode the program title (column 0).
                                string desc = sqlUnEscape(dr.GetString(3));
                                string label = sqlUnEscape(dr.GetString(1));
                                string episode = sqlUnEscape(dr.GetString(0));
                                string category = sqlUnEscape(dr.GetString(18));
                                string channelName = sqlUnEscape(dr.GetString(24));
                                // Channel shown as stationName followed by tuning in parentheses.
                                string channelID = dr.GetString(22) + " (" + dr.GetString(21) + ")";
                                // A NULL hidden column counts as not hidden.
                                bool hidden = Convert.ToBoolean(dr.IsDBNull(20) ? "false" : dr.GetString(20));
                                // Bit value 4 of Flags marks the show as a repeat in the tooltip.
                                bool reRun = ((dr.GetInt64(23) & 4) != 0);
                                if (label.Length > 0)
                                    WiRNSMain.FixupFilename(episode + " - " + label);
                                else
                                    WiRNSMain.FixupFilename(episode);
                                // Concatenating onto a null string yields the text alone, so
                                // descGuide starts with the program title when there is one.
                                if (!dr.IsDBNull(0) && dr.GetString(0).Length > 0)
                                    descGuide = descGuide + sqlUnEscape(dr.GetString(0)) + " ";
                                // Part info only appears when partTotal is positive, e.g. " (Part
                                // 1 of 2) ".
                                if (dr.GetInt32(16) > 0)
                                    descGuide = descGuide + " (Part " + dr.GetInt32(15) + " of " + dr.GetInt32(16) + ") ";
                                string tooltip = "";
                                // Away mode omits the description from the tooltip.
                                if ((!WiRNSMain.config.awayMode) && !dr.IsDBNull(2) && dr.GetString(2).Length > 0)
                                    tooltip = sqlUnEscape(dr.GetString(2));
                                descGuide = descGuide + "<i>" + tooltip + " (" + channelID + ", " + dr.GetString(5) + "m, " + dr.GetString(6).ToLower() + " quality, " + idString + (reRun ? ", Repeat" : "") + ")";
                                // Link text is the episode title when present, else the program
                                // title.
                                if (dr.GetString(1).Length < 1)
                                    clump = sqlUnEscape(dr.GetString(0));
                                else
                                    clump = sqlUnEscape(dr.GetString(1));
                                descGuide += "</i>";
                                string colorVale = "#66FF33";
                                string linkState = darker;
                                string valeRecord = "d/l later";
                                string valeName = replayName;
                                string rowClass = "";
                                string valeDL = "";
                                // downloaded and duplicate flags are stored as the strings "true";
                                // both set gives dupdown, which overrides either alone.
                                if (dr.GetString(13) == "true")
                                    linkState = "downloaded";
                                if (dr.GetString(14) == "true")
                                    linkState = "duplicate";
                                if (dr.GetString(13) == "true" && dr.GetString(14) == "true")
                                    linkState = "dupdown";
                                string valeClass = "";

                                // Shows on the WiRNS host itself get an Edit button; their Delete
                                // is disabled when LocalShowsReadOnly is true.
                                if (rep.ip == WiRNSMain.config.wirnsip)
                                {
                                    valeClass = " CLASS=\"edit\"";
                                    valeRecord = "Edit";
                                    colorVale = "#FFFF00";
                                    if (Convert.ToBoolean((string)reg.GetValue("LocalShowsReadOnly", "false")))
                                        valeDL = " DISABLED";
                                }
                                else
                                {
                                    // A matching d.showid means the show is queued, so the row is
                                    // marked download and the button offers to undo it.
                                    if (dr.GetString(17) == desc)
                                    {
                                        linkState = "download";
                                        valeRecord = "don't d/l";
                                    }
                                    // A show is "downloading" if it matches either the FileStuff
                                    // download found above or the global download state; in the
                                    // global case the button is disabled and its name comes from
                                    // dlName.
                                    if ((rep.ip == replayIP && desc == DLOwnerShowID) || (WiRNSMain.downloading && rep.ip == WiRNSMain.dlReplayIP && desc == WiRNSMain.dlShowID))
                                    {
                                        linkState = "downloading";
                                        valeRecord = "Cancel";
                                        if (WiRNSMain.downloading && rep.ip == WiRNSMain.dlReplayIP && desc == WiRNSMain.dlShowID)
                                        {
                                            valeName = WiRNSMain.dlName;
                                            rowClass = " DISABLED";
                                        }
                                    }
                                }
                                string deleteIP = "";
                                string tempChannel = "";
                                string showForm;
                                string thirdLevel;
                                //check remote replay
                                if (rep.rtvtype >= 4000 && rep.RemoteReplay == false)
                                {
                                    tempChannel = "<FORM ACTION=\"/manage/ReplayGuideShow\" METHOD=\"POST\" STYLE=\"display:inline\"><INPUT TYPE=\"HIDDEN\" NAME=\"showID\"    VALUE=\"" + dr.GetString(3) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"replayIP\"  VALUE=\"" + rep.ip + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"replay\"    VALUE=\"" + dr.GetString(11) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"channelID\" VALUE=\"" + dr.GetString(12) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"action\"    VALUE=\"";
                                    string tempAction = "1"; string tempExtra = "";
                                    if (valeRecord == "Edit")
                                    {
                                        tempAction = "4";
                                        tempChannel = "<FORM ACTION=\"/manage/ManageReplayShow\" target=\"_blank\" METHOD=\"POST\" STYLE=\"display:inline\"><INPUT TYPE=\"HIDDEN\" NAME=\"showID\"    VALUE=\"" + dr.GetString(3) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"submit\"    VALUE=\"Submit\"><INPUT TYPE=\"HIDDEN\" NAME=\"action\"    VALUE=\"";
                                    }
                                    if (valeRecord == "Cancel")
                                    {
                                        tempChannel = "<FORM ACTION=\"/manage/CancelDownload\" METHOD=\"POST\" STYLE=\"display:inline\"> <INPUT TYPE=\"HIDDEN\" NAME=\"show\"    VALUE=\"" + WiRNSMain.EncodeHex(valeName) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"action\"  VALUE=\"";
                                        tempExtra = rowClass;
                                    }
                                    thirdLevel = "48px";
                                    // Element ids join review and replayCounter, e.g. row 12 of
                                    // unit 3 gives "D123", and the onclick handlers use these ids
                                    // to find the row.
                                    showForm = tempChannel + tempAction + "\">\n<TD " + valeClass + " STYLE=\"text-align:center\"><INPUT TYPE=\"SUBMIT\" NAME=\"Download\" VALUE=\"" + valeRecord + "\"" + tempExtra + " id=\"BD" + review + "" + replayCounter + "\" onFocus=\"this.blur()\" onclick=\"dlShow('D" + review + "" + replayCounter + "')\" style=\"width: " + thirdLevel + "; background-color: " + colorVale + ";font-size: 7pt;font-family: verdana; \"><BR></FORM>";
                                    deleteIP = rep.ip;
                                }
                                else
                                {
                                    // Preserve starts disabled and is enabled only when a guide
                                    // entry for this channel exists with a channelType other than
                                    // 3; no matching entry keeps it disabled.
                                    string tempPreserve = " DISABLED ";
                                    int remoteChannel = dr.GetInt32(12);
                                    for (int counter = 0; counter < rep.guideEntries.Count; counter++)
                                    {
                                        ReplayGuideEntry entry = (ReplayGuideEntry)rep.guideEntries[counter];
                                        if (entry.channelID == remoteChannel)
                                        {
                                            if (entry.channelType == 3)
                                                break;
                                            tempPreserve = "";
                                            break;
                                        }
                                    }
                                    thirdLevel = "52px";

                                    showForm = "<TD " + valeClass + " STYLE=\"text-align:center\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + stateColor + "\"><INPUT TYPE=\"SUBMIT\" id=\"ED" + review + "" + replayCounter + "\" NAME=\"Preserve\" VALUE=\"Preserve\"" + tempPreserve + " onFocus=\"this.blur()\" onclick=\"preserveShow('D" + review + "" + replayCounter + "','" + dr.GetString(0).Replace("'", "\\'") + "','" + dr.GetString(3) + "','" + dr.GetString(11) + "','" + dr.GetString(12) + "') \" style=\"width: " + thirdLevel + "; background-color: #66FF33;font-size: 7pt;font-family: verdana;\"><BR>";
                                }

                                // {0} is later replaced by the program title; program grouping
                                // clears it because the group heading already shows that title.
                                string optionalB = "{0}<BR>";
                                if (showGroup == true)
                                {
                                    string tempC = "";
                                    string tempCI = "";
                                    // Grouping uses the first sort field stripped to its base
                                    // name, e.g. "lower(a.Category) DESC" becomes "Category".
                                    switch (showSort[0].Replace(" DESC", "").Replace("lower(", "").Replace(")", "").Replace("a.", ""))
                                    {
                                        case "Category": tempC = category; break;
                                        case "program": tempC = episode; optionalB = ""; break;
                                        case "episode": tempC = label; break;
                                        case "startTimeGMT":
                                            // Date groups use the recording time's long day name,
                                            // month name, day and year.
                                            DateTime da = Convert.ToDateTime(dr.GetString(4));
                                            tempC = da.ToString("dddd, MMMM d yyyy");
                                            break;

                                        // Channel groups also compare channelID so two channels
                                        // with the same name form separate groups.
                                        case "CHANNEL": tempC = channelName; tempCI = dr.GetString(12);
                                            if (episode == channelName)
                                                optionalB = "";
                                            break;
                                    }

                                    // A new heading is emitted whenever the group value changes;
                                    // rows must arrive sorted by the first field for groups to
                                    // stay contiguous.
                                    if (tempC != clump2 || tempCI != clump3)
                                    {
                                        // The previous group's --totalcount-- is the only one
                                        // still unresolved, so Replace on the whole builder fills
                                        // in just that one: 3 rows give "3 shows", 1 row "1 show".
                                        if (order2 != "")
                                        {
                                            string totality = groupCounter + " show";
                                            if (groupCounter != 1)
                                                totality += "s";
                                            sb.Replace("--totalcount--", totality);
                                        }
                                        // order2 is only set when totals are on, so without totals
                                        // no placeholder is written or replaced.
                                        if (showTotal == true)
                                            order2 = ": --totalcount--";

                                        sb.Append("\n<TR>\n<TD  BGCOLOR=\"#29414A\" COLSPAN=\"3\"><FONT FACE=\"Verdana\" COLOR=\"white\" SIZE=\"2\"><B>" + tempC + order2 + "</B></TD></TR>");
                                        clump2 = tempC;
                                        clump3 = tempCI;
                                        groupCounter = 0;
                                    }
                                    groupCounter++;
                                }
                                // " AM"/" PM" are joined and the remaining space becomes <br>,
                                // stacking the date above the time in the cell.
                                DateTime showDate = DateTime.Parse(dr.GetString(4));
                                string timely = showDate.ToString("g", WiRNSMain.dtf);
                                timely = timely.Replace(" AM", "AM");
                                timely = timely.Replace(" PM", "PM");
                                timely = timely.Replace(" ", "<br>");
                                string tempViewer = "";
                                // Play links appear only outside away mode, with streaming on and
                                // for local 4000-series units; VLC adds Access=stream to the URL.
                                if (!(WiRNSMain.config.awayMode))
                                    if (doStream && rep.rtvtype >= 4000 && rep.RemoteReplay == false)
                                    {
                                        if (useVLC)
                                            tempViewer = "<A target=\"_blank\" TITLE=\"Play\" HREF=\"/replayShow.mpg?ReplayIP=" + rep.ip + "&Show=" + dr.GetString(3) + "&Access=stream\"><IMG width=\"22\" height=\"14\" border=0 SRC=\"/img/guideimage/?color=blue&type=play\"></A>";
                                        else
                                            tempViewer = "<A target=\"_blank\" TITLE=\"Play\" HREF=\"/replayShow.mpg?ReplayIP=" + rep.ip + "&Show=" + dr.GetString(3) + "\"><IMG width=\"22\" height=\"14\" border=0 SRC=\"/img/guideimage/?color=blue&type=play\"></A>";
                                    }
                                string tempStar = "";
                                // Hidden shows are prefixed with "* ".
                                if (hidden)
                                    tempStar = "* ";
                                //check remote replay.
                                string showLink = "javascript://";
                                // The management popup gets replayIP only for local units.
                                if (rep.rtvtype >= 4000 && rep.RemoteReplay == false)
                                    showLink = "javascript:popUp('/manage/ManageReplayShow?showID=" + dr.GetString(3) + "&replay=" + rep.name + "&replayIP=" + rep.ip + "')";
                                else
                                    showLink = "javascript:popUp('/manage/ManageReplayShow?showID=" + dr.GetString(3) + "&replay=" + rep.name + "')";
                                // The tooltip is placed in a single-quoted JavaScript string, so '
                                // becomes \' and " becomes \'\'; the Delete handler receives the
                                // confirm flag, show id, deleteIP (empty for non-local units),
                                // replay name and channel ID.
                                sb.Append
                                (
                                    "\n<TR CLASS=\"" + linkState + "\" ID=\"RD" + review + "" + replayCounter + "\" style=\"font-size: 9pt; font-weight: 500; font-family: arial; \">\n<TD VALIGN=\"MIDDLE\" ID=\"D" + review + "" + replayCounter + "\"" + valeClass + ">" +
                                                tempStar +
                                                optionalB.Replace("{0}", sqlUnEscape(dr.GetString(0))) +
                                                tempViewer +
                                                "<A onmouseover=\"popup('" + descGuide.Replace("'", "\\'").Replace("\"", "\\'\\'") + "','lavender')\" onmouseout=\"kill()\" HREF=\"" + showLink + "\">" + clump + "</A></DIV></TD>\n" +
                                                "<TD " + valeClass + " ALIGN=\"RIGHT\">" + timely + "&nbsp;(" + dr.GetString(5) + "m)</TD>" +
                                                showForm + "<FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + stateColor + "\"><INPUT TYPE=\"SUBMIT\" id=\"ED" + review + "" + replayCounter + "\" NAME=\"Delete\" VALUE=\"Delete\"" + valeDL + " onFocus=\"this.blur()\" onclick=\"delShow('D" + review + "" + replayCounter + "','" + dr.GetString(0).Replace("'", "\\'") + "','" + confirmDelete + "','" + dr.GetString(3) + "','" + deleteIP + "','" + dr.GetString(11) + "','" + dr.GetString(12) + "') \" style=\"width: " + thirdLevel + "; background-color: #FF0000;font-size: 7pt;font-family: verdana;\"></TD></FORM>\n</TR>"
                                                    );
                                if (darker == "darkrow")
                                    darker = "lightrow";
                                else
                                    darker = "darkrow";
                                review++;

                            }
                        }
                        catch (Exception e)
                        {
                            WiRNSMain.DebugLogger.Log("DoReplayGuide: " + e);
                        }

                        dr.Close();

                        // Resolves the last group's total, which no following group change would
                        // replace.
                        if (order2 != "")
                        {
                            string totality = groupCounter + " show";
                            if (groupCounter != 1)
                                totality += "s";
                            sb.Replace("--totalcount--", totality);
                        }

                        sb.Append("\n</TABLE></TD>");
                        string oplot = showCounter + " show";
                        if (showCounter != 1)
                            oplot += "s";
                        // Only this unit's header still holds --showcount--, since earlier units
                        // already replaced theirs.
                        sb.Replace("--showcount--", oplot);
                    }
                }

            }
            catch (Exception e)
            {
                // On any outer failure the partial page is discarded, but the transaction,
                // connection and queue slot are still released before the error text is returned.
                trans.Commit();
                cn.Close();
                WiRNSMain.deQueue();
                WiRNSMain.DebugLogger.Log("DoReplayGuide: " + e);
                sb = new StringBuilder();
                return "\n<SCRIPT language=JavaScript>contentTop();</SCRIPT><BR>Unable to display the ReplayGuide.  Please try again";
            }

            // Same release order as the error path: commit the reader transaction, close, then
            // free the queue slot taken by waitForQueue.
            trans.Commit();
            cn.Close();
            WiRNSMain.deQueue();

            sb.Append("</TR></TABLE></FORM>");
            return sb.ToString();
        }

        /// <summary>
        /// Whitelist check for sort entries: strips one trailing " DESC" (five characters) and
        /// matches exactly against nine allowed expressions; "lower(program) DESC" passes, while
        /// "program desc" fails because the suffix match is case-sensitive.
        /// </summary>
        private static bool IsReplayGuideSortField(string entry)
        {
            string field = entry.EndsWith(" DESC") ? entry.Substring(0, entry.Length - 5) : entry;
            return Array.IndexOf(new string[] { "program", "lower(program)", "episode", "lower(episode)", "startTimeGMT", "Category", "lower(Category)", "CHANNEL", "lower(CHANNEL)" }, field) >= 0;
        }
    }
}
