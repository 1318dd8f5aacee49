using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Xsl;
using System.Web;
using Microsoft.Win32;

namespace WiRNS
{
   public partial class ServerManagementPlugin
   {
      /// <summary>
      /// Takes the raw URL-encoded form body, or null to request the edit form. When configServer
      /// is true, the help icons and their tooltips are left out of the rendered form.
      /// </summary>
      private string UpdateWirnsConfiguration(string requestValues, bool configServer)
      {
         // Opened writable because the POST path writes many values back into this key. Most
         // booleans are stored here as lowercase "true"/"false" strings and parsed with
         // Convert.ToBoolean.
         RegistryKey regkey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration", true);
         // Programs listed under the Windows Run key are started at logon, so a WiRNSMon value
         // here is what the "Load WiRNSMon at Windows startup" checkbox reflects and controls.
         RegistryKey mon = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
         // Expected in "HH:MM" form, for example "01:00". The form code later takes characters 0-1
         // as the hour and 3-4 as the minute to preselect the two drop-downs.
         string showTime = (String)regkey.GetValue("DownloadTimer", "01:00");
         string showTimeOPTIONS = "";
         string hour = "";
         string min = "";
         bool DownloadPowerOff = System.Convert.ToBoolean((String)regkey.GetValue("DownloadPowerOff", "true"));
         bool DownloadAll = System.Convert.ToBoolean((String)regkey.GetValue("DownloadAll", "false"));
         bool doLogin = System.Convert.ToBoolean((String)regkey.GetValue("DoLogin", "false"));
         bool allowRemoteSecurity = System.Convert.ToBoolean((String)regkey.GetValue("allowRemoteSecurity", "false"));
         bool localShowsReadOnly = System.Convert.ToBoolean((String)regkey.GetValue("LocalShowsReadOnly", "false"));
         bool smartDownload = System.Convert.ToBoolean((String)regkey.GetValue("SmartDownload", "true".ToLower()));
         // Starts true and is cleared just below when the Run key has no WiRNSMon entry.
         bool startupMonitor = true;
         bool ispForDVA = System.Convert.ToBoolean((String)regkey.GetValue("ispForDVA", "false".ToLower()));
         String monitorPath = WiRNSMain.aPath + "\\WiRNSMon.exe";
         if (null == mon.GetValue("WiRNSMon"))
            startupMonitor = false;

         RegistryKey splash = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration\\splash", true);
         bool showSplash = System.Convert.ToBoolean(splash.GetValue("ShowSplash", "true"));

         // Stored in bytes per second. The default 921600 equals 900 * 1024, which the slider
         // shows as 900 K.
         long throttlerate = System.Convert.ToInt64((String)regkey.GetValue("ThrottleRate", "921600"));
         // Upper limit, in K, for the throttle slider, and the cutoff above which a posted rate is
         // turned into 0.
         int tHigh = 1228;
         string skipLogon = (String)regkey.GetValue("SkipLogon", "");
         string userid = (String)regkey.GetValue("UserID", "WiRNS");
         string password = (String)regkey.GetValue("Password", "WiRNS");
         string tipText = "";
         // Help icon template. Each row substitutes its own tip text for REPLACE_ME, so the text
         // appears as the image's TITLE tooltip.
         string imgInfo = "<IMG BORDER=\"0\" SRC=\"/img/guideimage/?color=help&type=questionmark\" TITLE=\"REPLACE_ME\">";
         if (configServer)
            imgInfo = "";
         // POST path: the body is a list of name=value pairs joined by '&'.
         if (requestValues != null)
         {
            // The login fields are rendered only when remote security is allowed. Only then are
            // they reset here, so that an unchecked DoLogin box or an emptied bypass list takes
            // effect.
            if (allowRemoteSecurity == true)
            {
               regkey.SetValue("DoLogin", "false".ToLower());
               regkey.SetValue("SkipLogon", "");
            }
            // HTML forms send nothing for unchecked checkboxes. Every checkbox-backed value is
            // therefore set to false first, and only the boxes present in the body switch back to
            // true in the loop below. Without this reset, a box could never be unchecked.
            regkey.SetValue("PutXact", "false".ToLower());
            regkey.SetValue("DownloadPowerOff", "false".ToLower());
            regkey.SetValue("DownloadAll", "false".ToLower());
            regkey.SetValue("LocalShowsReadOnly", "false".ToLower());
            regkey.SetValue("SmartDownload", "false".ToLower());
            regkey.SetValue("upnpServer", "false");
            regkey.SetValue("ispForDVA", "false".ToLower());
            // Clears the startup entry for the same reason: it is recreated only if "LoadMon"
            // appears in the body.
            if (null != mon.GetValue("WiRNSMon"))
               mon.DeleteValue("WiRNSMon");
            splash.SetValue("ShowSplash", "false".ToLower());
            WiRNSMain.config.upnpServer = false;
            // Names are compared as sent, with no decoding. Some values are URL-decoded before use
            // (paths, user ID, password, UUID, serial, host, time zone), while IPs, ports and
            // flags are used raw.
            string[] parms = requestValues.Split('&');
            foreach (string str in parms)
            {
               string[] paramset = str.Split('=');
               // Names with no matching case are ignored. For example, the time zone drop-down
               // posts UserTimeZoneDD, but only the UserTimeZone text field it fills is read.
               switch (paramset[0])
               {
                  case "wirnsip":
                     // An address that fails WiRNSMain.IsValidIP is dropped, and the previous
                     // value stays in config.
                     if (WiRNSMain.IsValidIP(paramset[1]) == true)
                        WiRNSMain.config.wirnsip = paramset[1];
                     break;
                  case "wirnsport":
                     // The port text is kept as entered, while the numeric copy falls back to 0
                     // when it does not parse, for example "8o".
                     WiRNSMain.config.wirnsport = paramset[1];
                     try
                     {
                        WiRNSMain.config.wirnsportnum = System.Convert.ToInt32(paramset[1]);
                     }
                     catch
                     {
                        WiRNSMain.DebugLogger.Log("Invalid server port: " + paramset[1]);
                        WiRNSMain.config.wirnsportnum = 0;
                     }
                     break;
                  case "dnsserver":
                     if (WiRNSMain.IsValidIP(paramset[1]) == true)
                        WiRNSMain.config.dnsserver = paramset[1];
                     break;
                  case "ispport":
                     // Handled like wirnsport. The form labels a 0 here as disabling the secondary
                     // web port.
                     WiRNSMain.config.ispport = paramset[1];
                     try
                     {
                        WiRNSMain.config.ispportnum = System.Convert.ToInt32(paramset[1]);
                     }
                     catch
                     {
                        WiRNSMain.DebugLogger.Log("Invalid Secondary Web Server port: " + paramset[1]);
                        WiRNSMain.config.ispportnum = 0;
                     }
                     break;
                  case "ispForDVA":
                     regkey.SetValue("ispForDVA", paramset[1].ToLower());
                     break;
                  case "showpath":
                     string localshowpath = HttpUtility.UrlDecode(paramset[1]);
                     // Guarantees a trailing backslash, so "C:\Shows" is stored as "C:\Shows\".
                     if (!localshowpath.EndsWith("\\"))
                        localshowpath = localshowpath + "\\";
                     regkey.SetValue("ShowPath", localshowpath);
                     break;
                  case "pooplipath":
                     regkey.SetValue("PoopliPath", HttpUtility.UrlDecode(paramset[1]));
                     break;
                  // The hour is only held here. The registry value is written when DLMin arrives,
                  // so DLHour must precede DLMin in the body, as it does in the rendered form.
                  case "DLHour":
                     hour = paramset[1];
                     break;
                  case "DLMin":
                     min = paramset[1];
                     // Produces the "HH:MM" string read back at the top of this method, for
                     // example "23" and "05" give "23:05".
                     regkey.SetValue("DownloadTimer", hour + ":" + min);
                     break;
                  case "DownloadPowerOff":
                     regkey.SetValue("DownloadPowerOff", paramset[1].ToLower());
                     break;
                  case "DownloadAll":
                     regkey.SetValue("DownloadAll", paramset[1].ToLower());
                     break;
                  case "DoLogin":
                     regkey.SetValue("DoLogin", paramset[1].ToLower());
                     break;
                  case "UserID":
                     regkey.SetValue("UserID", HttpUtility.UrlDecode(paramset[1]));
                     break;
                  case "Password":
                     regkey.SetValue("Password", HttpUtility.UrlDecode(paramset[1]));
                     break;
                  case "upnpEnabled":
                     // Only sent when the UPNP box is checked. Otherwise the false written before
                     // the loop remains. The confirmation page asks for a restart after this
                     // changes.
                     WiRNSMain.config.upnpServer = true;
                     regkey.SetValue("upnpServer", "true");
                     break;
                  case "upnpUUID":
                     regkey.SetValue("uuid", HttpUtility.UrlDecode(paramset[1]));
                     break;
                  case "upnpSerial":
                     WiRNSMain.config.serialNumber = HttpUtility.UrlDecode(paramset[1]);
                     regkey.SetValue("serialNumber", HttpUtility.UrlDecode(paramset[1]));
                     break;
                  case "upnpHost":
                     WiRNSMain.config.upnpHost = HttpUtility.UrlDecode(paramset[1]);
                     regkey.SetValue("upnpHost", HttpUtility.UrlDecode(paramset[1]));
                     break;
                  case "refresh":
                     double newRefresh;
                     // Non-numeric intervals are ignored, so the previous RefreshInterval stays.
                     if (double.TryParse(HttpUtility.UrlDecode(paramset[1]), out newRefresh))
                        regkey.SetValue("RefreshInterval", HttpUtility.UrlDecode(paramset[1]));
                     break;
                  case "localShowsReadOnly":
                     regkey.SetValue("LocalShowsReadOnly", paramset[1].ToLower());
                     break;
                  case "throttleRate":
                     // The slider reports K. Negative values and values above tHigh are forced to
                     // 0, and anything else is scaled to bytes: 900 becomes 921600, 1229 becomes
                     // 0. A rate of 0 stays 0.
                     long rate = System.Convert.ToInt32(paramset[1]);
                     if (rate < 0)
                        rate = 0;
                     if (rate > tHigh)
                        rate = 0;
                     if (rate != 0)
                        rate = rate * 1024;
                     regkey.SetValue("ThrottleRate", rate);
                     break;
                  case "smartDownload":
                     // The checkbox's presence alone enables it. The posted value is not read.
                     regkey.SetValue("SmartDownload", "true".ToLower());
                     break;
                  case "skipLogon":
                     regkey.SetValue("SkipLogon", HttpUtility.UrlDecode(paramset[1]));
                     break;
                  case "ntpip":
                     WiRNSMain.config.ntpip = paramset[1];
                     break;
                  case "UserTimeZone":
                     string newUserTimeZone = HttpUtility.UrlDecode(paramset[1]);
                     // A time zone string that differs from the current one is stored and also
                     // forces doUserTimeZone on, whatever the hidden field says.
                     if (WiRNSMain.config.UserTimeZone != newUserTimeZone)
                     {
                        WiRNSMain.config.UserTimeZone = newUserTimeZone;
                        WiRNSMain.config.doUserTimeZone = true;
                     }
                     break;
                  case "doUserTimeZone":
                     // Applied only while the flag is still false. This way a true set by the
                     // UserTimeZone case earlier in the same body is not overwritten by the hidden
                     // field's value.
                     if (WiRNSMain.config.doUserTimeZone == false)
                     {
                        WiRNSMain.config.doUserTimeZone = System.Convert.ToBoolean(HttpUtility.UrlDecode(paramset[1]).ToLower());
                        regkey.SetValue("doUserTimeZone", WiRNSMain.config.doUserTimeZone);
                     }
                     break;
                  case "LoadMon":
                     // Re-registers the monitor executable from WiRNSMain.aPath under the Run key,
                     // undoing the deletion made before the loop.
                     mon.SetValue("WiRNSMon", monitorPath);
                     startupMonitor = true;
                     break;
                  case "splash":
                     splash.SetValue("ShowSplash", "true");
                     break;
                  case "MaxLogBackups":
                     int newLogLimit;
                     // Unparseable entries leave logLimit and JITFactor unchanged.
                     if (int.TryParse(paramset[1], out newLogLimit))
                        WiRNSMain.config.logLimit = newLogLimit;
                     break;
                  case "jitfactor":
                     int newJITFactor;
                     if (int.TryParse(paramset[1], out newJITFactor))
                        WiRNSMain.config.JITFactor = newJITFactor;
                     break;
               }
            }

            regkey.SetValue("configured", "true");
            // Saves the edited config before replacing it with a new Configuration instance.
            // JITCount is then reset from the new instance's JITFactor.
            WiRNSMain.config.Save();
            WiRNSMain.config = new Configuration();
            WiRNSMain.JITCount = WiRNSMain.config.JITFactor;
            // The timers are restarted after the new configuration is in place, so they run with
            // the updated settings.
            WiRNSMain.StopTodoTimer();
            WiRNSMain.StartTodoTimer();
            // Any exception from stopping the download timer is swallowed, so StartDownloadTimer
            // and the calls after it still run.
            try
            {
               WiRNSMain.downloadTimer.Stop();
            }
            catch (Exception)
            {
            }
            WiRNSMain.StartDownloadTimer();
            WiRNSMain.SetSecurity();
            Update();
            // The META tag sends the browser back to /manage/Index after 2 seconds.
            string guideContent = "<META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/Index\"></DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Configuration updated/reloaded.</FONT><BR>";
            guideContent = guideContent + "<FONT FACE=\"Verdana\" SIZE=\"4\">If you have changed the Secondary Web Port or<BR>enable/disable UPNP, you MUST <A HREF=\"/manage/RestartWirns\">restart</A> WiRNS.</FONT><BR>";
            return guideContent;
         }

         // Reused as the CHECKED/empty attribute for every checkbox on the form, not only UPNP.
         // Each box sets it just before its row is appended.
         string checkBoxUPNP = "";
         string guideContent2 = "<title>WiRNS - Edit WiRNS Configuration</title></DIV>";
         guideContent2 = guideContent2 + "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
         guideContent2 = guideContent2 + "<FORM ACTION=\"/manage/ConfigureWirns\" METHOD=\"POST\"><TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2>";
         tipText = "This is the name that your ReplayTV(s) will see for this WiRNS Server.";
         // Current values are HTML-encoded before going into VALUE attributes, so quotes or angle
         // brackets in stored settings cannot break the markup.
         guideContent2 = guideContent2 + "<TR><TD STYLE=\"width:225px;\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Host Name:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"upnpHost\" VALUE=\"" + HttpUtility.HtmlEncode(WiRNSMain.config.upnpHost) + "\"></TD>";
         guideContent2 = guideContent2 + "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">Serial Number:</FONT></TD><TD><INPUT TYPE=\"TEXT\" STYLE=\"width: 100% \" NAME=\"upnpSerial\" VALUE=\"" + HttpUtility.HtmlEncode(WiRNSMain.config.serialNumber) + "\"></TD></TR>";
         tipText = "Unique PC IP Address assigned to WiRNS.";
         guideContent2 = guideContent2 + "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "WiRNS IP:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"wirnsip\" VALUE=\"" + HttpUtility.HtmlEncode(WiRNSMain.config.wirnsip) + "\"></TD>";
         tipText = "Public DNS Server IP.";
         guideContent2 = guideContent2 + "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "DNS Server IP:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"dnsserver\" VALUE=\"" + HttpUtility.HtmlEncode(WiRNSMain.config.dnsserver) + "\"></TD></TR>";
         tipText = "Must be 80.";
         guideContent2 = guideContent2 + "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Primary Web Port:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"wirnsport\" STYLE=\"width: 55px; \" VALUE=\"" + HttpUtility.HtmlEncode(WiRNSMain.config.wirnsport) + "\">  Default 80</TD>";
         tipText = "If your ISP blocks port 80. Also used for the WiRNS virtual Replay to share local shows.";
         guideContent2 = guideContent2 + "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Secondary Web Port:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"ispport\" STYLE=\"width: 55px; \" VALUE=\"" + HttpUtility.HtmlEncode(WiRNSMain.config.ispport) + "\"> Disabled if 0 (Zero)</TD>";
         if (WiRNSMain.config.upnpServer)
            checkBoxUPNP = "CHECKED";
         tipText = "Required for your ReplayTV(s) to see WiRNS to stream shows.";
         guideContent2 = guideContent2 + "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "UPNP Server:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"upnpEnabled\" " + checkBoxUPNP + " VALUE=\"TRUE\"></TD>";
         if (ispForDVA)
            checkBoxUPNP = "CHECKED";
         else
            checkBoxUPNP = "";
         guideContent2 = guideContent2 + "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">DVArchive uses Secondary Web Port:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"ispForDVA\" " + checkBoxUPNP + " VALUE=\"TRUE\"></TD></TR>";
         tipText = "Common time zone selections.  Sets the required Time Zone string automatically.";
         // Each option value is a time zone string placed in the UserTimeZone field. The first
         // option is a placeholder whose NOMATCH value is rewritten below.
         string timeZoneDD = "<OPTION VALUE=\"NOMATCH\">Change Time Zone<OPTION VALUE=\"EST5EDT,M3.2.0,M11.1.0\">Eastern<OPTION VALUE=\"EST5\">Eastern - No DST<OPTION VALUE=\"CST6CDT,M3.2.0,M11.1.0\">Central<OPTION VALUE=\"CST6\">Central - No DST<OPTION VALUE=\"MST7MDT,M3.2.0,M11.1.0\">Mountain<OPTION VALUE=\"MST7\">Mountain - No DST<OPTION VALUE=\"PST8PDT,M3.2.0,M11.1.0\">Pacific<OPTION VALUE=\"PST8\">Pacific - No DST<OPTION VALUE=\"AKST9AKDT,M3.2.0,M11.1.0\">Alaska<OPTION VALUE=\"AKST9\">Alaska - No DST<OPTION VALUE=\"HAST10HADT,M3.2.0,M11.1.0\">Hawaii - Aleutian<OPTION VALUE=\"HST10\">Hawaii - No DST";
         // The match includes the surrounding quotes, so a stored value that is only part of an
         // option value does not select that option.
         if ((String.IsNullOrEmpty(WiRNSMain.config.UserTimeZone) == false) && (timeZoneDD.Contains("\"" + WiRNSMain.config.UserTimeZone + "\"")))
         {
            timeZoneDD = timeZoneDD.Replace("\"" + WiRNSMain.config.UserTimeZone + "\"", "\"" + WiRNSMain.config.UserTimeZone + "\" SELECTED");
            // When a real option matches, the placeholder keeps an empty value and is left
            // unselected.
            timeZoneDD = timeZoneDD.Replace("\"NOMATCH\"", "\"\"");
         }
         else
         {
            // With no stored zone or no match, the empty placeholder is selected, and the custom
            // string appears only in the text field.
            timeZoneDD = timeZoneDD.Replace("\"NOMATCH\"", "\"\" SELECTED");
         }
         // Choosing an entry copies its value into the UserTimeZone text field and sets the hidden
         // doUserTimeZone field to TRUE. The drop-down's own value is ignored on POST.
         guideContent2 = guideContent2 + "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Time Zone:</FONT></TD><TD><SELECT NAME=\"UserTimeZoneDD\" onChange='this.form.UserTimeZone.value=this.options[this.selectedIndex].value;this.form.doUserTimeZone.value=\"TRUE\";'>" + timeZoneDD + "</SELECT>";
         tipText = "Edit this string only if necessary (eg. the Time Zone drop down selections don't apply.)";
         guideContent2 = guideContent2 + "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Time Zone String:</FONT></TD><TD><INPUT TYPE=\"TEXT\" STYLE=\"width: 100% \" NAME=\"UserTimeZone\" VALUE=\"" + HttpUtility.HtmlEncode(WiRNSMain.config.UserTimeZone) + "\"></TD></TR>";
         // The hidden field posts the current flag back, so the doUserTimeZone case in the POST
         // path sees it even when the time zone text is unchanged.
         guideContent2 += "<input type=\"HIDDEN\" name=\"doUserTimeZone\" VALUE=\"" + WiRNSMain.config.doUserTimeZone + "\">";
         guideContent2 = guideContent2 + "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">NTP Server:</FONT></TD><TD><INPUT TYPE=\"TEXT\" STYLE=\"width: 100% \" NAME=\"ntpip\" VALUE=\"" + HttpUtility.HtmlEncode(WiRNSMain.config.ntpip) + "\"></TD>";
         tipText = "Maximum number of backup logs to keep";
         guideContent2 = guideContent2 + "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Max Backup Logs:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"MaxLogBackups\" " + "STYLE=\"width: 55px; \" VALUE=\"" + WiRNSMain.config.logLimit + "\"></TD>";
         guideContent2 = guideContent2 + "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">UUID:</FONT></TD><TD><INPUT TYPE=\"TEXT\" STYLE=\"width: 250px \" NAME=\"upnpUUID\" VALUE=\"" + HttpUtility.HtmlEncode(WiRNSMain.config.uuid) + "\"></TD></TR>";
         if (startupMonitor)
            checkBoxUPNP = "CHECKED";
         else
            checkBoxUPNP = "";
         tipText = "Monitors WiRNS from the system tray.";
         guideContent2 = guideContent2 + "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Load WiRNSMon at Windows startup:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"LoadMon\" " + checkBoxUPNP + " VALUE=\"TRUE\"></TD>";
         if (showSplash)
            checkBoxUPNP = "CHECKED";
         else
            checkBoxUPNP = "";
         tipText = "Do not select if running as a service.";
         guideContent2 = guideContent2 + "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Show Splash Screen at startup:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"splash\" " + checkBoxUPNP + " VALUE=\"TRUE\"></TD></TR>";
         // Read from the registry as a string, with "4" hours when unset. It is shown verbatim and
         // also parsed for the cycle length below.
         String refresh = (String)regkey.GetValue("RefreshInterval", "4");
         tipText = "Updates to ReplayGuide/ToDo/Poopli";
         guideContent2 = guideContent2 + "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Refresh Interval&nbsp(Hours):</FONT></TD><TD><INPUT TYPE=\"TEXT\" STYLE=\"width: 35px \" NAME=\"refresh\" VALUE=\"" + HttpUtility.HtmlEncode(refresh) + "\"></TD>";
         double refreshHours;
         // If the stored interval does not parse, refreshHours stays 0 and the displayed cycle
         // becomes 0.
         double.TryParse(refresh, out refreshHours);
         // The cycle length in hours is JITFactor times the refresh interval. For example, factor
         // 2 and interval "4" give "8".
         String fullJIT = Convert.ToString(WiRNSMain.config.JITFactor * refreshHours);
         tipText = "If Refresh Interval=4 and Factor=2, JIT will run every 8 hours, covering 8 hours";
         // The input shows the registry JITFactor, while the cycle text uses the in-memory config
         // value.
         guideContent2 = guideContent2 + "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Refresh Intervals per JIT Cycle:</FONT></TD><TD><INPUT TYPE=\"TEXT\" STYLE=\"width: 35px \" NAME=\"jitfactor\" VALUE=\"" + HttpUtility.HtmlEncode((String)regkey.GetValue("JITFactor", "1")) + "\"> (Current Cycle: " + HttpUtility.HtmlEncode(fullJIT) + " hours)</TD></TR>";
         showTimeOPTIONS = "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Show Download Time: </FONT></TD><TD><SELECT NAME=\"DLHour\"><OPTION VALUE=\"01\">1<OPTION VALUE=\"02\">2<OPTION VALUE=\"03\">3<OPTION VALUE=\"04\">4<OPTION VALUE=\"05\">5<OPTION VALUE=\"06\">6<OPTION VALUE=\"07\">7<OPTION VALUE=\"08\">8<OPTION VALUE=\"09\">9<OPTION VALUE=\"10\">10<OPTION VALUE=\"11\">11<OPTION VALUE=\"12\">12<OPTION VALUE=\"13\">13<OPTION VALUE=\"14\">14<OPTION VALUE=\"15\">15<OPTION VALUE=\"16\">16<OPTION VALUE=\"17\">17<OPTION VALUE=\"18\">18<OPTION VALUE=\"19\">19<OPTION VALUE=\"20\">20<OPTION VALUE=\"21\">21<OPTION VALUE=\"22\">22<OPTION VALUE=\"23\">23<OPTION VALUE=\"00\">24</SELECT>";
         // Marks the stored hour as selected. For "01:00" the "01" option gets SELECTED. Midnight
         // is stored as "00" but listed as 24.
         guideContent2 += showTimeOPTIONS.Replace("OPTION VALUE=\"" + showTime.Substring(0, 2) + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + showTime.Substring(0, 2) + "\"");
         showTimeOPTIONS = " : <SELECT NAME=\"DLMin\"><OPTION VALUE=\"00\">00<OPTION VALUE=\"05\">05<OPTION VALUE=\"10\">10<OPTION VALUE=\"15\">15<OPTION VALUE=\"20\">20<OPTION VALUE=\"25\">25<OPTION VALUE=\"30\">30<OPTION VALUE=\"35\">35<OPTION VALUE=\"40\">40<OPTION VALUE=\"45\">45<OPTION VALUE=\"50\">50<OPTION VALUE=\"55\">55</TD>";
         // Same for the minute from characters 3-4 of showTime. A minute that is not a multiple of
         // 5 matches no option, so none is preselected.
         guideContent2 += showTimeOPTIONS.Replace("OPTION VALUE=\"" + showTime.Substring(3, 2) + "\"", "OPTION SELECTED=\"selected\" VALUE=\"" + showTime.Substring(3, 2) + "\"");

         if (localShowsReadOnly)
            checkBoxUPNP = "CHECKED";
         else
            checkBoxUPNP = "";
         tipText = "Prohibit deleting local shows from ReplayTV(s) or WiRNS ReplayGuide.";
         guideContent2 = guideContent2 + "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Local Shows Read-Only:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"localShowsReadOnly\" " + checkBoxUPNP + " VALUE=\"TRUE\"></TD></TR>";
         if (DownloadPowerOff)
            checkBoxUPNP = "CHECKED";
         else
            checkBoxUPNP = "";
         guideContent2 = guideContent2 + "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Power-Off before download:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"DownloadPowerOff\" " + checkBoxUPNP + " VALUE=\"TRUE\"></TD>";
         if (DownloadAll)
            checkBoxUPNP = "CHECKED";
         else
            checkBoxUPNP = "";
         guideContent2 = guideContent2 + "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">Always Download All Shows:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"DownloadAll\" " + checkBoxUPNP + " VALUE=\"TRUE\"></TD></TR>";
         guideContent2 += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Download Speed in K<BR>(Smart Download Overrides):</FONT></TD>";
         guideContent2 += "<TD>";
         // The text box starts empty. The slider script below fills it with n_value and sizes the
         // range from 0 to tHigh.
         guideContent2 += "<input name=\"throttleRate\" id=\"throttleRate\" type=\"Text\" size=\"3\">\n";
         guideContent2 += "<script language=\"JavaScript\">\n";
         guideContent2 += "\tvar A_TPL = {\n";
         guideContent2 += "\t\t'b_vertical' : false,\n";
         guideContent2 += "\t\t'b_watch': true,\n";
         guideContent2 += "\t\t'n_controlWidth': 150,\n";
         guideContent2 += "\t\t'n_controlHeight': 16,\n";
         guideContent2 += "\t\t'n_sliderWidth': 16,\n";
         guideContent2 += "\t\t'n_sliderHeight': 15,\n";
         guideContent2 += "\t\t'n_pathLeft' : 1,\n";
         guideContent2 += "\t\t'n_pathTop' : 1,\n";
         guideContent2 += "\t\t'n_pathLength' : 133,\n";
         guideContent2 += "\t\t's_imgControl': '/images/?name=blueh_bg.gif',\n";
         guideContent2 += "\t\t's_imgSlider': '/images/?name=blueh_sl.gif',\n";
         guideContent2 += "\t\t'n_zIndex': 1\n";
         guideContent2 += "\t}\n";
         guideContent2 += "\tvar A_INIT1 = {\n";
         guideContent2 += "\t\t's_form' : 0,\n";
         guideContent2 += "\t\t's_name': 'throttleRate',\n";
         guideContent2 += "\t\t'n_minValue' : 0,\n";
         guideContent2 += "\t\t'n_maxValue' : " + tHigh + ",\n";
         // Converts the stored bytes back to K for display: 921600 becomes 900.
         if (throttlerate != 0)
            throttlerate = throttlerate / 1024;
         guideContent2 += "\t\t'n_value' : " + throttlerate + ",\n";
         guideContent2 += "\t\t'n_step' : 2\n";
         guideContent2 += "\t}\n";
         guideContent2 += "\tnew slider(A_INIT1, A_TPL);\n";
         guideContent2 += "</script>\n";

         if (smartDownload)
            checkBoxUPNP = "CHECKED";
         else
            checkBoxUPNP = "";
         tipText = "WiRNS will adjust the download speed if the ReplayTV is busy.";
         guideContent2 = guideContent2 + "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Use SmartDownload:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"smartDownload\" " + checkBoxUPNP + " VALUE=\"TRUE\"> <b>*Recommended*</b></TD></TR>";
         // The red login rows appear only with remote security allowed, matching the reset done at
         // the start of the POST path.
         if (allowRemoteSecurity == true)
         {
            if (doLogin)
               checkBoxUPNP = "CHECKED";
            else
               checkBoxUPNP = "";
            guideContent2 = guideContent2 + "<TR><TD BGCOLOR=\"#FF0000\"><FONT FACE=\"Verdana\" SIZE=\"2\">Require Login:</FONT></TD><TD BGCOLOR=\"#FF0000\"><INPUT TYPE=\"CHECKBOX\" NAME=\"DoLogin\" " + checkBoxUPNP + " VALUE=\"TRUE\"></TD>";
            tipText = "Comma-separated values\nEx: 192.168.1.,10.10.10.2.";
            guideContent2 = guideContent2 + "<TD BGCOLOR=\"#FF0000\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + imgInfo.Replace("REPLACE_ME", tipText) + "Bypass IPs:</FONT></TD><TD BGCOLOR=\"#FF0000\"><INPUT TYPE=\"TEXT\" STYLE=\"width: 100% \" NAME=\"skipLogon\" VALUE=\"" + HttpUtility.HtmlEncode(skipLogon) + "\"></TD></TR>";
            guideContent2 = guideContent2 + "<TR><TD BGCOLOR=\"#FF0000\"><FONT FACE=\"Verdana\" SIZE=\"2\">Username:</FONT></TD><TD BGCOLOR=\"#FF0000\"><INPUT TYPE=\"TEXT\" NAME=\"UserID\" VALUE=\"" + HttpUtility.HtmlEncode(userid) + "\"></TD>";
            guideContent2 = guideContent2 + "<TD BGCOLOR=\"#FF0000\"><FONT FACE=\"Verdana\" SIZE=\"2\">Password:</FONT></TD><TD BGCOLOR=\"#FF0000\"><INPUT TYPE=\"TEXT\" NAME=\"Password\" VALUE=\"" + HttpUtility.HtmlEncode(password) + "\"></TD></TR>";
         }
         // The submit button's UPDATE=UPDATE pair is also posted, but no case handles it, so it
         // has no effect.
         guideContent2 += "<TR><TD COLSPAN=\"4\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR>";
         guideContent2 += "</TABLE></FORM>";

         return guideContent2;
      }
   }
}
