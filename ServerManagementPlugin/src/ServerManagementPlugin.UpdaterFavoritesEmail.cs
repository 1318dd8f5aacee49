/*
 * Serves three management pages, each through one method that renders an HTML form when
 * requestValues is null and otherwise treats requestValues as a form body of name=value pairs
 * joined by '&' and saves it. The updater and e-mail pages keep their settings as strings under
 * registry keys in HKEY_LOCAL_MACHINE and restart the matching timer when a schedule changes. The
 * favorites page keeps its data in the SQLite favorites table and builds its channel grid from the
 * lineupmaps and stations tables. Each form's action and each save page's meta refresh point at
 * the same /manage path, so one call renders the form and the next call, carrying the posted body,
 * saves it. In the two registry pages, checkbox flags are reset to false before the posted pairs
 * are applied, because browsers send only checked boxes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Xml.XPath;
using System.Data;
using System.Web;

using Finisar.SQLite;

using System.Collections;
using Microsoft.Win32;

namespace WiRNS
{
    public partial class ServerManagementPlugin
    {
        /// <summary>
        /// Shows or saves the updater settings kept under the updates registry key. Stored values
        /// are read in both modes and fill the form; on save, each recognised pair is written
        /// straight to the key and unknown names are ignored.
        /// </summary>
        private String UpdateUpdaterConfiguration(String requestValues)
        {
            // Opened writable because the save branch calls SetValue on this same handle.
            RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\updates", true);
            
            // TimeToCheck is stored as "HH:MM" with two-digit parts, which the fixed Substring
            // positions below depend on; for the default "02:00", checkHour is "02" and checkMin
            // is "00".
            String time2check = (String)reg.GetValue("TimeToCheck", "02:00");
            String checkHour = time2check.Substring(0, 2);
            String checkMin = time2check.Substring(3, 2);
            // Kept as strings because they are only echoed into the form or written back
            // unchanged.
            String CheckInterval = (String)reg.GetValue("CheckInterval", "0");
            String MaxBackup = (String)reg.GetValue("MaxBackup", "0");
            // Flags are written as lower-case "true"/"false"; Convert.ToBoolean accepts either
            // case, and a missing value defaults to "False".
            bool DoBackup = Convert.ToBoolean((String)reg.GetValue("DoBackup", false.ToString()));
            bool DoSuppress = Convert.ToBoolean((String)reg.GetValue("SuppressStatus", false.ToString()));

            if (requestValues != null)
            {
                // Unchecked boxes are not posted by browsers, so both flags are cleared first and
                // set back to true only when their names appear in the body.
                reg.SetValue("DoBackup", false.ToString().ToLower());
                reg.SetValue("SuppressStatus", false.ToString().ToLower());
                // Pairs are applied in body order, and each value is taken from parts[1] without
                // URL decoding.
                foreach (String param in requestValues.Split('&'))
                {
                    String[] parts = param.Split('=');
                    switch (parts[0])
                    {
                        case "DoBackup":
                            reg.SetValue("DoBackup", true.ToString().ToLower());
                            break;
                        case "MaxBackup":
                            reg.SetValue("MaxBackup", parts[1]);
                            break;
                        case "DoSuppress":
                            reg.SetValue("SuppressStatus", true.ToString().ToLower());
                            break;
                        case "CheckInterval":
                            reg.SetValue("CheckInterval", parts[1]);
                            CheckInterval = parts[1];
                            break;
                        // The hour is only held in checkHour here; nothing is written until the
                        // minute arrives.
                        case "UpdateHour":
                            checkHour = parts[1];
                            break;
                        // TimeToCheck is written only on UpdateMin, combined with the hour seen
                        // earlier, or with the stored hour if no UpdateHour came first. The hour
                        // select precedes the minute select in the form, so
                        // UpdateHour=07&UpdateMin=30 stores "07:30", and
                        // WiRNSMain.ReStartUpdateTimer is called once the new time is in the
                        // registry.
                        case "UpdateMin":
                            checkMin = parts[1];
                            reg.SetValue("TimeToCheck", checkHour + ":" + checkMin);
                            WiRNSMain.ReStartUpdateTimer();
                            break;
                    }
                }

                // Confirmation page whose meta refresh returns to the form after two seconds.
                return "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureUpdater\"></DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Updater Configuration updated.</FONT></HTML>";
            }

            else
            {
                String ret = "<title>WiRNS - Edit Updater Configuration</title></DIV>";

                ret += "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
                
                ret += "<FORM ACTION=\"/manage/ConfigureUpdater\" METHOD=\"POST\"><TABLE BORDER=1 CELLPADDING=3 CELLSPACING=3>";
                
                // Each holds " CHECKED" or nothing and is spliced into its checkbox tag, so the
                // form shows the stored flags.
                String backupChecked = "";
                String suppressChecked = "";
                if(DoBackup) 
                {
                    backupChecked = " CHECKED";
                }
                if (DoSuppress)
                {
                    suppressChecked = " CHECKED";
                }
                ret += "<TR><TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\"><b>All Update Sessions</b></FONT></TD></TR>";

                // The checkbox VALUE is TRUE, but the save branch only looks at the name, so any
                // posted value counts as checked.
                ret += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Backup before applying updates</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"DoBackup\"" + backupChecked + " VALUE=\"TRUE\"></TD></TR>";
                ret += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Number of Backups to Keep:<BR>(0 = No Limit)</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"MaxBackup\" VALUE=\"" + MaxBackup + "\"></TD></TR>";
                
                ret += "<TR><TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Scheduled Update Sessions</b></FONT></TD></TR>";
                ret += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Update Check Interval (days):<br>(0 = No Automatic Check)</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"CheckInterval\" STYLE=\"width: 50px; \"  VALUE=\"" + CheckInterval + "\"></TD></TR>";

                // Hour options run 01 to 23 and then 00 (labelled 24), with two-digit values
                // matching the stored hour format.
                String hrMenu = "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Update Time: </FONT></TD>" +
                                "<TD><SELECT NAME=\"UpdateHour\">" +
                                "<OPTION VALUE=\"01\">1<OPTION VALUE=\"02\">2<OPTION VALUE=\"03\">3<OPTION VALUE=\"04\">4<OPTION VALUE=\"05\">5<OPTION VALUE=\"06\">6<OPTION VALUE=\"07\">7<OPTION VALUE=\"08\">8<OPTION VALUE=\"09\">9<OPTION VALUE=\"10\">10" +
	                            "<OPTION VALUE=\"11\">11<OPTION VALUE=\"12\">12<OPTION VALUE=\"13\">13<OPTION VALUE=\"14\">14<OPTION VALUE=\"15\">15<OPTION VALUE=\"16\">16<OPTION VALUE=\"17\">17<OPTION VALUE=\"18\">18<OPTION VALUE=\"19\">19<OPTION VALUE=\"20\">20<OPTION VALUE=\"21\">21<OPTION VALUE=\"22\">22<OPTION VALUE=\"23\">23<OPTION VALUE=\"00\">24</SELECT>";
                // Selects the stored hour by rewriting the matching option text: with checkHour
                // "07", OPTION VALUE="07" becomes OPTION SELECTED="selected" VALUE="07". If no
                // option matches, the markup is unchanged and the browser shows the first option.
                ret += hrMenu.Replace("OPTION VALUE=\"" + checkHour + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + checkHour + "\"");

                // Minutes come in five-minute steps, so a stored minute such as "07" matches no
                // option, the list shows 00, and a save would then write 00.
                hrMenu = " : <SELECT NAME=\"UpdateMin\"><OPTION VALUE=\"00\">00<OPTION VALUE=\"05\">05<OPTION VALUE=\"10\">10<OPTION VALUE=\"15\">15<OPTION VALUE=\"20\">20<OPTION VALUE=\"25\">25<OPTION VALUE=\"30\">30<OPTION VALUE=\"35\">35<OPTION VALUE=\"40\">40<OPTION VALUE=\"45\">45<OPTION VALUE=\"50\">50" +
                "<OPTION VALUE=\"55\">55</TD></TR>";
                ret += hrMenu.Replace("OPTION VALUE=\"" + checkMin + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + checkMin + "\"");
                ret += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Suppress Status Window</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"DoSuppress\"" + suppressChecked + " VALUE=\"TRUE\"></TD></TR>";
                ret += "<TR><TD COLSPAN=\"2\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM>";

                return ret;
            }
        }

        /// <summary>
        /// Edits favorites, which are named sets of channels stored as one row per name and
        /// provider in the favorites table. The form is a grid with a row per included lineup
        /// channel and a column per favorite plus one for a new favorite; each cell is a checkbox
        /// whose name encodes favorite, provider and channel, and each column heading is a text box
        /// holding the favorite's name. Saving rebuilds the whole table from the checked boxes and
        /// then applies renames and deletions from the heading boxes.
        /// </summary>
        private String FavoritesConfiguration(String requestValues)
        {
            // The save branch uses this connection throughout; the render branch closes it after
            // its first query and opens another for the second.
            SQLiteConnection sqlConn = WiRNSMain.OpenDatabase();
            SQLiteCommand sqlCmd = sqlConn.CreateCommand();

            if (requestValues != null)
            {
                // newFavs maps an old favorite name, taken from a fav field, to its posted name;
                // newBoxes maps "name|provider" to a channel list of the form ";5;7;".
                // SortedList.Add throws ArgumentException when the same key is added twice.
                SortedList newFavs = new SortedList();
                SortedList newBoxes = new SortedList();
                String[] items = requestValues.Split('&');
                String currentFav = "";
                String currentBox = "";
                for (int i = 0; i < items.Length; i++)
                {
                    String[] parts = items[i].Split('=');
                    // Names and values are URL-decoded here, so a '+' or %-escape in a favorite
                    // name is restored before it is used as a key.
                    parts[0] = HttpUtility.UrlDecode(parts[0]);
                    parts[1] = HttpUtility.UrlDecode(parts[1]);

                    if (parts[0].StartsWith("fav"))
                    {
                        // Drops the "fav" prefix, so fav#NEW# becomes the key #NEW#, mapped to
                        // whatever name was typed in the new column.
                        newFavs.Add(parts[0].Substring(3), parts[1]);
                    }
                    else if (parts[0].StartsWith("box"))
                    {
                        // Box names look like box<fav>|<provider>|<channel>, and the last '|'
                        // separates the channel: for boxKids|Cable|5, currentFav is "Kids|Cable"
                        // and currentBox is "5;".
                        int split = parts[0].LastIndexOf("|");
                        currentFav = parts[0].Substring(3, split - 3);
                        currentBox = parts[0].Substring(split + 1) + ";";

                        int index = newBoxes.IndexOfKey(currentFav);

                        // The first channel for a key also gets a leading ';', so every stored
                        // list is delimited on both sides: ";5;" at first, then ";5;7;" after
                        // box…|7 is appended below.
                        if (index < 0)
                        {
                            newBoxes.Add(currentFav, ";" + currentBox);
                        }
                        else
                        {
                            currentBox = newBoxes.GetByIndex(index) + currentBox;
                            newBoxes.SetByIndex(index, currentBox);
                        }

                    }
                }


                // Every row is deleted and rebuilt from the checked boxes, so a favorite with no
                // box checked in the post disappears from the table.
                sqlCmd.CommandText = "DELETE FROM favorites";
                sqlCmd.ExecuteNonQuery();

                for (int i = 0; i < newBoxes.Count; i++)
                {
                    currentFav = (String)newBoxes.GetKey(i);
                    // Splits the key at its first '|' into favorite name and provider;
                    // "Kids|Cable" gives name "Kids" and provider "Cable".
                    int split = currentFav.IndexOf("|");
                    String provider = currentFav.Substring(split + 1);
                    currentFav = currentFav.Substring(0, split);
                    
                    // A failing insert is swallowed, and that row is simply not written.
                    try
                    {
                        // Each value passes through WiRNSMain.sqlEscape before it is placed in a
                        // quoted literal; the positions are name, channel list, provider.
                        sqlCmd.CommandText = "INSERT INTO favorites VALUES ('" + WiRNSMain.sqlEscape(currentFav) + "','" + WiRNSMain.sqlEscape((String)newBoxes.GetByIndex(i)) + "','" + WiRNSMain.sqlEscape(provider) + "')";
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch { }
                }

                // Runs after the inserts, so renames and deletions also reach the rows just
                // written, including those inserted under #NEW#.
                for (int i = 0; i < newFavs.Count; i++)
                {
                    // An emptied name box deletes every row with that old name. For the new column
                    // an empty name deletes the #NEW# rows, so boxes checked there without a name
                    // save nothing.
                    if (((String)newFavs.GetByIndex(i)) == "")
                    {
                        sqlCmd.CommandText = "DELETE FROM favorites WHERE name = '" + WiRNSMain.sqlEscape((String)newFavs.GetKey(i)) + "'";
                        sqlCmd.ExecuteNonQuery();
                    }
                    else if (((String)newFavs.GetByIndex(i)) != ((String)newFavs.GetKey(i)))
                    {
                        // A changed name renames all rows of the old name, while an unchanged name
                        // (key equal to value) is left alone. If "Kids" was typed in the new
                        // column, the rows just inserted as #NEW# become Kids. Errors from the
                        // update are swallowed.
                        try
                        {
                            sqlCmd.CommandText = "UPDATE favorites SET name = '" + WiRNSMain.sqlEscape((String)newFavs.GetByIndex(i)) + "' WHERE name = '" + WiRNSMain.sqlEscape((String)newFavs.GetKey(i)) + "'";
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch { }
                    }
                }


                sqlConn.Close();

                // Confirmation page that refreshes to the favorites form after two seconds.
                return "</DIV><HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/Favorites\"><BR><FONT FACE=\"Verdana\" SIZE=\"3\"> Favorites Saved.</FONT></HTML>";
            }
            else
            {

                String ret = "<title>WiRNS - Edit Favorites</title>";
                ret += "</DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT>\n";
                ret += "<FORM ACTION=\"/manage/Favorites\" METHOD=\"POST\"><TABLE BORDER=1 CELLPADDING=2 CELLSPACING=0>";

                ret += "\n<TR><TD STYLE=\"font-size: 8pt;font-family: verdana;font-weight:bold;width: auto;text-align: left;\">Provider</TD>";
                ret += "\n<TD STYLE=\"font-size: 8pt;font-family: verdana;font-weight:bold;width: 50px;text-align: left;\">Channel</TD>";

                // Ordering by name groups each favorite's rows, which the loop relies on to emit
                // one heading per name by comparing each row with the previous one.
                sqlCmd.CommandText = "SELECT name, provider, channels FROM favorites ORDER BY name, provider";
                
                IDataReader reader = sqlCmd.ExecuteReader();
                // favNames keeps the heading order and so the column order; favs maps
                // "name|provider", or just "name" when provider is NULL, to the stored channel
                // list.
                ArrayList favNames = new ArrayList();
                SortedList favs = new SortedList();

                String curr = "";
                String tmpS = "";
                try
                {
                    while (reader.Read())
                    {
                        tmpS = reader.GetString(0);
                        // A new name opens a heading column whose text box posts as fav<name> with
                        // that same name as its value, so an untouched heading causes no rename on
                        // save.
                        if (tmpS != curr)
                        {
                            ret += "\n<TD><INPUT TYPE=\"TEXT\" NAME=\"fav" + HttpUtility.HtmlAttributeEncode(tmpS) + "\" STYLE=\"font-size: 8pt;font-family: verdana;font-weight:bold;width: 100%;text-align: center;cursor: text\" VALUE=\"" + HttpUtility.HtmlAttributeEncode(tmpS) + "\"></b></FONT></TD>";
                            favNames.Add(tmpS);
                            curr = tmpS;
                        }
                        if (!(reader.IsDBNull(1)))
                        {
                            tmpS += "|" + reader.GetString(1);
                        }
                        try
                        {
                            // A repeated key makes Add throw, which is ignored, so the first row's
                            // channel list is kept.
                            favs.Add(tmpS, reader.GetString(2));
                        }
                        catch { }
                    }
                    // The normal path and the catch both close the reader and the connection, so a
                    // read error ends the heading list early without leaving them open.
                    reader.Close();
                    sqlConn.Close();
                }
                catch (Exception)
                {
                    reader.Close();
                    sqlConn.Close();
                }

                String helpIcon = "<IMG BORDER=\"0\" SRC=\"/img/guideimage/?color=help&type=questionmark\" TITLE=\"REPLACE_ME\">";
                String newHelxt = "Enter a Favorite Name (required). Delete the name to delete the Favorite.";
                // The extra empty heading named fav#NEW# is where a new favorite is named; its
                // tooltip comes from replacing REPLACE_ME in the icon template.
                ret += "\n<TD><INPUT TYPE=\"TEXT\" NAME=\"fav#NEW#\" STYLE=\"font-size: 8pt;font-family: verdana;font-weight:bold;width: 60px;text-align: center;\" VALUE=\"\"></b></FONT>" + helpIcon.Replace("REPLACE_ME", newHelxt) + "</TD>";

                String currentProvider = "";
                int channel = 0;
                // A fresh connection is opened because the previous one was closed after the first
                // query.
                sqlConn = WiRNSMain.OpenDatabase();
                sqlCmd = sqlConn.CreateCommand();

                String pre = "";

                // Lists included lineup channels with their station callsigns; channel+0 sorts
                // channels numerically within each lineup name. Only columns 0, 1 and 4 are read.
                pre = "select distinct a.name, a.channel, '', 0, c.callsign from lineupmaps as a, stations as c WHERE a.included = 'true' AND a.station = c.id order by a.name, channel+0";
                sqlCmd.CommandText = pre;
                reader = sqlCmd.ExecuteReader();
                
                try
                {
                    while (reader.Read())
                    {
                        // The provider text is shown only on the first row of each group, but
                        // currentProvider keeps the real value for the checkbox names.
                        String provider = reader.GetString(0);
                        if (provider == currentProvider)
                            provider = "";
                        else
                            currentProvider = provider;
                        // channel is used both for display and as the token searched for in the
                        // stored lists.
                        channel = reader.GetInt32(1);
                        String channelName = channel.ToString() + " - " + reader.GetString(4);

                        ret += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + provider + "</FONT></TD>";
                        ret += "\n<TD ALIGN='LEFT'><FONT FACE=\"Verdana\" SIZE=\"2\">" + channelName + "</FONT></TD>";

                        for (int i = 0; i < favNames.Count; i++)
                        {
                            String CHECKED = "";
                            String curFav = (String)favNames[i];
                            
                            // Rows saved without a provider are keyed by name alone and are tried
                            // first; otherwise the name|provider key is used. The SortedList
                            // indexer returns null for an absent key.
                            String listOfBoxes = (String)favs[curFav];
                            if (listOfBoxes == null)
                                listOfBoxes = (String)favs[curFav + "|" + currentProvider];


                            // Matching ";" + channel + ";" relies on the delimiters added on save,
                            // so channel 5 is not found in ";15;".
                            if (listOfBoxes != null && listOfBoxes.Contains(";" + channel.ToString() + ";"))
                                CHECKED = " CHECKED";

                            // The name box<fav>|<provider>|<channel> is what the save branch
                            // splits back apart.
                            ret += "\n<TD ALIGN='center'><INPUT TYPE=\"CHECKBOX\" NAME=\"box" + HttpUtility.HtmlAttributeEncode(curFav) + "|"  + currentProvider + "|" + channel + "\" VALUE=\"1\"" + CHECKED +  "></TD>";
                        }

                        // Column for the new favorite; boxes checked here are saved under #NEW#
                        // and renamed afterwards.
                        ret += "\n<TD ALIGN='center'><INPUT TYPE=\"CHECKBOX\" NAME=\"box#NEW#|" + currentProvider + "|" + channel + "\" VALUE=\"1\"></TD>";

                        ret += "</TR>";
                    }
                    reader.Close();
                    sqlConn.Close();
                }
                catch (Exception)
                {
                    reader.Close();
                    sqlConn.Close();
                }
                // Closes the table and the form with a submit button, and the markup is returned.
                ret += "\n<TR><TD COLSPAN=\"2\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM>";

                return ret;
            }
        }

        /// <summary>
        /// Shows or saves the e-mail settings under the email registry key. These cover checking
        /// mail for show requests (POP3 or MAPI source, server, account, interval, and what to do
        /// with handled messages) and sending through SMTP. The in-memory WiRNSMain.SendEmails flag
        /// is both what the form shows and what the save branch sets before writing it to the key.
        /// </summary>
        private String UpdateEmailConfiguration(String requestValues)
        {
            RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\email", true);

            // Flags default to "False" when absent, and the save branch writes them as lower-case
            // "true"/"false".
            bool CheckEmail = Convert.ToBoolean((String)reg.GetValue("CheckEmail", false.ToString()));
            bool Delete = Convert.ToBoolean((String)reg.GetValue("Delete", false.ToString()));
            bool MarkAsRead = Convert.ToBoolean((String)reg.GetValue("MarkAsRead", false.ToString()));
	        bool Poopli = Convert.ToBoolean((String)reg.GetValue("Poopli", false.ToString()));
            bool useSSL = Convert.ToBoolean((String)reg.GetValue("useSSL", false.ToString()));

            String Method = (String)reg.GetValue("Method", "pop3");
	        String Account = (String)reg.GetValue("Account", "");
	        // Passwords are stored after two passes of WiRNSMain.EncodeHex and are read back with
	        // two passes of DecodeHex.
	        String Password = WiRNSMain.DecodeHex(WiRNSMain.DecodeHex((String)reg.GetValue("EPassword", "")));
            String Server = (String)reg.GetValue("Server", "");
	        String SMTPServer = (String)reg.GetValue("SMTPServer", "");
	        String SMTPAccount = (String)reg.GetValue("SMTPAccount", "");
            String SMTPPassword = WiRNSMain.DecodeHex(WiRNSMain.DecodeHex((String)reg.GetValue("SMTPPassword", "")));
	        String SMTPFrom = (String)reg.GetValue("SMTPFrom", "WiRNS");
	        String SMTPTo = (String)reg.GetValue("SMTPTo", "");
            
            // Convert.ToInt32 throws FormatException if the stored interval is not numeric; the
            // save branch writes only values that parse.
            Int32 CheckInterval = Convert.ToInt32((String)reg.GetValue("CheckInterval", "0"));

            if (requestValues != null)
            {
                // All five checkbox flags and SendEmails are cleared first because unchecked boxes
                // are not posted; each name present in the body sets its flag back to true.
                reg.SetValue("CheckEmail", false.ToString().ToLower());
                reg.SetValue("Delete", false.ToString().ToLower());
                reg.SetValue("MarkAsRead", false.ToString().ToLower());
                reg.SetValue("Poopli", false.ToString().ToLower());
                reg.SetValue("useSSL", false.ToString().ToLower());
                WiRNSMain.SendEmails = false;
                foreach (String param in requestValues.Split('&'))
                {
                    String[] parts = param.Split('=');
                    switch (parts[0])
                    {
                        case "CheckEmail":
                            reg.SetValue("CheckEmail", true.ToString().ToLower());
                            break;
                        case "Delete":
                            reg.SetValue("Delete", true.ToString().ToLower());
                            break;
                        case "MarkAsRead":
                            reg.SetValue("MarkAsRead", true.ToString().ToLower());
                            break;
                        case "Method":
                            // Lower-cased so the render branch's comparisons with "pop3" and
                            // "mapi" match.
                            reg.SetValue("Method", parts[1].ToLower());
                            break;
                        case "Account":
                            // Text fields are URL-decoded before they are stored; flag, Method and
                            // interval values are not.
                            reg.SetValue("Account", HttpUtility.UrlDecode(parts[1]));
                            break;
                        case "Password":
                            // Encoded twice with EncodeHex, matching the double DecodeHex on load.
                            reg.SetValue("EPassword", WiRNSMain.EncodeHex(WiRNSMain.EncodeHex(HttpUtility.UrlDecode(parts[1]))));
                            break;
                        case "Server":
                            reg.SetValue("Server", HttpUtility.UrlDecode(parts[1]));
                            break;
                        // A value that does not parse as Int32 leaves the stored interval
                        // unchanged, but the e-mail timer is stopped and started either way.
                        case "CheckInterval":
                            Int32 newInterval;
                            if (Int32.TryParse(parts[1], out newInterval))
                                reg.SetValue("CheckInterval", Convert.ToString(newInterval));
                            Email.StopEmailTimer();
                            Email.StartEmailTimer();
                            // Pairs later in the body are written through this newly opened handle
                            // on the same key, and this is the handle closed after the loop.
                            reg = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\email", true);
                            break;
                        case "Poopli":
                            reg.SetValue("Poopli", true.ToString().ToLower());
                            break;
                        case "useSSL":
                            reg.SetValue("useSSL", true.ToString().ToLower());
                            break;
                        // Sets only the in-memory flag; it reaches the registry after the loop.
                        case "SendEmail":
                            WiRNSMain.SendEmails = true;
                            break;
                        case "SMTPServer":
                            reg.SetValue("SMTPServer", HttpUtility.UrlDecode(parts[1]));
                            break;
                        case "SMTPAccount":
                            reg.SetValue("SMTPAccount", HttpUtility.UrlDecode(parts[1]));
                            break;
                        case "SMTPPassword":
                            reg.SetValue("SMTPPassword", WiRNSMain.EncodeHex(WiRNSMain.EncodeHex(HttpUtility.UrlDecode(parts[1]))));
                            break;
                        case "SMTPFrom":
                            reg.SetValue("SMTPFrom", HttpUtility.UrlDecode(parts[1]));
                            break;
                        case "SMTPTo":
                            reg.SetValue("SMTPTo", HttpUtility.UrlDecode(parts[1]));
                            break;
                    }
                }
                // Written once after all pairs, so the stored SendEmail equals the flag just
                // computed.
                reg.SetValue("SendEmail", WiRNSMain.SendEmails.ToString().ToLower());
                reg.Close();

                // Confirmation page that refreshes to the e-mail form after two seconds.
                return "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureEmail\"></DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">e-mail Configuration updated.</FONT></HTML>";
            }

            else
            {
                // Tooltip icon template; each use replaces REPLACE_ME with that field's help text.
                String helpIcon = "<IMG BORDER=\"0\" SRC=\"/img/guideimage/?color=help&type=questionmark\" TITLE=\"REPLACE_ME\">";

                String ret = "<title>WiRNS - Edit e-mail Configuration</title></DIV>";

                ret += "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
                
                ret += "<FORM ACTION=\"/manage/ConfigureEmail\" METHOD=\"POST\"><TABLE BORDER=1 CELLPADDING=3 CELLSPACING=3>";

                ret += "<TR ALIGN=\"CENTER\" STYLE=\"FONT-WEIGHT:BOLD\"><TD COLSPAN=\"4\">Receiving Email</TD></TR>";

                String helpTxt = "Check mail server for Poopli show requests.";
                String checkedCheckEmail = "";
	            if(CheckEmail)
		            checkedCheckEmail = " CHECKED ";

		        ret += "<TR><TD>" + helpIcon.Replace("REPLACE_ME", helpTxt) + "Check e-mail for Show Requests:</TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"CheckEmail\"" + checkedCheckEmail + " VALUE=\"TRUE\"></TD><TD>&nbsp;</TD><TD>&nbsp;</TD></TR>";

                String checkedPOP3 = "";
                // The stored Method picks which radio button starts checked; a value other than
                // pop3 or mapi leaves both unchecked.
                if(Method == "pop3")
    	            checkedPOP3 = " CHECKED ";

                ret += "<TR><TD>e-mail Source:</TD><TD><INPUT TYPE=RADIO NAME=\"Method\" VALUE=\"pop3\""+checkedPOP3+">POP3  ";
                
                String checkedSSL = "";
                if(useSSL)
                    checkedSSL = " CHECKED ";
                ret += "<INPUT TYPE=\"CHECKBOX\" NAME=\"useSSL\"" + checkedSSL + " VALUE=\"TRUE\"> SSL, ";
                
                String checkedMAPI = "";
                if(Method == "mapi")
    	            checkedMAPI = " CHECKED ";
                ret += "<INPUT TYPE=RADIO NAME=\"Method\" VALUE=\"mapi\"" + checkedMAPI + ">MAPI</TD>";

                helpTxt = "Your ISP's mail server. mail.server.com:port - port optional";
                ret += "<TD>" + helpIcon.Replace("REPLACE_ME", helpTxt) + "POP3 Mail Server</TD><TD><INPUT TYPE=\"TEXT\" NAME=\"Server\"  STYLE=\"width: 200px; \"VALUE=\"" + HttpUtility.HtmlAttributeEncode(Server) + "\"></TD></TR>";
                
                helpTxt = "May not be required for MAPI.";
                ret += "<TR><TD>" + helpIcon.Replace("REPLACE_ME", helpTxt) + "e-mail Account</TD><TD><INPUT TYPE=\"TEXT\" NAME=\"Account\" VALUE=\"" + HttpUtility.HtmlAttributeEncode(Account) + "\"></TD>";

                // The password box is pre-filled with the decoded stored password,
                // attribute-encoded.
                ret += "<TD>" + helpIcon.Replace("REPLACE_ME", helpTxt) + "Password</TD><TD><INPUT TYPE=\"PASSWORD\" NAME=\"Password\" VALUE=\"" + HttpUtility.HtmlAttributeEncode(Password) + "\"></TD></TR>";

                String checkedMarkAsRead = "";
                String checkedDelete = "";
	            if(MarkAsRead)
		            checkedMarkAsRead = " CHECKED ";
	            if(Delete)
		            checkedDelete = " CHECKED ";

		        ret += "<TR><TD>Mark show request e-mails as Read:<br>(MAPI Only)</TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"MarkAsRead\"" + checkedMarkAsRead + " VALUE=\"TRUE\"></TD>";
                ret += "<TD>Delete show request e-mails:</TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"Delete\"" + checkedDelete + " VALUE=\"TRUE\"></TD></TR>";

                helpTxt = "Check for show requests every n minutes.";
                // Shows the integer read at load; a posted value that failed to parse was never
                // stored, so it cannot appear here.
                ret += "<TR><TD>" + helpIcon.Replace("REPLACE_ME", helpTxt) + "e-mail Check Interval (Minutes):<br>(0 = No Automatic Check)</TD><TD><INPUT TYPE=\"TEXT\" NAME=\"CheckInterval\"  STYLE=\"width: 50px; \"VALUE=\"" + CheckInterval + "\"></TD>";

                String checkedPoopli = "";
	            if(Poopli)
		            checkedPoopli = " CHECKED ";

                helpTxt = "After sending a show, open the Poopli web page.";
		        ret += "<TD>" + helpIcon.Replace("REPLACE_ME", helpTxt) + "Open the Request Server's<br>status page on send:</TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"Poopli\"" + checkedPoopli + " \"VALUE=\"TRUE\"></TD></TR>";

                ret += "<TR ALIGN=\"CENTER\" STYLE=\"FONT-WEIGHT:BOLD\"><TD COLSPAN=\"4\">Sending Email</TD></TR>";

                String checkedSendEmail = "";
                // Reads the in-memory flag rather than the registry value.
                if (WiRNSMain.SendEmails)
                    checkedSendEmail = " CHECKED ";

                ret += "<TR><TD>Enable e-mail Sends:</TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"SendEmail\"" + checkedSendEmail + " VALUE=\"TRUE\"></TD>";

                helpTxt = "Your ISP's SMTP mail server.";
                ret += "<TD>" + helpIcon.Replace("REPLACE_ME", helpTxt) + "SMTP Mail Server:</TD><TD><INPUT TYPE=\"TEXT\" NAME=\"SMTPServer\"  STYLE=\"width: 200px; \" VALUE=\"" + HttpUtility.HtmlAttributeEncode(SMTPServer) + "\"></TD></TR>";
                
                helpTxt = "Not required if your ISP allows unauthenticated sends.";
                ret += "<TR><TD>" + helpIcon.Replace("REPLACE_ME", helpTxt) + "SMTP Account:</TD><TD><INPUT TYPE=\"TEXT\" NAME=\"SMTPAccount\" STYLE=\"width: 200px; \" VALUE=\"" + HttpUtility.HtmlAttributeEncode(SMTPAccount) + "\"></TD>";

                ret += "<TD>" + helpIcon.Replace("REPLACE_ME", helpTxt) + "Password:</TD><TD><INPUT TYPE=\"PASSWORD\" NAME=\"SMTPPassword\" VALUE=\"" + HttpUtility.HtmlAttributeEncode(SMTPPassword) + "\"></TD></TR>";

                helpTxt = "Sender email address, must be in proper email address format.";
                ret += "<TR><TD>" + helpIcon.Replace("REPLACE_ME", helpTxt) + "From:</TD><TD><INPUT TYPE=\"TEXT\" NAME=\"SMTPFrom\" STYLE=\"width: 200px; \" VALUE=\"" + HttpUtility.HtmlAttributeEncode(SMTPFrom) + "\"></TD>";

                helpTxt = "Address to which the emails will be sent.  Must be in proper email address format.";
                ret += "<TD>" + helpIcon.Replace("REPLACE_ME", helpTxt) + "To:</TD><TD><INPUT TYPE=\"TEXT\" NAME=\"SMTPTo\" STYLE=\"width: 200px; \" VALUE=\"" + HttpUtility.HtmlAttributeEncode(SMTPTo) + "\"></TD></TR>";

                ret += "\n<TR><TD COLSPAN=\"4\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM>";

                // The key is also closed in this branch before the markup is returned.
                reg.Close();

                return ret;
            }
        }
    }
}
