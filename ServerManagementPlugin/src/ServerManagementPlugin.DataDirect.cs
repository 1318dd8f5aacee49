/*
 * Serves and applies the guide-data settings page of the management web interface through one
 * method with two modes. With a null request body it reads current values from the registry key
 * Software\WiRNS\configuration and from WiRNSMain.config, and returns an HTML form whose field
 * names match the case labels of the update branch. With a posted body it first clears every
 * checkbox-backed flag and then walks the name=value pairs. Some settings go straight to the
 * registry and others into WiRNSMain.config, and the NetConnect and guide timers are restarted
 * when their times arrive. The configuration is then saved and replaced. Several settings span two
 * or three fields whose pairs must arrive in form order.
 */
using System;
using System.Data;
using System.Web;
using Microsoft.Win32;
using Finisar.SQLite;

namespace WiRNS {
    public partial class ServerManagementPlugin {

	// *** DataDirect Configuration code ***
	private string UpdateDataDirectConfiguration(string requestValues, bool configServer)
	{
	    String getNextCall;
	  	    
	    // Opened writable because the update branch writes back through this handle. Every setting
	    // below is read with a default so the form still renders when a value was never stored.
	    RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
	    // Stored as "HH:mm". The form later cuts it with Substring(0,2) and Substring(3,2) to
	    // preselect the hour and minute lists.
	    getNextCall = (string) myKey.GetValue("GetNextCall", "02:00");
	    // Stored as "day|HH:mm", so element 0 is the day code and element 1 the time. For example,
	    // the default "1|11:11" gives "1" and "11:11".
	    string[] NetTime = ((string) myKey.GetValue("NetConnectTime", "1|11:11")).Split('|');
            // Holds the GetNextCallHour value until GetNextCallMin arrives and completes it.
            string gNCHour = null;

	    string timer = (string) myKey.GetValue("GuideTimer");
	    string tmpTimer = null;
	    // The stored GuideTimer is parsed as a date-time and reduced to two-digit hour and minute
	    // strings, e.g. a time of 03:15 gives "03" and "15". These seed the form's drop-downs, and
	    // in the update branch a post that sends only the minute falls back to this stored hour.
	    string gTUHour = String.Format("{0:HH}",Convert.ToDateTime(timer));
	    string gTUMin = String.Format("{0:mm}",Convert.ToDateTime(timer));
	
	    // Registry flags are stored as the strings "true" or "false" and parsed with
	    // Convert.ToBoolean; numeric settings are stored as decimal strings.
	    bool serialcontrol = Convert.ToBoolean( (string) myKey.GetValue("SerialControl", "false"));
	    bool HDTVcontrol = Convert.ToBoolean( (string) myKey.GetValue("HDTV", "false"));
	    bool netCon = Convert.ToBoolean( (string) myKey.GetValue("NetConnect","false"));
            bool netPowerDown = Convert.ToBoolean( (string) myKey.GetValue("netPowerDown","true"));
            int repeatDays = Convert.ToInt32((string) myKey.GetValue("RepeatDays","0"));
            bool repeatHasEpTitle = Convert.ToBoolean((string) myKey.GetValue("RepeatHasEpTitle", "false"));
            bool flagLocal = Convert.ToBoolean((string) myKey.GetValue("FlagLocalBroadcast", "false"));
	    // When no FlagAntenna value is stored, the FlagLocalBroadcast flag picks the default:
	    // "antenna" if it is true, otherwise "satellite".
	    string flagAntenna = (string) myKey.GetValue("FlagAntenna", flagLocal?"antenna":"satellite");
            bool onlyWiRNSForDVA = Convert.ToBoolean((string) myKey.GetValue("OnlyWiRNSforDVA","false"));
	    int Offset1 = Convert.ToInt32((string) myKey.GetValue("Offset1","0"));
	    int Offset2 = Convert.ToInt32((string) myKey.GetValue("Offset2","1000"));
	    int Offset3 = Convert.ToInt32((string) myKey.GetValue("Offset3","2000"));
	    
	    // The default of 45 is the same value the update branch substitutes when a zero is posted.
	    int NextCallStartTime = Convert.ToInt32((string) myKey.GetValue("NextCallStartTime","45"));

	    bool proxyZap2itChannels = Convert.ToBoolean( (string) myKey.GetValue("ProxyZap2itChannels","false"));

	    // Filled in turn by the NetConnDay, NetConnHour and NetConnMin cases; the last of these
	    // writes all three together.
	    string NextCallDays = "";
	    string NextCallHour = "";
	    string NextCallMin = "";
	    // Captured before any update, so the xmltvpath case can tell whether an XMLTV command was
	    // configured before this post cleared it.
	    string XMLTVPath=  (string) myKey.GetValue("xmlTVpath","");
            string XMLTVArgs = (string)myKey.GetValue("xmlTVArguments", "");
 	    // REPLACE_ME is swapped for each field's help text, which becomes the hover tooltip of the
 	    // question-mark image.
 	    string helpImage = "<IMG BORDER=\"0\" SRC=\"/img/guideimage/?color=help&type=questionmark\" TITLE=\"REPLACE_ME\">";
			
	    // In configServer mode the help icons are dropped, so every helpImage.Replace below yields
	    // an empty string.
	    if (configServer) {
		helpImage = "";
	    }
	    // Padding e.g. "3:05" to "03:05" lets the form's fixed Substring(0,2) and Substring(3,2)
	    // cuts land on the hour and the minute.
	    if (NetTime[1].Length == 4) {
		// Bad Config Entry. NetConnect hour lacks a leading zero
		NetTime[1] = "0" + NetTime[1];
	    }

	    // A non-null body means the form was posted; the else branch renders the form instead.
	    if (requestValues != null) {
		// Default of getXML from WiRNSMain is true now. Clear out Config duplication
		WiRNSMain.getXML = false;

		// Browsers send a checkbox pair only when the box is ticked. So each checkbox-backed
		// setting is reset to false here and in WiRNSMain.config below, and set back to true only
		// by its own case in the loop. Without the reset, unticking a box would never take effect.
		myKey.SetValue("SerialControl", "false".ToLower());	// Disable Serial
		myKey.SetValue("HDTV", "false".ToLower());	// Disable HDTV Flagging
		myKey.SetValue("NetConnect", "false".ToLower());	// Disable NetConnect
                myKey.SetValue("netPowerDown", "false".ToLower());	// Disable NetPowerDown
		myKey.SetValue("ProxyZap2itChannels", "false".ToLower());  // Disable Proxy
                myKey.SetValue("RepeatHasEpTitle", "false".ToLower());   // Disable Require EpTitle
                myKey.SetValue("OnlyWiRNSforDVA", "false".ToLower());

                // These config flags live in memory until WiRNSMain.config.Save() at the end of
                // the update.
                WiRNSMain.config.DDaddZIP = false;    // Turn off ZIP Addition
                WiRNSMain.config.awayMode = false;	// Turn off away mode incase we have RS232 Server
                WiRNSMain.config.backupDB = false;
		WiRNSMain.config.forceGNC = false;
		WiRNSMain.config.DoServeGuideData = false;
                WiRNSMain.config.ServeMaxDescription = false;
                WiRNSMain.config.ServeMaxAvailDescription = false;

		// Both timers are stopped before parsing. They are only recreated by the
		// GuideUpdateTimeMin and NetConnMin cases, so a post without those fields leaves them
		// stopped. The NetConnect timer is null-checked because it may never have been created.
		if (WiRNSMain.myGuideTimer.GTUThread.IsAlive) {
		    WiRNSMain.myGuideTimer.Stop();
		}
		if (WiRNSMain.myNetConnectTimer != null && WiRNSMain.myNetConnectTimer.NCThread.IsAlive) {
		    WiRNSMain.myNetConnectTimer.Stop();		    
		}

		// Writing to the Registry
		string[] tokens = requestValues.Split('&');
		// Each pair is split on '=', so pairs[0] is the field name and pairs[1] its still
		// URL-encoded value. Text fields are decoded with HttpUtility.UrlDecode, while the time
		// drop-downs carry only digits and are used as received.
		foreach(string pair in tokens) {
		    string[] pairs = pair.Split('=');

		    // Names are matched case-sensitively, and a name found in neither this switch nor the
		    // one after it is ignored.
		    switch(pairs[0]) {
		    case "datadirectlogin0":
			// The three login and password slots are indexed 0 to 2 to match the form's Login 1 to
			// 3 rows.
			WiRNSMain.config.datadirectlogin[0] = HttpUtility.UrlDecode(pairs[1]);
			break;
		    case "datadirectpassword0":
			WiRNSMain.config.datadirectpassword[0] = HttpUtility.UrlDecode(pairs[1]);
			break;
		    case "datadirectlogin1":
			WiRNSMain.config.datadirectlogin[1] = HttpUtility.UrlDecode(pairs[1]);
			break;
		    case "datadirectpassword1":
			WiRNSMain.config.datadirectpassword[1] = HttpUtility.UrlDecode(pairs[1]);
			break;
		    case "datadirectlogin2":
			WiRNSMain.config.datadirectlogin[2] = HttpUtility.UrlDecode(pairs[1]);
			break;
		    case "datadirectpassword2":
			WiRNSMain.config.datadirectpassword[2] = HttpUtility.UrlDecode(pairs[1]);
			break;
		    case "datadirectdays":
			// Int32.Parse throws on a non-numeric value; the form's drop-down only offers 1 to 14.
			WiRNSMain.config.datadirectdays = Int32.Parse(HttpUtility.UrlDecode(pairs[1]));
			break;

                    case "DDaddZIP":
                        WiRNSMain.config.DDaddZIP = true;
                        break;

		    // The form emits GetNextCallHour before GetNextCallMin, and browsers submit fields in
		    // document order, so the hour is held here and completed by the next pair.
		    case "GetNextCallHour":
			gNCHour = pairs[1];
			break;
		    case "GetNextCallMin":
			//Adjusting times to be correct.
			gNCHour = gNCHour + ":" + pairs[1];
			// Example: hour "07" and minute "30" store GetNextCall as "07:30", the shape the form
			// reads back with Substring.
			myKey.SetValue("GetNextCall", gNCHour);
			break;
		    case "forceGNC":
			WiRNSMain.config.forceGNC = true;	
			break;
		    case "NextCallStartTime":
			NextCallStartTime = Int32.Parse(HttpUtility.UrlDecode(pairs[1]));
			// A posted 0 is replaced by 45 before it is stored.
			if (NextCallStartTime == 0) {
			    NextCallStartTime = 45;
			}
			myKey.SetValue("NextCallStartTime", NextCallStartTime.ToString());
			break;

		    case "Serial":	// Check Serial Checkbox
			myKey.SetValue("SerialControl", "true".ToLower());
			break;
		    case "HDTV":   // Check HDTV Checkbox
			myKey.SetValue("HDTV", "true".ToLower());
			break;
		    case "BackupDB":
			WiRNSMain.config.backupDB = true;
			break;
		    case "NetConnect":     // Netconnect checkbox
			myKey.SetValue("NetConnect", "true".ToLower());
			break;
                    case "powerDownNetConnect":
                        myKey.SetValue("netPowerDown", "true".ToLower());
                        break;
		    // Day codes come from the NetConnDay list: one power of two per weekday, from 1 for
		    // Sunday to 64 for Saturday, and 127 for Daily, the sum of all seven.
		    case "NetConnDay":	// Netconnect
			NextCallDays = pairs[1];
			break;
		    case "NetConnHour":
			NextCallHour = pairs[1];
			break;
		    case "NetConnMin":
			NextCallMin = pairs[1];
			// Written only when the minute arrives, after the day and hour were held by the two
			// earlier cases. For example, day "2", hour "06" and minute "30" give "2|06:30".
			myKey.SetValue("NetConnectTime", NextCallDays + "|" + NextCallHour + ":" + NextCallMin);
			if (WiRNSMain.myNetConnectTimer != null && WiRNSMain.myNetConnectTimer.NCThread.IsAlive) {
			    WiRNSMain.myNetConnectTimer.Stop();		    
			}

			// A fresh NetConnectTimer is started whenever the time fields are posted, whether or
			// not the NetConnect box was ticked.
			WiRNSMain.myNetConnectTimer = new NetConnectTimer();
			WiRNSMain.myNetConnectTimer.Start();
			// myKey is reopened after the timer starts, and the remaining cases of this loop write
			// through the new handle.
			myKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
			break;

		    case "DoServeGuide":    // Server Guide checkbox
			WiRNSMain.config.DoServeGuideData = true;
			break;
                    case "proxyZap2itChannels":
                        // Proxy Z2I channels from SD
                        myKey.SetValue("ProxyZap2itChannels", "true".ToLower());
			WiRNSMain.WiRNSLogger.Log("WARNING: Proxying SchedulesDirect channels to DNNA may not return all guide info.  This is not supported!");
			break;
                    case "ServeMaxDescription":
                        WiRNSMain.config.ServeMaxDescription = true;    // No truncation when serving descriptions!
                        break;
                    case "ServeMaxAvailDescription":
                        WiRNSMain.config.ServeMaxAvailDescription = true;    // No truncation when serving descriptions!
                        break;
                    case "xmltvpath":
		    
			// The decoded path is stored even when empty, because clearing this field is how XMLTV
			// is turned off.
			myKey.SetValue("xmlTVpath", HttpUtility.UrlDecode(pairs[1]));
			if (pairs[1] == null || pairs[1] == "") {
			    // Disabling xmlTV so wipe out any XMLTV from system
			    if (XMLTVPath != null && XMLTVPath.Length > 0) {
				SQLiteConnection myConn = WiRNSMain.OpenDatabase();
				SQLiteCommand myCommand = myConn.CreateCommand();
				
				// Rows are deleted in dependency order. Stations and lineupmaps are chosen by
				// subqueries on lineups, so lineups must go after them. XMLTV programs are
				// recognised by an id starting with XM, and their schedules by the same prefix in
				// the program column.
				try {
					       
				    // DELETE our lineups from DNNA! (XMLTV)
				    myCommand.CommandText = "DELETE FROM stations WHERE id in (SELECT station from lineupmaps as a, lineups as b WHERE b.postalCode = 'XMLTV' AND a.name = b.name)";
				    myCommand.ExecuteNonQuery();
				    myCommand.CommandText = "DELETE FROM lineupmaps WHERE name in (SELECT name from lineups WHERE postalCode = 'XMLTV')";
				    myCommand.ExecuteNonQuery();
				    myCommand.CommandText = "DELETE FROM lineups WHERE postalCode = 'XMLTV'";
				    myCommand.ExecuteNonQuery();
				    myCommand.CommandText = "DELETE FROM programs WHERE id like 'XM%'";
				    myCommand.ExecuteNonQuery();
				    myCommand.CommandText = "DELETE FROM schedules WHERE program like 'XM%'";
				    myCommand.ExecuteNonQuery();
				} catch(Exception e) {
				    // A failing statement skips the remaining deletes and is only logged; the
				    // connection is still closed below.
				    WiRNSMain.DebugLogger.Log("Update DDC SQL Error: " + e);
				}
				
				myConn.Close();

			    }
			} else if (pairs[1] != null && pairs[1] != "") {
			    // A non-empty command re-enables XML fetching, overriding the reset to false at
			    // the start of the update.
			    WiRNSMain.getXML = true;
			}
			

			break;
		    }

                    // No name appears in both switches, so each pair is acted on at most once.
                    switch(pairs[0]) { 

		    case "repeatDays":
			
			// Parsed before it is stored, so a non-numeric value throws before the registry
			// changes. A value above zero is announced in the log.
			int repeatDaysValue = Int32.Parse(HttpUtility.UrlDecode(pairs[1]));
			myKey.SetValue("RepeatDays", HttpUtility.UrlDecode(pairs[1]));
			if (repeatDaysValue > 0) {
			    WiRNSMain.WiRNSLogger.Log("WiRNS will flag all shows as Repeat if Original Air Date is more than " + HttpUtility.UrlDecode(pairs[1]) + " days older than showtime.");
			}
		
			break;

		    case "xmlTVArguments":
			// An empty argument field clears the stored arguments rather than keeping the previous
			// ones.
			if (pairs[1] != null && pairs[1].Length > 0) {
			    myKey.SetValue("xmlTVArguments", HttpUtility.UrlDecode(pairs[1]));
			} else {
			    myKey.SetValue("xmlTVArguments", "");
			}
			break;

		    case "repeatHasEpTitle":
			myKey.SetValue("RepeatHasEpTitle", "true".ToLower());
			// Reads RepeatDays back from the registry, so it sees a value posted earlier in this
			// loop; the form places repeatDays before repeatHasEpTitle.
			if (Convert.ToInt32((string)myKey.GetValue("RepeatDays", "0")) > 0) {
			    WiRNSMain.WiRNSLogger.Log("WiRNS will require an Episode Title to Flag Old Shows as a Repeat.");
			}

			break;

		    case "FlagAntenna":
			myKey.SetValue("FlagAntenna", HttpUtility.UrlDecode(pairs[1]));
			break;

		    case "OnlyWiRNSforDVA":
			myKey.SetValue("OnlyWiRNSforDVA", "true".ToLower());
			break;

		    case "offset1":
			// Offsets go only to WiRNSMain.config and are persisted by Save() after the loop, not
			// written to the registry here.
			WiRNSMain.config.Offset1 = Int32.Parse(HttpUtility.UrlDecode(pairs[1]));
			break;
		    case "offset2":
			WiRNSMain.config.Offset2 = Int32.Parse(HttpUtility.UrlDecode(pairs[1]));
			break;
		    case "offset3":
			WiRNSMain.config.Offset3 = Int32.Parse(HttpUtility.UrlDecode(pairs[1]));
			break;

		    case "GuideUpdateTimeHour":
			gTUHour = pairs[1];
			break;
		    case "GuideUpdateTimeMin":
			gTUMin = pairs[1];
			// Only the HH of today plus gTUHour hours and the mm of today plus gTUMin minutes are
			// kept, then combined with today's date and seconds "00". For example, "03" and "15"
			// give today at 03:15:00, and hour "00", listed as 24, gives midnight.
			tmpTimer = String.Format("{0:yyyy-MM-dd} {1:HH}:{2:mm}:{3}",DateTime.Today,DateTime.Today.AddHours(Convert.ToInt32(gTUHour)),DateTime.Today.AddMinutes(Convert.ToInt32(gTUMin)),"00");
			myKey.SetValue("GuideTimer",tmpTimer);
			WiRNSMain.AdjustGuideTime();
			// Save and reload new scheduled guide update hour and minutes.
			if (WiRNSMain.myGuideTimer.GTUThread.IsAlive) {
			    WiRNSMain.myGuideTimer.Stop();
			}
			// The replacement timer is created and started only after the new GuideTimer value has
			// been written above.
			WiRNSMain.myGuideTimer = new GuideTimer();
			WiRNSMain.myGuideTimer.Start();
			myKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
			break;
 
		    }
		}

		// Save persists the in-memory settings collected above, and a fresh Configuration instance
		// then replaces the one just saved.
		WiRNSMain.config.Save();
		WiRNSMain.config = new Configuration();

		// The returned fragment makes the browser load the form again after two seconds, so the
		// user sees the stored values.
		return "<META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureDataDirect\"></DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Configuration updated/reloaded.</FONT><BR>";

	    } else {
	    // Big Long string construction to pull data from registry and
	    // draw a nice table for configuring Zap2It settings.

		String configPage = "<title>WiRNS - Edit Guide Data Configuration</title></DIV>";
		configPage += "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
		
		// Posts back to /manage/ConfigureDataDirect, the same address the refresh after an update
		// points to.
		configPage += "<FORM ACTION=\"/manage/ConfigureDataDirect\" METHOD=\"POST\"><TABLE BORDER=1>";

		string helpvar = "The time each day to fetch guide data.";
		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + helpImage.Replace("REPLACE_ME", helpvar) + "Guide Update Time:</FONT></TD>";

		string dropTemp = "<TD><SELECT NAME=\"GuideUpdateTimeHour\"><OPTION VALUE=\"01\">1<OPTION VALUE=\"02\">2<OPTION VALUE=\"03\">3<OPTION VALUE=\"04\">4<OPTION VALUE=\"05\">5<OPTION VALUE=\"06\">6<OPTION VALUE=\"07\">7<OPTION VALUE=\"08\">8<OPTION VALUE=\"09\">9<OPTION VALUE=\"10\">10<OPTION VALUE=\"11\">11<OPTION VALUE=\"12\">12<OPTION VALUE=\"13\">13<OPTION VALUE=\"14\">14<OPTION VALUE=\"15\">15<OPTION VALUE=\"16\">16<OPTION VALUE=\"17\">17<OPTION VALUE=\"18\">18<OPTION VALUE=\"19\">19<OPTION VALUE=\"20\">20<OPTION VALUE=\"21\">21<OPTION VALUE=\"22\">22<OPTION VALUE=\"23\">23<OPTION VALUE=\"00\">24</SELECT>";
		// Drop-downs are preselected by string replacement. The search text includes the closing
		// quote, so gTUHour "03" marks only OPTION VALUE="03". A value with no matching option
		// leaves none marked.
		configPage += dropTemp.Replace("OPTION VALUE=\"" + gTUHour + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + gTUHour + "\"");

		dropTemp = " : <SELECT NAME=\"GuideUpdateTimeMin\"><OPTION VALUE=\"00\">00<OPTION VALUE=\"05\">05<OPTION VALUE=\"10\">10<OPTION VALUE=\"15\">15<OPTION VALUE=\"20\">20<OPTION VALUE=\"25\">25<OPTION VALUE=\"30\">30<OPTION VALUE=\"35\">35<OPTION VALUE=\"40\">40<OPTION VALUE=\"45\">45<OPTION VALUE=\"50\">50<OPTION VALUE=\"55\">55</TD>";
		configPage += dropTemp.Replace("OPTION VALUE=\"" + gTUMin + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + gTUMin + "\"");

		helpvar = "Add the SchedulesDirect configured Zip Code to each lineup name.";
		string addZipCode = "";
		if (WiRNSMain.config.DDaddZIP) {
		    addZipCode = " CHECKED";
		}
		configPage += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + helpImage.Replace("REPLACE_ME", helpvar) + "Add ZIP to SchedulesDirect lineup: </FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"DDaddZIP\"" + addZipCode + " VALUE=\"TRUE\"></TD></TR>";

		helpvar = "This is your login for your SchedulesDirect account.";
		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + helpImage.Replace("REPLACE_ME", helpvar) + "<A HREF=\"http://www.schedulesdirect.org\" target=\"_blank\">SchedulesDirect</A> Login 1:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"datadirectlogin0\" VALUE=\""+
		    HttpUtility.HtmlEncode(WiRNSMain.config.datadirectlogin[0])+ "\"></TD>";
		helpvar = "This is your password for your SchedulesDirect account.";
		configPage += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + helpImage.Replace("REPLACE_ME", helpvar) + "SchedulesDirect Password 1:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"datadirectpassword0\" VALUE=\""+
		    HttpUtility.HtmlEncode(WiRNSMain.config.datadirectpassword[0]) + "\"></TD></TR>";

		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\"><A HREF=\"http://www.schedulesdirect.org\" target=\"_blank\">SchedulesDirect</A> Login 2:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"datadirectlogin1\" VALUE=\""+
		    HttpUtility.HtmlEncode(WiRNSMain.config.datadirectlogin[1])+ "\"></TD><TD><FONT FACE=\"Verdana\" SIZE=\"2\">SchedulesDirect Password 2:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"datadirectpassword1\" VALUE=\""+
		    HttpUtility.HtmlEncode(WiRNSMain.config.datadirectpassword[1]) + "\"></TD></TR>";

		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\"><A HREF=\"http://www.schedulesdirect.org\" target=\"_blank\">SchedulesDirect</A> Login 3:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"datadirectlogin2\" VALUE=\""+
		    HttpUtility.HtmlEncode(WiRNSMain.config.datadirectlogin[2])+ "\"></TD><TD><FONT FACE=\"Verdana\" SIZE=\"2\">SchedulesDirect Password 3:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"datadirectpassword2\" VALUE=\""+
		    HttpUtility.HtmlEncode(WiRNSMain.config.datadirectpassword[2]) + "\"></TD></TR>";

		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Lineup 1 Offset:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"offset1\" VALUE=\""+WiRNSMain.config.Offset1+"\"></TD>";
		configPage += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">Lineup 2 Offset:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"offset2\" VALUE=\""+WiRNSMain.config.Offset2+"\"></TD>";
		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Lineup 3 Offset:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"offset3\" VALUE=\""+WiRNSMain.config.Offset3+"\"></TD>";

		helpvar = "How many days of guide data to download.";
		dropTemp = "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + helpImage.Replace("REPLACE_ME", helpvar) + "Days (current = " + WiRNSMain.config.datadirectdays + "):</FONT></TD><TD><SELECT NAME=\"datadirectdays\"><OPTION VALUE=\"14\">14<OPTION VALUE=\"13\">13<OPTION VALUE=\"12\">12<OPTION VALUE=\"11\">11<OPTION VALUE=\"10\">10<OPTION VALUE=\"9\">9<OPTION VALUE=\"8\">8<OPTION VALUE=\"7\">7<OPTION VALUE=\"6\">6<OPTION VALUE=\"5\">5<OPTION VALUE=\"4\">4<OPTION VALUE=\"3\">3<OPTION VALUE=\"2\">2<OPTION VALUE=\"1\">1</SELECT></TD></TR>";
		// The closing quote in the search text keeps a value of 1 from also matching 14, 13, 12,
		// 11 or 10.
		configPage += dropTemp.Replace("OPTION VALUE=\"" + WiRNSMain.config.datadirectdays + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + WiRNSMain.config.datadirectdays + "\"");

		// repeatDays here is the registry value read at the top of the method, not a
		// WiRNSMain.config field.
		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Days for Repeat flag: </FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"repeatDays\" VALUE=\"" + repeatDays + "\"> (0 disables)</TD>";
		string repeatHasEpTitleChecked = "";
		if (repeatHasEpTitle) {
		    repeatHasEpTitleChecked = " CHECKED";
		}
		configPage += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">Repeat has Episode Title: </FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"repeatHasEpTitle\"" +
		    repeatHasEpTitleChecked + " VALUE=\"TRUE\"></TD></TR>";
		
		string serveGuideChk = "";
		string maxDescChk = "";
		string maxAvailDescChk = "";
		string serialChk = "";
		string hdtvChk = "";
		string backupDBChk = "";
		string netconnChk = "";
		string netPowerDownChk = "";
		if (serialcontrol) {
		    serialChk = " CHECKED";
		}
		if (HDTVcontrol) {
		    hdtvChk = " CHECKED";
		}
		if (WiRNSMain.config.backupDB) {
		    backupDBChk = " CHECKED";
		}
		if (netCon) {
		    netconnChk = " CHECKED";
		}
		if (WiRNSMain.config.DoServeGuideData) {
		    serveGuideChk = " CHECKED";
		}
		if (netPowerDown) {
		    netPowerDownChk = " CHECKED";
		}
		configPage += "</TR>";


		// If both description flags are set, the second test wins, so only Serve Max Avail
		// Description shows as checked, as its "(overrides max desc)" label says.
		if (WiRNSMain.config.ServeMaxDescription) {
		    maxDescChk = " CHECKED";
                    maxAvailDescChk = "";
		}
                if (WiRNSMain.config.ServeMaxAvailDescription) {
                    maxDescChk = "";
                    maxAvailDescChk = " CHECKED";
                }
                configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Serve Max Avail Description:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"ServeMaxAvailDescription\"" + maxAvailDescChk + " VALUE=\"TRUE\"> (overrides max desc)</TD>";
                configPage += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">Serve Max Show Description:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"ServeMaxDescription\"" + maxDescChk + " VALUE=\"TRUE\"></TD></TR>";

		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Backup DB During Update:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"BackupDB\"" + backupDBChk + " VALUE=\"TRUE\"></TD>";

		dropTemp = "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">Flag OTA as:</FONT></TD><TD><SELECT NAME=\"FlagAntenna\"><OPTION VALUE=\"antenna\">Antenna<OPTION VALUE=\"cable\">Cable<OPTION VALUE=\"digital\">Digital Cable<OPTION VALUE=\"satellite\">Satellite</SELECT></TD></TR>";
		// flagAntenna is either a stored option value or the FlagLocalBroadcast-derived default
		// from the top of the method.
		configPage += dropTemp.Replace("OPTION VALUE=\"" + flagAntenna + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + flagAntenna + "\"");

		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Serial Control:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"Serial\"" + serialChk + " VALUE=\"TRUE\"></TD>";
		configPage += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">Flag HDTV Broadcasts:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"HDTV\"" + hdtvChk + " VALUE=\"TRUE\"></TD></TR>";

		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Scheduled NetConnect:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"NetConnect\"" + netconnChk + " VALUE=\"TRUE\"></TD>";
		configPage += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">Power Off After NetConnect:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"powerDownNetConnect\"" + netPowerDownChk + " VALUE=\"TRUE\"></TD></TR>";

		dropTemp = "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">NetConnect Day: </FONT></TD><TD><SELECT NAME=\"NetConnDay\"><OPTION VALUE=\"1\">Sunday<OPTION VALUE=\"2\">Monday<OPTION VALUE=\"4\">Tuesday<OPTION VALUE=\"8\">Wednesday<OPTION VALUE=\"16\">Thursday<OPTION VALUE=\"32\">Friday<OPTION VALUE=\"64\">Saturday<OPTION VALUE=\"127\">Daily</SELECT></SELECT></TD>";
		// NetTime[0] is matched against the day codes; for example, "127" selects Daily.
		configPage += dropTemp.Replace("OPTION VALUE=\"" + NetTime[0] + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + NetTime[0] + "\"");

		dropTemp = "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">NetConnect Time: </FONT></TD><TD><SELECT NAME=\"NetConnHour\"><OPTION VALUE=\"01\">1<OPTION VALUE=\"02\">2<OPTION VALUE=\"03\">3<OPTION VALUE=\"04\">4<OPTION VALUE=\"05\">5<OPTION VALUE=\"06\">6<OPTION VALUE=\"07\">7<OPTION VALUE=\"08\">8<OPTION VALUE=\"09\">9<OPTION VALUE=\"10\">10<OPTION VALUE=\"11\">11<OPTION VALUE=\"12\">12<OPTION VALUE=\"13\">13<OPTION VALUE=\"14\">14<OPTION VALUE=\"15\">15<OPTION VALUE=\"16\">16<OPTION VALUE=\"17\">17<OPTION VALUE=\"18\">18<OPTION VALUE=\"19\">19<OPTION VALUE=\"20\">20<OPTION VALUE=\"21\">21<OPTION VALUE=\"22\">22<OPTION VALUE=\"23\">23<OPTION VALUE=\"00\">24</SELECT>";
		// Relies on NetTime[1] having the "HH:mm" shape after the padding above. For example,
		// "06:30" selects hour "06" here and minute "30" below.
		configPage += dropTemp.Replace("OPTION VALUE=\"" + NetTime[1].Substring(0,2) + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + NetTime[1].Substring(0,2) + "\"");
		
		dropTemp = " : <SELECT NAME=\"NetConnMin\"><OPTION VALUE=\"00\">00<OPTION VALUE=\"05\">05<OPTION VALUE=\"10\">10<OPTION VALUE=\"15\">15<OPTION VALUE=\"20\">20<OPTION VALUE=\"25\">25<OPTION VALUE=\"30\">30<OPTION VALUE=\"35\">35<OPTION VALUE=\"40\">40<OPTION VALUE=\"45\">45<OPTION VALUE=\"50\">50<OPTION VALUE=\"55\">55</TD></TR>";
		configPage += dropTemp.Replace("OPTION VALUE=\"" + NetTime[1].Substring(3,2) + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + NetTime[1].Substring(3,2) +"\"");

		helpvar = "Full path to batch file for executing an XMLTV scraper.";
		// xmlTVpath is read again from the registry here, while the arguments field uses the
		// XMLTVArgs value captured at the top.
		String tmpString = configPage + "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + helpImage.Replace("REPLACE_ME", helpvar) + "xmlTV command:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"xmltvpath\" VALUE=\"" + HttpUtility.HtmlEncode((string) myKey.GetValue("xmlTVpath","")) + "\"></TD>";
		configPage = tmpString + "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">xmlTV Arguments:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"xmlTVArguments\" VALUE=\"" + HttpUtility.HtmlEncode(XMLTVArgs) + "\"></TD></TR>";

		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Next Call Start Time:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"NextCallStartTime\" VALUE=\"" + NextCallStartTime + "\"></TD></TR>";
		string forceNextCallTime = "";
		if (WiRNSMain.config.forceGNC) {
		    forceNextCallTime = " CHECKED";
		} else {
		    forceNextCallTime = "";
		}
		helpvar = "Set a fixed time for the Replays to retrieve guide data from WiRNS";
		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + helpImage.Replace("REPLACE_ME", helpvar) + "Force Next Call Time: </FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"forceGNC\"" + forceNextCallTime + " VALUE=\"TRUE\"></TD>";
		// The stored GetNextCall text is shown beside the label, while the two drop-downs below
		// preselect its hour and minute.
		configPage += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">Next Call Time (" + getNextCall + "):</FONT></TD>";


		dropTemp = "<TD><SELECT NAME=\"GetNextCallHour\"><OPTION VALUE=\"01\">1<OPTION VALUE=\"02\">2<OPTION VALUE=\"03\">3<OPTION VALUE=\"04\">4<OPTION VALUE=\"05\">5<OPTION VALUE=\"06\">6<OPTION VALUE=\"07\">7<OPTION VALUE=\"08\">8<OPTION VALUE=\"09\">9<OPTION VALUE=\"10\">10<OPTION VALUE=\"11\">11<OPTION VALUE=\"12\">12<OPTION VALUE=\"13\">13<OPTION VALUE=\"14\">14<OPTION VALUE=\"15\">15<OPTION VALUE=\"16\">16<OPTION VALUE=\"17\">17<OPTION VALUE=\"18\">18<OPTION VALUE=\"19\">19<OPTION VALUE=\"20\">20<OPTION VALUE=\"21\">21<OPTION VALUE=\"22\">22<OPTION VALUE=\"23\">23<OPTION VALUE=\"00\">24</SELECT>";
		// Assumes the "HH:mm" shape written by the GetNextCallMin case; for example, "02:00"
		// selects hour "02" and minute "00".
		configPage += dropTemp.Replace("OPTION VALUE=\"" + getNextCall.Substring(0, 2) + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + getNextCall.Substring(0, 2) + "\"");

		dropTemp = " : <SELECT NAME=\"GetNextCallMin\"><OPTION VALUE=\"00\">00<OPTION VALUE=\"05\">05<OPTION VALUE=\"10\">10<OPTION VALUE=\"15\">15<OPTION VALUE=\"20\">20<OPTION VALUE=\"25\">25<OPTION VALUE=\"30\">30<OPTION VALUE=\"35\">35<OPTION VALUE=\"40\">40<OPTION VALUE=\"45\">45<OPTION VALUE=\"50\">50<OPTION VALUE=\"55\">55</TD></TR>";
		configPage += dropTemp.Replace("OPTION VALUE=\"" + getNextCall.Substring(3, 2) + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + getNextCall.Substring(3, 2) + "\"");

		helpvar = "Serve custom guide data from WiRNS to your ReplayTV(s).";
		configPage += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + helpImage.Replace("REPLACE_ME", helpvar) + "Serve Guide Data to Replays:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"DoServeGuide\"" + serveGuideChk + " VALUE=\"TRUE\"></TD>";

		string onlyDVAChk = "";
		if (onlyWiRNSForDVA) {
		    onlyDVAChk = " CHECKED";
		} else {
		    onlyDVAChk = "";
		}

		configPage += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">Only WiRNS Lineups to DVArchive:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"OnlyWiRNSforDVA\"" + onlyDVAChk + " VALUE=\"TRUE\"></TD></TR>";

		// The submit button sends the form as the &-separated name=value body that the update
		// branch parses.
		return configPage + "<TR><TD COLSPAN=\"4\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM>";
	    }
	}
    }
}
