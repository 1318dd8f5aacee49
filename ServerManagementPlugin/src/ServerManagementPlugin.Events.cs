/*
 * Serves the event-configuration page of the management web interface and applies its form
 * submissions to the triggerEvents table. When form data is present, UpdateEvents parses the
 * name=value pairs and runs an INSERT, UPDATE or DELETE built from them. It then returns a short
 * page that redirects back to /manage/ConfigureEvents and calls Events.LoadEvents so the in-memory
 * list matches the table. Without form data it renders the edit form and a list built from
 * Events.events, where each stored column of each event sits in a hidden input that the page's
 * EditRow script copies into the form. Both paths require WiRNSMain.doSecurity; otherwise only a
 * notice is returned.
 */
using System;
using System.Web;
using System.Text;
using System.Data;
using WiRNS.EventProcessing;

using Finisar.SQLite;
using Microsoft.Win32;

namespace WiRNS {
    public partial class ServerManagementPlugin {        
        /// <summary>
        /// Doubles each double quote so a value can sit inside the double-quoted string literals
        /// the SQL below is built from, e.g. a"b becomes a""b. Null becomes an empty string, so a
        /// missing field is stored as "" rather than NULL.
        /// </summary>
        private static string EscapeSql(string value) {
            if (value == null) return "";
            return value.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Returns an HTML fragment for the event page. requestValues is the raw form body, and
        /// null means a plain page request. remoteIP is compared with the configured server address
        /// to decide whether a file picker is rendered.
        /// </summary>
        private string UpdateEvents(string requestValues, string remoteIP) {
            SQLiteConnection wirnsdb = WiRNSMain.OpenDatabase();
            // One command object is reused: for the insert, update or delete in the submit branch,
            // or for the event-name query in the page branch.
            SQLiteCommand wirnscmd = wirnsdb.CreateCommand();            
            String responseString = "";

            RegistryKey wirnsConfigRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
            bool SimpleInterface = Convert.ToBoolean((string)wirnsConfigRegKey.GetValue("SimpleInterface", "false"));

            // These timer fields are declared outside the form-data branch because the page branch
            // also reads everynumber and pre-fills the Every textbox with its default of 15.
            string frequency = "";
            string timertype = "";            
            int year = 0;
            int month = 0;
            int day = 0;
            int hour = 0;
            int min = 0;
            int everynumber = 15;
            string everyperiod = "";

            // Form data is applied only when security is enabled; a submission without it falls
            // through to the else branch and gets the notice instead.
            if (requestValues != null && WiRNSMain.doSecurity) {
                string wirnsevent = "";
                string success = "";
                string sequence = "";
                string process = "";
                string arguments = "";
                string action = "";
                // Starts as N because a browser omits an unchecked checkbox from the form body;
                // any enabled pair turns it to Y, whatever its value.
                string enabled = "N";

                // Stays true unless a statement throws or an Update matches no row. An action
                // other than the three handled below runs no SQL and still reports success.
                bool updateSQL = true;

                // The value of each pair is the piece after its first '='. Names not listed below
                // are ignored. String fields are URL-decoded, while the numeric timer fields are
                // parsed directly from the raw text.
                foreach (string item in requestValues.Split('&')) {
                    string[] valueItem = item.Split('=');
                    switch (valueItem[0]) {
                        case "wirnsevent":
                            wirnsevent = HttpUtility.UrlDecode(valueItem[1]);
                            break;
                        case "success":
                            success = HttpUtility.UrlDecode(valueItem[1]);
                            break;
                        case "sequence":
                            sequence = HttpUtility.UrlDecode(valueItem[1]);
                            break;
                        case "process":
                            process = HttpUtility.UrlDecode(valueItem[1]);
                            break;
                        case "arguments":
                            arguments = HttpUtility.UrlDecode(valueItem[1]);
                            break;
                        case "action":
                            action = HttpUtility.UrlDecode(valueItem[1]);
                            break;
                        case "frequency":
                            frequency = HttpUtility.UrlDecode(valueItem[1]);
                            break;
                        case "timertype":
                            timertype = HttpUtility.UrlDecode(valueItem[1]);
                            break;
                        case "year":
                            year = int.Parse(valueItem[1]);
                            break;
                        case "month":
                            month = int.Parse(valueItem[1]);
                            break;
                        case "day":
                            day = int.Parse(valueItem[1]);
                            break;
                        case "hour":
                            hour = int.Parse(valueItem[1]);
                            break;
                        case "min":
                            min = int.Parse(valueItem[1]);
                            break;
                        case "everynumber":
                            // A non-numeric Every value keeps the default of 15 instead of
                            // aborting the request.
                            try {
                                everynumber = int.Parse(valueItem[1]);
                            } catch { }
                            break;
                        case "everyperiod":
                            everyperiod = HttpUtility.UrlDecode(valueItem[1]);
                            break;
                        case "enabled":
                            enabled = "Y";
                            break;
                    }//end switch
                }//end foreach
                // action is the value of whichever submit button was clicked; EditRow relabels the
                // Insert button to Update, so this switch also serves edits.
                switch (action) {
                    case "Insert":
                        try {
                            // sequence is parsed inside the try, so a non-numeric sequence makes
                            // the insert fail and the failure page appear. Text values are wrapped
                            // in double quotes after EscapeSql, and numbers are written as-is.
                            wirnscmd.CommandText = "INSERT INTO triggerEvents(event,result,sequence,process,arguments,frequency,timerType,year,month,day,hour,minute,everyNumber,everyPeriod,enabled) VALUES (\"" + EscapeSql(wirnsevent) + "\",\"" + EscapeSql(success) + "\"," + int.Parse(sequence) + ",\"" + EscapeSql(process) + "\",\"" + EscapeSql(arguments) + "\",\"" + EscapeSql(frequency) + "\",\"" + EscapeSql(timertype) + "\"," + year + "," + month + "," + day + "," + hour + "," + min + "," + everynumber + ",\"" + EscapeSql(everyperiod) + "\",\"" + enabled + "\")";                            
                            wirnscmd.ExecuteNonQuery();
                        } catch {
                            updateSQL = false;
                        }
                        break;
                    case "Update":
                        try {
                            // Event, result and sequence identify the row and are never changed
                            // here. Editing any of them in the form targets a different row, and
                            // if none matches, zero affected rows is reported as a failure.
                            wirnscmd.CommandText = "UPDATE triggerEvents SET process = \"" + EscapeSql(process) + "\",arguments = \"" + EscapeSql(arguments) + "\",frequency = \"" + EscapeSql(frequency) + "\",timerType = \"" + EscapeSql(timertype) + "\",year = " + year + ",month = " + month + ",day = " + day + ",hour = " + hour + ",minute = " + min + ",everyNumber = " + everynumber + ",everyPeriod = \"" + EscapeSql(everyperiod) + "\",enabled = \"" + enabled + "\" WHERE event = \"" + EscapeSql(wirnsevent) + "\" AND result = \"" + EscapeSql(success) + "\" AND sequence = " + int.Parse(sequence);                            
                            if (wirnscmd.ExecuteNonQuery() == 0) updateSQL = false;
                        } catch {
                            updateSQL = false;
                        }
                        break;
                    case "Delete":
                        try {
                            // Unlike Update, the affected-row count is not checked, so a Delete
                            // that matches no row still reports success.
                            wirnscmd.CommandText = "DELETE FROM triggerEvents WHERE event = \"" + EscapeSql(wirnsevent) + "\" AND result = \"" + EscapeSql(success) + "\" AND sequence = " + int.Parse(sequence);                            
                            wirnscmd.ExecuteNonQuery();
                        } catch {
                            updateSQL = false;
                        }
                        break;
                }//end switch

                if (updateSQL) {
                    // The META refresh sends the browser back to the event page after two seconds.
                    // Action and event name come from the request and are HTML-encoded before
                    // being echoed.
                    responseString = "<META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureEvents\"></DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(action) + " of event " + HttpUtility.HtmlEncode(wirnsevent) + " SUCCESSFUL.</FONT><BR>";
                } else {
                    // Same two-second redirect, but with the page background set to red to mark
                    // the failure.
                    responseString = "<META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureEvents\"></HEAD><BODY bgcolor=\"#FF0000\"></DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(action) + " of event " + HttpUtility.HtmlEncode(wirnsevent) + " FAILED.</FONT><BR>";
                }
                // Reloads the in-memory list after each submission, successful or not, so the list
                // rendered from Events.events on the next request reflects the table.
                Events.LoadEvents();
            } else {
                if (WiRNSMain.doSecurity) {
                    responseString = "<HEAD><title>WiRNS - Edit Events</title></DIV>";
                    responseString = responseString + "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
                    responseString = responseString + "<SCRIPT LANGUAGE=\"JavaScript\">";
                    // EditRow(row) copies hidden inputs colROW_0 to colROW_14 into the form by
                    // index: 0 event, 1 result, 2 sequence, 3 process, 4 arguments, 5 enabled, 6
                    // frequency, 7 timer type, 8 to 12 year through minute, 13 and 14 every number
                    // and period. It also relabels the button with id db from Insert to Update.
                    responseString = responseString + "function EditRow(row){\n";
                    responseString = responseString + "var table = document.getElementById(\"frmEvents\")\n";
                    responseString = responseString + "document.getElementById(\"db\").value = 'Update' \n";
                    responseString = responseString + "table.wirnsevent.value = (document.getElementById(\"col\" + row + \"_0\")).value \n";
                    responseString = responseString + "table.success.value = (document.getElementById(\"col\" + row + \"_1\")).value \n";
                    responseString = responseString + "table.sequence.value = (document.getElementById(\"col\" + row + \"_2\")).value \n";
                    responseString = responseString + "table.process.value = (document.getElementById(\"col\" + row + \"_3\")).value \n";
                    responseString = responseString + "table.arguments.value = (document.getElementById(\"col\" + row + \"_4\")).value \n";
                    responseString = responseString + "table.enabled.value = (document.getElementById(\"col\" + row + \"_5\")).value\n";
                    // The checkbox's checked state has to be set separately, because copying Y or
                    // N into its value does not tick or untick it.
                    responseString = responseString + "if(table.enabled.value == 'Y'){table.enabled.checked = true}else{table.enabled.checked = false}\n";
                    responseString = responseString + "table.frequency.value = (document.getElementById(\"col\" + row + \"_6\")).value\n";
                    responseString = responseString + "if(table.frequency.value == 'once'){document.events.frequency[0].checked=true}else{document.events.frequency[1].checked=true}\n";
                    responseString = responseString + "table.timertype.value = (document.getElementById(\"col\" + row + \"_7\")).value\n";
                    responseString = responseString + "if(table.timertype.value == 'every'){document.events.timertype[1].checked=true}else{document.events.timertype[0].checked=true}\n";
                    responseString = responseString + "table.year.value = (document.getElementById(\"col\" + row + \"_8\")).value\n";
                    responseString = responseString + "table.month.value = (document.getElementById(\"col\" + row + \"_9\")).value\n";
                    responseString = responseString + "table.day.value = (document.getElementById(\"col\" + row + \"_10\")).value\n";
                    responseString = responseString + "table.hour.value = (document.getElementById(\"col\" + row + \"_11\")).value\n";
                    responseString = responseString + "table.min.value = (document.getElementById(\"col\" + row + \"_12\")).value\n";
                    responseString = responseString + "table.everynumber.value = (document.getElementById(\"col\" + row + \"_13\")).value\n";
                    responseString = responseString + "table.everyperiod.value = (document.getElementById(\"col\" + row + \"_14\")).value\n";
                    // Fires the event select's onchange so the timer section is shown or hidden to
                    // match the loaded event.
                    responseString = responseString + "document.events.wirnsevent.onchange(); \n";
                    responseString = responseString + "}\n</script>\n";
                    responseString = responseString + "</HEAD><BODY><FORM ACTION=\"/manage/ConfigureEvents\" NAME=\"events\" METHOD=\"POST\" id=\"frmEvents\">";
                    responseString = responseString + "\n<BR><TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2 WIDTH=\"100%\" STYLE=\"font-size: 10pt;font-family: verdana;\">";
                    responseString = responseString + "\n<TR WIDTH=\"100%\" STYLE=\"font-weight:bold;\">";
                    // Choosing Timer reveals the timerrow section; any other event hides it.
                    responseString = responseString + "\n<TR STYLE=\"display:inline\"><TD><b>WiRNS Event:</b><SELECT NAME=\"wirnsevent\" onchange=\"if(this.value=='Timer'){document.getElementById('timerrow').style.display='inline';}else {document.getElementById('timerrow').style.display='none';}\">";
                    // Event names offered in the select are the values of system-table rows whose
                    // parameter is Event, sorted alphabetically.
                    wirnscmd.CommandText = "SELECT value FROM system WHERE parameter = 'Event' ORDER BY value";                    
                    IDataReader wirnsdata = wirnscmd.ExecuteReader();
                    while (wirnsdata.Read()) responseString = responseString + "\n<OPTION VALUE=\"" + wirnsdata.GetString(0) + "\">" + wirnsdata.GetString(0);
                    wirnsdata.Close();
                    responseString = responseString + "\n</SELECT></TD>\n";
                    // The stored result is Failed even though the option reads Failure; Update and
                    // Delete match rows on this stored value.
                    responseString = responseString + "\n<TD><SELECT NAME=\"success\"><OPTION VALUE=\"Success\">Success<OPTION VALUE=\"Failed\">Failure</SELECT></TD>";
                    responseString = responseString + "\n<TD>Sequence:";
                    responseString = responseString + "\n<INPUT TYPE=\"TEXT\" NAME=\"sequence\" STYLE=\"width: 40px;\" VALUE=\"1\"></TD>";
                    responseString = responseString + "\n<TD>Enabled:";
                    responseString = responseString + "\n<INPUT TYPE=\"CHECKBOX\" NAME=\"enabled\" VALUE=\"Y\" CHECKED></TD>";
                    // Both buttons share the name action, so only the clicked button's value is
                    // posted and picks the branch in the switch above.
                    responseString = responseString + "\n<TD><INPUT TYPE=\"SUBMIT\" NAME=\"action\" VALUE=\"Insert\" ID=\"db\">";
                    responseString = responseString + "\n<INPUT TYPE=\"SUBMIT\" NAME=\"action\" VALUE=\"Delete\"></TD></TR></TABLE>";
                    responseString = responseString + "\n<DIV ID=\"timerrow\" STYLE=\"display:none\">";
                    responseString = responseString + "\n<TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2 WIDTH=\"100%\" STYLE=\"font-size: 10pt;font-family: verdana;\">";
                    responseString = responseString + "\n<TR><TD>Frequency:<INPUT TYPE=\"RADIO\" value=\"once\" name=\"frequency\">One Time"; responseString = responseString + "\n<INPUT TYPE=\"RADIO\" value=\"repeat\" name=\"frequency\" CHECKED>Repeating</TD>";
                    responseString = responseString + "\n<TD><INPUT TYPE=\"RADIO\" value=\"at\" name=\"timertype\">At:";   
                    int curYear = DateTime.Now.Year;
                    // In every date and time select, -1 stands for All. The year list offers only
                    // the current and next year, taken from the local clock.
                    responseString = responseString + "\nYear:<SELECT NAME=\"year\"><OPTION VALUE=\"-1\">All<OPTION VALUE=\"" + curYear + "\">" + curYear + "<OPTION VALUE=\"" + (curYear + 1) + "\">" + (curYear + 1) + "</SELECT>";
                    responseString = responseString + "\n Month:<SELECT NAME=\"month\"><OPTION VALUE=\"-1\">All";
                    for (int x = 1; x < 13; x++) {
                        // The fixed year only supplies a valid date to format; MMM gives the month
                        // abbreviation in the current culture, e.g. month 3 shows as Mar under
                        // English.
                        DateTime dt = new DateTime(2006, x, 1);
                        string monthAbv = dt.ToString("MMM");
                        responseString = responseString + "\n<OPTION VALUE=\"" + x + "\">" + monthAbv;
                    }
                    responseString = responseString + "</SELECT>";
                    responseString = responseString + "\n Day:<SELECT NAME=\"day\"><OPTION VALUE=\"-1\">All";
                    for (int x = 1; x < 32; x++) {
                        responseString = responseString + "\n<OPTION VALUE=\"" + x + "\">" + x;
                    }
                    responseString = responseString + "</SELECT>";
                    responseString = responseString + "\n Hour:<SELECT NAME=\"hour\"><OPTION VALUE=\"-1\">All";
                    char z = '0';
                    // Option values stay unpadded while labels are padded to two digits, e.g.
                    // value 7 is labelled 07.
                    for (int x = 0; x < 24; x++) responseString = responseString + "\n<OPTION VALUE=\"" + x + "\">" + Convert.ToString(x).PadLeft(2, z);
                    responseString = responseString + "</SELECT>";
                    responseString = responseString + "\n Min:<SELECT NAME=\"min\"><OPTION VALUE=\"-1\">All";
                    for (int x = 0; x < 60; x++) responseString = responseString + "\n<OPTION VALUE=\"" + x + "\">" + Convert.ToString(x).PadLeft(2, z);
                    responseString = responseString + "</SELECT></TD>";
                    responseString = responseString + "\n<TD><INPUT TYPE=\"RADIO\" value=\"every\" name=\"timertype\" CHECKED>Every:";
                    // Pre-filled from everynumber, which in this branch still holds its default of
                    // 15.
                    responseString = responseString + "\n<INPUT TYPE=\"TEXT\" NAME=\"everynumber\" VALUE=\"" + everynumber + "\" SIZE=\"3\">";
                    responseString = responseString + "\n<SELECT NAME=\"everyperiod\"><OPTION VALUE=\"minutes\">Minute(s)<OPTION VALUE=\"hours\">Hour(s)<OPTION VALUE=\"Days\">Day(s)</SELECT></TD></TR></TABLE></DIV>";
                    responseString = responseString + "\n<TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2 WIDTH=\"100%\" STYLE=\"font-size: 10pt;font-family: verdana;\">";
                    responseString = responseString + "\n<TR STYLE=\"font-weight:bold\"><TD COLSPAN=\"6\"><DIV ID=\"browse\" STYLE=\"position:relative;\">Triggered Process:<br><br><br>";
                    int browserY = 23;
                    // Rendered only when remoteIP equals WiRNSMain.config.wirnsip. The picker sits
                    // one pixel above and beneath the process textbox (z-index 0 versus 1), and
                    // its onchange copies the chosen path into process.
                    if (remoteIP == WiRNSMain.config.wirnsip) responseString = responseString + "\n<INPUT TYPE=\"file\" SIZE=145 NAME=\"browser\" STYLE=\"position:absolute; top:" + (browserY - 1) + "px; left:0px;z-index:0\" onchange = \"document.getElementById('frmEvents').process.value = document.getElementById('frmEvents').browser.value\">";
                    responseString = responseString + "\n<INPUT TYPE=\"TEXT\" NAME=\"process\" STYLE=\"width: 90%;position:absolute; top:" + browserY + "px; left:0px;z-index:1\">";
                    responseString = responseString + "</DIV>\n</TD></TR><TR STYLE=\"font-weight:bold\"><TD COLSPAN=\"6\">Arguments:<br>";
                    responseString = responseString + "\n<INPUT TYPE=\"TEXT\" NAME=\"arguments\" STYLE=\"width: 100%\"></TD></TR></FORM></TABLE>";
                    responseString = responseString + "\n<TR><TD COLSPAN=\"6\">(Use <b>%F</b> for file name in argument)";
                    responseString = responseString + "\n<BR><BR><TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2 WIDTH=\"100%\" STYLE=\"font-size: 10pt;font-family: verdana;\">";
                    responseString = responseString + "<TR STYLE=\"font-weight:bold\"><TD COLSPAN=\"1\">Defined Events List</TD></TR>";
                    responseString = responseString + "\n<TR STYLE=\"font-weight:bold\"><TD>Event</TD><TD>Status</TD><TD>Sequence</TD><TD>Executes</TD><TD>Enabled</TD></TR>";
                    // Row shading alternates between lightrow and darkrow, starting with lightrow;
                    // the toggle is at the end of each iteration.
                    string rowClass = "lightrow";
                    // Each entry of Events.events is a string array in the column order EditRow
                    // reads. Row ids are offset by 5: the first event (x=0) gets hidden inputs
                    // col5_0 upward and an Edit button calling EditRow(5).
                    for (int x = 0; x < Events.events.Count; x++) {
                        string[] cols = (string[])Events.events[x];
                        responseString = responseString + "\n<TR CLASS=\"" + rowClass + "\">";
                        for (int y = 0; y < 6; y++) {
                            string tmpData = cols[y];
                            // A value that starts with a double quote has every double quote
                            // removed before it is displayed or stored in its hidden input.
                            if (tmpData.IndexOf("\"") == 0) {
                                tmpData = tmpData.Replace("\"", "");
                                tmpData = tmpData.Substring(0, tmpData.Length);
                            }
                            // Column 4 (arguments) gets only a hidden input and no cell, so the
                            // five visible cells line up with the five header cells.
                            if (y == 4) {
                                responseString = responseString + "\n<INPUT TYPE=\"HIDDEN\" id=\"col" + (x + 5) + "_" + y + "\" VALUE=\"" + HttpUtility.HtmlEncode(tmpData) + "\">";
                            } else {
                                responseString = responseString + "\n<TD><INPUT TYPE=\"HIDDEN\" id=\"col" + (x + 5) + "_" + y + "\" VALUE=\"" + HttpUtility.HtmlEncode(tmpData) + "\">" + HttpUtility.HtmlEncode(tmpData) + "</TD>";
                            }
                        }
                        responseString = responseString + "\n<TD><INPUT TYPE=\"BUTTON\" NAME=\"EDIT\" VALUE=\"Edit\" onclick=\"EditRow(" + (x + 5) + ")\"></TD></TR>";
                        string outerdisplay = "";
                        // The timer detail table is hidden for non-Timer events but still written,
                        // because EditRow needs the hidden inputs inside it.
                        if (cols[0] != "Timer") outerdisplay = "display:none";
                        responseString = responseString + "\n<TR><TD COLSPAN=\"6\"><TABLE BORDER=1 CELLPADDING=1 CELLSPACING=1 STYLE=\"font-size: 10pt;font-family: verdana; " + outerdisplay + "\">";
                        string timertypecol = cols[7];
                        // The header lists the fields shown for this timer type: the every number
                        // and period for every, and year through minute otherwise.
                        if (timertypecol == "every") {
                            responseString = responseString + "\n<TR CLASS=\"" + rowClass + "\" STYLE=\"font-weight: bold\"><TD>Freq</TD><TD>Type</TD><TD>Every</TD><TD>Period</TD></TR>";
                        } else {
                            responseString = responseString + "\n<TR CLASS=\"" + rowClass + "\" STYLE=\"font-weight: bold\"><TD>Freq</TD><TD>Type</TD><TD>Year</TD><TD>Month</TD><TD>Day</TD><TD>Hour</TD><TD>Min</TD></TR>";
                        }
                        responseString = responseString + "\n<TR CLASS=\"" + rowClass + "\">";
                        for (int y = 6; y < cols.Length; y++) {
                            string tmpdata = cols[y];
                            string writecol = tmpdata;
                            // -1 is displayed as All, e.g. a stored year of -1 reads All.
                            if (writecol == "-1") writecol = "All";
                            // Columns that don't apply to the timer type are blanked. For every,
                            // these are year through minute (8 to 12); otherwise they are the
                            // every number and period (13 and up).
                            if (y >= 8 && y <= 12 && timertypecol == "every") writecol = "";
                            if (y > 12 && timertypecol != "every") writecol = "";
                            if (writecol != "") {
                                responseString = responseString + "\n<TD>";
                            } else {
                                responseString = responseString + "\n";
                            }
                            // The hidden input carries the raw stored value, not the display text,
                            // and is written even for blanked columns, so EditRow can read all of
                            // them.
                            responseString = responseString + "<INPUT TYPE=\"HIDDEN\" id=\"col" + (x + 5) + "_" + y + "\" VALUE=\"" + HttpUtility.HtmlEncode(tmpdata) + "\">";
                            if (writecol != "") {
                                responseString = responseString + HttpUtility.HtmlEncode(writecol) + "</TD>";
                            }
                        }
                        responseString = responseString + "\n</TR></TABLE></TD></TR>";
                        if (rowClass == "darkrow") { rowClass = "lightrow"; } else { rowClass = "darkrow"; }
                    }
                    responseString = responseString + "</TABLE></FORM></BODY></HTML>";
                } else {
                    // Without security enabled, neither the form nor any submission is processed;
                    // only this notice is returned.
                    responseString = "<title>WiRNS - Update Events</title></DIV>";
                    responseString = responseString + "<br><br><b>WiRNS Security MUST be enabled to use this function.</b>";
                }
            }
            // Closed on both branches before returning.
            wirnsdb.Close();
            return responseString;
        }//end UpdateEvents
    }//end class
}//end namespace
