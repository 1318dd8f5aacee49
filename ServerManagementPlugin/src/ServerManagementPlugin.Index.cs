/*
 * Builds the management status page as one HTML string. DoIndex first reads an optional links.conf
 * into three per-column lists. It then appends a header, a plugins column and a configuration
 * column, most of whose values come from the LocalMachine registry key
 * Software\WiRNS\configuration. The third column covers configured Replays, guide timing, RDDNS
 * status and show-path disk space. Each column's custom links are appended at its foot through
 * AddLinkColumn. After the main table come optional download, pending-request and IVSMagic
 * progress sections and a payment form, and the registry key is closed before the string is
 * returned.
 */
using System;
using System.IO;
using System.Data;
using System.Web;
using System.Collections;
using System.Collections.Generic;

using Microsoft.Win32;
using WiRNS.Replay;
using WiRNS.Server;

using WiRNS;

namespace WiRNS
{
  public partial class ServerManagementPlugin
  {

    private string DoIndex(bool configServer, string Host)
    {
      // Server Status Page
      string statusComplete = "";
      string wirns = "<IMG SRC=\"/img/guideimage/?color=banner1&type=WiRNS\">";
      // When configServer is true, a plain-text banner replaces the image banner that this
      // server's guide image handler would otherwise render, and the RDDNS status section further
      // down is left out.
      if (configServer)
      {
        wirns = "<FONT FACE=\"Verdana\" SIZE=\"1\" COLOR=\"white\">WiRNS</FONT>";
      }
      // One list per page column, in order: plugins, configuration, then Replays and status. Each
      // entry is the full string[] from Split, including the leading column number.
      ArrayList links1 = new ArrayList();
      ArrayList links2 = new ArrayList();
      ArrayList links3 = new ArrayList();
      // Set true once any line with at least three fields is read, even if its column number is
      // not 1, 2 or 3. When true, the two built-in links at the foot of the configuration column
      // are not written.
      bool UseJustifyColumns = false;
      try
      {
        // The file is looked up in the WiRNSMain.aPath directory. If it is absent, the lists stay
        // empty and the page still renders.
        string filesPath = WiRNSMain.aPath + "\\links.conf";
        if (System.IO.File.Exists(filesPath))
        {
          FileStream myFile = new FileStream(filesPath, FileMode.Open, FileAccess.Read);
          StreamReader MyReader = new StreamReader(myFile);
          string line = null;
          // Peek returns -1 at end of stream, so the loop reads every remaining line.
          while (MyReader.Peek() >= 0)
          {
            line = MyReader.ReadLine().Trim();
            // Lines are trimmed first, so indented lines starting with # and lines holding only
            // whitespace are both skipped.
            if (!line.StartsWith("#") && line.Length > 0)
            {
              // For example, "2|Docs|/docs" splits into three fields, passes the Length > 2 test
              // and goes to links2. "2|Docs" has only two fields and is ignored.
              string[] lineElements = line.Split('|');
              if (lineElements.Length > 2)
              {
                UseJustifyColumns = true;
                switch (lineElements[0])
                {
                  case "1":
                    links1.Add(lineElements);
                    break;
                  case "2":
                    links2.Add(lineElements);
                    break;
                  case "3":
                    links3.Add(lineElements);
                    break;
                }
              }
            }
          }
          MyReader.Close(); myFile.Close(); MyReader.Dispose(); myFile.Dispose();
        }
      }
      catch (Exception Ex)
      {
        // On any read or parse error, a short message goes to the main log and the full exception
        // to the debug log. The lists keep whatever was parsed before the failure.
        WiRNSMain.WiRNSLogger.Log("Error parsing links.conf file.");
        WiRNSMain.DebugLogger.Log("Error parsing links.conf file: " + Ex);
      }
      // The head carries the page title and an OpenSearch link pointing at /manage/wirnsxml/.
      string pageHeadAdd = "<title>WiRNS - Windows Replay Network Server</title>";
      pageHeadAdd += "<HEAD><link rel=\"search\" type=\"application/opensearchdescription+xml\" title=\"WiRNS Search\" href=\"/manage/wirnsxml/\" /></HEAD>";
      // status() waits one second and then calls status1(). It is wired to the onload of the
      // spinner image written in the RDDNS section.
      pageHeadAdd += "\n<SCRIPT language=JavaScript>\nvar dostat=true;\nfunction status(){\nsetTimeout(\"status1()\",1000);\n}</SCRIPT>";
      // status1 swaps the spinner for the live RDDNS status image only once. Because the swapped
      // image fires onload again, the dostat flag stops a second swap and so stops an endless
      // reload loop.
      pageHeadAdd += "\n<SCRIPT language=JavaScript>function status1(){\nif(dostat){\ndocument[\"statusimg\"].src=\"/img/guideimage/?color=rddns&type=status\";\ndostat=false;}\n}</SCRIPT>";
      // The header shows the version and the current time, both formatted with the general "G"
      // pattern and WiRNSMain.dtf, the format provider used for every date on this page.
      statusComplete = pageHeadAdd + "<BODY><TABLE CLASS=\"pageheader\" BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR><TD>" + wirns + "<FONT FACE=\"Verdana\" SIZE=\"1\"> v" + WiRNSMain.wirnsVersion + " Current Date/Time: " + DateTime.Now.ToString("G", WiRNSMain.dtf) + "</FONT></TD>";
      statusComplete += "</TR></TABLE></DIV>";

      statusComplete += "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
      // The outer table has three top-aligned cells, each holding one bordered inner table for one
      // column.
      statusComplete += "<TABLE BORDER=0 CELLPADDING=2 CELLSPACING=2 ><TR><TD style=\"vertical-align: top\">";
      statusComplete += "<TABLE BORDER=1 CELLPADDING=0 CELLSPACING=0 >";
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Active WiRNS Plugins:</b></FONT></TD></TR>";
      // One row per loaded plugin, showing each entry's string form.
      for (int i = 0; i < ReplayNetworkServer.CurrentPluginsLoaded.Count; i++)
      {
        statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\"> " + ReplayNetworkServer.CurrentPluginsLoaded[i] + "</FONT></TD></TR>";
      }
      // The second argument matches the inner table's column count: 1 for the two single-cell
      // columns and 4 for the Replays table.
      statusComplete += AddLinkColumn(links1, 1);
      statusComplete += "</TABLE>";

      RegistryKey configkey = Registry.LocalMachine;
      // The key is opened read-only and used for many values below, then closed at the end. Values
      // are read as strings, and the second GetValue argument supplies a default when a value is
      // missing.
      RegistryKey wirnskey = configkey.OpenSubKey("Software\\WiRNS\\configuration", false);

      statusComplete += "</TD><TD style=\"vertical-align: top\">";
      statusComplete += "<TABLE BORDER=1 CELLPADDING=0 CELLSPACING=0 >";
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Configuration:</b></FONT></TD></TR>";
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">WiRNS_Main.dll " + WiRNSMain.wirnsVersion + "</FONT></TD></TR>";
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + Environment.OSVersion.ToString() + "</FONT></TD></TR>";
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">.Net " + Environment.Version.ToString() + "</FONT></TD></TR>";
      // This script runs in the browser and writes the detected browser name and version into the
      // cell.
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\"><SCRIPT>";
      statusComplete += "var nVer = navigator.appVersion; var nAgt = navigator.userAgent; var browserName = navigator.appName; var fullVersion = ''+parseFloat(navigator.appVersion); var majorVersion = parseInt(navigator.appVersion,10); var nameOffset,verOffset,ix; ";
      // User-agent tokens are tested in a fixed order. Chrome agents also contain "Safari", so
      // Chrome must be tested before Safari. Each offset skips the token and its slash; for
      // example, "Firefox/115.0" uses verOffset+8 and yields "115.0".
      statusComplete += "if ((verOffset=nAgt.indexOf(\"MSIE\"))!=-1) { browserName = \"Microsoft Internet Explorer\"; fullVersion = nAgt.substring(verOffset+5); } ";
      statusComplete += "else if ((verOffset=nAgt.indexOf(\"Opera\"))!=-1) { browserName = \"Opera\"; fullVersion = nAgt.substring(verOffset+6); } ";
      statusComplete += "else if ((verOffset=nAgt.indexOf(\"Chrome\"))!=-1) { browserName = \"Chrome\"; fullVersion = nAgt.substring(verOffset+7); } ";
      statusComplete += "else if ((verOffset=nAgt.indexOf(\"Safari\"))!=-1) { browserName = \"Safari\"; fullVersion = nAgt.substring(verOffset+7); } ";
      statusComplete += "else if ((verOffset=nAgt.indexOf(\"PaleMoon\"))!=-1) { browserName = \"PaleMoon\"; fullVersion = nAgt.substring(verOffset+9); } ";
      statusComplete += "else if ((verOffset=nAgt.indexOf(\"Firefox\"))!=-1) { browserName = \"Firefox\"; fullVersion = nAgt.substring(verOffset+8); } ";
      // Fallback: the name is the text between the last space and the last slash. If that text has
      // no letters (lower and upper case are equal), navigator.appName is used instead.
      statusComplete += "else if ( (nameOffset=nAgt.lastIndexOf(' ')+1) < (verOffset=nAgt.lastIndexOf('/')) ) { browserName = nAgt.substring(nameOffset,verOffset); fullVersion = nAgt.substring(verOffset+1); if (browserName.toLowerCase()==browserName.toUpperCase()) { browserName = navigator.appName; } } ";
      // The version is cut at the first ';' or space. If what remains is not numeric, both values
      // fall back to navigator.appVersion.
      statusComplete += "if ((ix=fullVersion.indexOf(\";\"))!=-1) fullVersion=fullVersion.substring(0,ix); if ((ix=fullVersion.indexOf(\" \"))!=-1) fullVersion=fullVersion.substring(0,ix); majorVersion = parseInt(''+fullVersion,10); if (isNaN(majorVersion)) { fullVersion = ''+parseFloat(navigator.appVersion); majorVersion = parseInt(navigator.appVersion,10); } ";
      statusComplete += "document.write(browserName+' '+fullVersion);";
      statusComplete += "</SCRIPT></FONT></TD></TR>";
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">DNS IP: " + WiRNSMain.config.dnsserver + "</FONT></TD></TR>";
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">WiRNS IP: " + WiRNSMain.config.wirnsip + ":" + WiRNSMain.config.wirnsport + "</FONT></TD></TR>";
      // A port of "0" means there is no second port. Otherwise a second row shows the same IP with
      // ispport.
      if (WiRNSMain.config.ispport != "0")
      {
        statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">WiRNS ip: " + WiRNSMain.config.wirnsip + ":" + WiRNSMain.config.ispport + "</FONT></TD></TR>";
        // Convert.ToBoolean parses the stored "true"/"false" text without regard to case and
        // throws on any other text.
        if (Convert.ToBoolean(wirnskey.GetValue("ispForDVA", "false")))
        {
          statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">&nbsp;&nbsp;DVArchive will be requested to use this port</FONT></TD></TR>";
        }
      }
      // The IVSMagic row appears only when IsValidIP accepts the stored value, whose default is
      // "N/A". The value is read a second time for display.
      if (WiRNSMain.IsValidIP(((string)wirnskey.GetValue("IVSMagic", "N/A"))))
      {
        statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">IVSMagic IP: " + ((string)wirnskey.GetValue("IVSMagic", "N/A")) + "</FONT></TD></TR>";
      }
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Running in " + WiRNSMain.runMode + " mode</FONT></TD></TR>";
      // statusText is scratch space, reset to "Disabled" before each Enabled/Disabled row.
      string statusText = "Disabled";
      if (WiRNSMain.config.upnpServer)
      {
        statusText = "Enabled";
      }
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">UPnP " + statusText + "</FONT></TD></TR>";
      statusText = "Disabled";
      if (WiRNSMain.config.DoServeGuideData)
      {
        statusText = "Enabled";
      }
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Serve Guide Data " + statusText + "</FONT></TD></TR>";
      statusText = "Disabled";

      if (Convert.ToBoolean(wirnskey.GetValue("SimpleInterface", "false")))
      {
        statusText = "Enabled";
      }
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Alternate Interface " + statusText + "</FONT></TD></TR>";
      statusText = "Disabled";
      // This row is fixed text and does not depend on any setting.
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">RDDNS via IVSProvider 1st: Auto</FONT></TD></TR>";
      // RefreshInterval is in hours, with a default of "4".
      statusText = (string)wirnskey.GetValue("RefreshInterval", "4");
      double refreshIntervalDot = Math.Abs(Convert.ToDouble(statusText));
      // The singular is chosen from the absolute value: "1" or "0.5" give "hour", while "4" or "0"
      // give "hours". The raw string is what gets displayed.
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Refresh Interval " + statusText + " hour" + (refreshIntervalDot > 0 && refreshIntervalDot <= 1 ? "" : "s") + "</FONT></TD></TR>";
      statusText = "Disabled";
      if (Convert.ToBoolean(wirnskey.GetValue("NetConnect", "false")))
      {
        statusText = "Enabled";
        // NetConnectTime is stored as "day|time". elem[0] is a day code handed to GetConnectDayz,
        // and elem[1] is parsed as a time and shown in the short "t" pattern. For example,
        // "3|02:30" gives the day text for 3 followed by 2:30 in the current culture's short
        // format.
        string fileData = (string)wirnskey.GetValue("NetConnectTime");
        string[] elem = fileData.Split('|');
        string theTime = elem[1];
        string theDay = GetConnectDayz(Convert.ToInt32(elem[0]));
        DateTime ncTime = Convert.ToDateTime(theTime);
        string shortTime = string.Format("{0:t}", ncTime);
        statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Net Connect scheduled for: " + shortTime + " " + theDay + "</FONT></TD></TR>";
      }
      else
      {
        statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Scheduled Net Connect " + statusText + "</FONT></TD></TR>";
      }
      // With RepeatDays at zero or below, neither repeat row is shown, so the episode-title
      // condition appears only under a positive day count.
      int RepeatDays = Convert.ToInt32(((string)wirnskey.GetValue("RepeatDays", "0")));
      bool RepeatHasEP = Convert.ToBoolean(((string)wirnskey.GetValue("RepeatHasEpTitle", "false")));
      if (RepeatDays > 0)
      {
        statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Original Air Date older than " + RepeatDays + " days is a Repeat</FONT></TD></TR>";
        if (RepeatHasEP)
        {
          statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">and requires an Episode Title</FONT></TD></TR>";
        }
      }
      // This row appears only while a download timer object exists. Its registry time is shown in
      // the short time pattern.
      if (WiRNSMain.downloadTimer != null)
      {
        string fileData = (string)wirnskey.GetValue("DownloadTimer");
        DateTime fDate = Convert.ToDateTime(fileData);
        string shortTime = string.Format("{0:t}", fDate);
        statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Download later scheduled for: " + shortTime + "</FONT></TD></TR>";
      }
      if (WiRNSMain.config.forceGNC)
      {
        // The forced GetNextCall start time defaults to "02:00" when no value is stored.
        string cgnc = (string)wirnskey.GetValue("GetNextCall", "02:00");
        statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">GetNextCall Start Forced to " + cgnc + "</FONT></TD></TR>";
      }
      // The built-in home page and support forum links appear only when links.conf gave no usable
      // line.
      if (!UseJustifyColumns)
      {
        statusComplete += "<TR><TD><A HREF=\"http://www.replayhome.example\" target=\"_blank\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + "WiRNS Home Page" + "</FONT></A></TD></TR>";
        statusComplete += "<TR><TD><A HREF=\"http://www.planetreplay.com/phpBB2/viewforum.php?f=32\" target=\"_blank\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + "WiRNS Support Forum" + "</FONT></A></TD></TR>";
      }
      statusComplete += AddLinkColumn(links2, 1);
      statusComplete += "</TABLE>";

      statusComplete += "</TD><TD style=\"vertical-align: top\">";
      statusComplete += "<TABLE BORDER=1 CELLPADDING=0 CELLSPACING=0 >";
      statusComplete += "<TR><TD COLSPAN=\"4\"><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Configured Replays:</b></FONT></TD></TR>";
      statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Name</b></FONT></TD><TD><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Type</b></FONT></TD><TD><FONT FACE=\"Verdana\" SIZE=\"2\"><b>IP Address</b></FONT></TD><TD><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Polled</b></FONT></TD></TR>";
      // Replays are read in index order with GetByIndex. Each one gives a row with name, type, IP
      // and polled flag, and may be followed by a last net connect row.
      for (int i = 0; i < WiRNSMain.replays.Count; i++)
      {
        ReplayType rt = (ReplayType)WiRNSMain.replays.GetByIndex(i);
        string myType = rt.rtvtype.ToString();
        string heAddr = "";
        // rtvtype 4999 is later labelled DVA. Its port suffix falls back to ":8080" when the port
        // is "N/A" or empty; 4998 gets no suffix.
        if (myType == "4999")
        {
          if (rt.port == "N/A" || rt.port.Length < 1)
          {
            heAddr = ":8080";
          }
          else
          {
            heAddr = ":" + rt.port;
          }
        }
        if (myType == "4998" || myType == "4999")
        {
          statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\"><A HREF=\"http://" + rt.ip + heAddr + "\" target=\"_blank\">" + rt.name + "</A></FONT></TD>";
        }
        else
        {
          // For other Replays, a disabled entry is shown in orange, an enabled one whose update
          // failed in red, and any other in the default colour. The disabled check wins when both
          // apply.
          string fcolor = "";
          if (!rt.enabled)
          {
            fcolor = "color = \"orange\"";
          }
          else if (rt.UpdateFailed)
          {
            fcolor = "color = \"red\"";
          }
          statusComplete += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\" " + fcolor + ">" + rt.name + "</FONT></TD>";
        }
        // Types other than 4998 and 4999 keep their numeric text in the Type column.
        switch (myType)
        {
          case "4998":
            myType = "WiRNS";
            break;
          case "4999":
            myType = "DVA";
            break;
        }
        statusComplete += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + myType + "</FONT></TD>";
        statusComplete += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + rt.ip;
        // The port suffix is added to the IP cell only for DVA entries with a nonzero portnum. An
        // empty IP otherwise shows as "N/A".
        if (myType == "DVA" && heAddr.Length > 0 && rt.portnum != 0)
        {
          statusComplete += heAddr;
        }
        else if (rt.ip.Length < 1)
        {
          statusComplete += "N/A";
        }
        statusComplete += "</FONT></TD>";
        if (myType == "DVA" || myType == "WiRNS")
        {
          statusComplete += "<TD>&nbsp;</TD></TR>";
        }
        else
        {
          // Polled is "Y" only for a local Replay (not RemoteReplay) with rtvtype of at least
          // 4000. For example, a local 5000 shows Y, while 3000 or a remote 5000 shows N.
          statusComplete += "<TD ALIGN=\"CENTER\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + ((!rt.RemoteReplay && rt.rtvtype >= 4000) ? "Y" : "N") + "</FONT></TD></TR>";
        }
        // An empty lastNetConnect means no extra row is written for this Replay.
        if (rt.lastNetConnect != "")
        {
          DateTime lastNet = Convert.ToDateTime(rt.lastNetConnect, WiRNSMain.dtf);
          string timer = lastNet.ToString("G", WiRNSMain.dtf);
          string cColor = "black";
          try
          {
            // A missing GuideUpdated or GuideTimer value reads as an empty string, which fails to
            // parse and leads to the catch below.
            DateTime UpDate = Convert.ToDateTime((string)wirnskey.GetValue("GuideUpdated", ""));
            DateTime NetTimer = Convert.ToDateTime((string)wirnskey.GetValue("GuideTimer", ""));
            // Green means the connect fell after the last guide update and before the next
            // scheduled one. Red means it was more than a day before the last update. Anything
            // else stays black.
            if (lastNet > UpDate && lastNet < NetTimer) { cColor = "green"; }
            else if (lastNet.AddDays(1) < UpDate) { cColor = "red"; }
          }
          catch
          {
            // Without usable guide dates, the connect is red only when it is more than two days
            // older than now.
            if (lastNet.AddDays(2) < DateTime.Now) { cColor = "red"; }
          }
          statusComplete += "<tr><td colspan=\"2\" align=\"right\"><font face=\"Verdana\" size=\"2\">Last Net Connect:&nbsp;</font></td><td colspan=\"2\"><font face=\"Verdana\" size=\"2\" color=\"" + cColor + "\"><b>" + timer + "</b></font></td></tr>";
        }
      }

      statusComplete += "<TR><TD COLSPAN=\"4\"><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Status:</b></FONT></TD></TR>";
      statusComplete += "<TR><TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\">Running since:</TD>";
      // WiRNSStartTime is parsed and reformatted with the page's "G" pattern.
      statusComplete += "<TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + Convert.ToDateTime((string)wirnskey.GetValue("WiRNSStartTime")).ToString("G", WiRNSMain.dtf) + "</FONT></TD></TR>";
      // Red by default. The colour becomes black only when GuideUpdated parses and the current
      // time is still before GuideTimer.
      string setColor = "red";
      string fdate = (string)wirnskey.GetValue("GuideUpdated", "");
      string fileData2 = "";
      try
      {
        // If parsing fails, fdate keeps the raw registry text, which may be empty, and the row is
        // shown in red.
        DateTime fDate = Convert.ToDateTime(fdate);
        fdate = fDate.ToString("G", WiRNSMain.dtf);
        if (DateTime.Now < Convert.ToDateTime((string)wirnskey.GetValue("GuideTimer")))
          setColor = "black";
      }
      catch (Exception)
      {
      }
      statusComplete += "<TR><TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + setColor + "\">Guide Update Completed:</FONT></TD>";
      statusComplete += "<TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + setColor + "\">" + fdate + "</FONT></TD></TR>";
      try
      {
        // A missing or unparseable GuideTimer shows as "Unknown".
        fileData2 = (string)wirnskey.GetValue("GuideTimer");
        DateTime fDate = Convert.ToDateTime(fileData2);
        fdate = fDate.ToString("G", WiRNSMain.dtf);
      }
      catch
      {
        fdate = "Unknown";
      }
      statusComplete += "<TR><TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\">Next Guide Update:</FONT></TD>";
      statusComplete += "<TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + fdate + "</FONT></TD></TR>";
      fileData2 = (string)wirnskey.GetValue("ToDoUpdated");
      try
      {
        DateTime fDate = Convert.ToDateTime(fileData2);
        fdate = fDate.ToString("G", WiRNSMain.dtf);
      }
      catch (Exception)
      {
        fdate = "<font color=\"red\">" + fileData2 + "</font>";
      }
      statusComplete += "<TR><TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\">ToDo Refresh Completed:</FONT></TD>";
      statusComplete += "<TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + fdate + "</FONT></TD></TR>";
      fileData2 = (string)wirnskey.GetValue("GuideRefreshed");
      try
      {
        DateTime fDate = Convert.ToDateTime(fileData2);
        fdate = fDate.ToString("G", WiRNSMain.dtf);
      }
      catch (Exception)
      {
        fdate = "<font color=\"red\">" + fileData2 + "</font>";
      }
      statusComplete += "<TR><TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\">Guide Refresh Completed:</FONT></TD>";
      statusComplete += "<TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + fdate + "</FONT></TD></TR>";
      // Holds a Unix time in seconds; MakeTime turns it back into a DateTime for display.
      int thets = 0;
      if (!configServer)
      {
        // The RDDNS section is written only when configServer is false. If no status is recorded
        // (0) or it is more than 900 seconds old, a spinner is shown and its onload fetches a
        // fresh status image a second later, stamped with the current time. For example, a status
        // 1000 seconds old takes this branch, while one 600 seconds old shows the cached image
        // with its own time.
        if (WiRNSMain.lastRDDNSstatus == 0 || WiRNSMain.lastRDDNSstatus < (WiRNSMain.UnixTime(DateTime.Now) - 900))
        {
          thets = WiRNSMain.UnixTime(DateTime.Now);
          statusComplete += "<TR><TD COLSPAN=\"4\"><FONT FACE=\"Verdana\" SIZE=\"2\"><b> Current RDDNS Status:</b></FONT></TD></TR>";
          statusComplete += "<TR><TD COLSPAN=\"4\"><FONT FACE=\"Verdana\" SIZE=\"2\"> <IMG NAME=\"statusimg\" SRC=\"/img/guideimage/?color=spin&type=triangle\" onload=\"status()\";> (" + WiRNSMain.MakeTime(thets).ToString("G", WiRNSMain.dtf) + ")</FONT></TD></TR>";
        }
        else
        {
          thets = WiRNSMain.lastRDDNSstatus;
          statusComplete += "<TR><TD COLSPAN=\"4\"><FONT FACE=\"Verdana\" SIZE=\"2\"><b> Current RDDNS Status:</b></FONT></TD></TR>";
          statusComplete += "<TR><TD COLSPAN=\"4\"><FONT FACE=\"Verdana\" SIZE=\"2\"> <IMG NAME=\"statusimg\" SRC=\"/img/guideimage/?color=thumbs&type=" + WiRNSMain.currentRDDNSStatus + "\" /> (" + WiRNSMain.MakeTime(thets).ToString("G", WiRNSMain.dtf) + ")</FONT></TD></TR>";
        }
        // The ISN count row is omitted when the count is zero.
        if (WiRNSMain.ISNCount != 0)
        {
          statusComplete += "<TR><TD COLSPAN=\"4\"><FONT FACE=\"Verdana\" SIZE=\"2\"> There are <b>" + WiRNSMain.ISNCount + "</b> locally known ISN's.</FONT></TD></TR>";
        }
      }

      statusComplete += "<TR><TD COLSPAN=\"3\"><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Download Show Path(s):</b></FONT></TD><TD ALIGN=\"CENTER\"><FONT FACE=\"Verdana\" SIZE=\"2\"><b>GB</b></FONT></TD></TR>";
      // Row 0 holds the show paths and row 1 holds text shown in red. GetLength(1) gives the
      // number of entries in each row.
      string[,] showPaths = WiRNSMain.GetAllShowPaths();
      try
      {
        for (int i = 0; i < showPaths.GetLength(1); i++)
        {
          if (showPaths[0, i] != null && showPaths[0, i].Length > 0)
          {
            ulong don = 0;
            WiRNSMain.getDiskAvail(showPaths[0, i], out don);
            // Integer division of the free bytes by 1024 three times gives whole gigabytes; for
            // example, 53,687,091,200 bytes shows as 50.
            string diskSpace = (Convert.ToInt32((don / 1024 / 1024 / 1024))).ToString();
            statusComplete += "<TR><TD COLSPAN=\"3\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"#339900\"><b>" + showPaths[0, i] + "</b></TD><TD ALIGN=\"CENTER\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + diskSpace + "</FONT></TD></TR>";
          }
        }
      }
      catch { }
      try
      {
        for (int i = 0; i < showPaths.GetLength(1); i++)
        {
          if (showPaths[1, i] != null)
          {
            // Every non-null entry in row 1 gets its own full-width red row.
            statusComplete += "<TR><TD COLSPAN=\"4\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"red\"><b>" + showPaths[1, i] + "</b></TD></TR>";
          }
        }
      }
      catch { }
      statusComplete += AddLinkColumn(links3, 4);
      statusComplete += "</TABLE></TD></TR></TABLE>";
      // The cancel link appears only while a download thread exists and a file is downloading. The
      // last four characters of the name are removed, such as a four-character extension, and the
      // rest is hex-encoded into the show parameter.
      if (FileStuff.DownloadThread != null && FileStuff.IsFileDownloading())
      {
        string display = FileStuff.name;
        display = display.Remove((display.Length - 4), 4);
        statusComplete += "<BR><A HREF=\"/manage/CancelDownload?show=" + WiRNSMain.EncodeHex(display) + "\"><FONT FACE=\"Verdana\" SIZE=\"2\">Cancel current download</FONT></A>: " + display + "<BR />";
      }
      try
      {
        int totPend = WiRNSMain.SendPending;
        if (totPend > 0)
        {
          // The wording follows the count: 1 gives "There is 1 show request", while 3 gives "There
          // are 3 show requests".
          string pWord1 = "is", pWord2 = "";
          if (totPend > 1)
          {
            pWord1 = "are"; pWord2 = "s";
          }
          statusComplete += "<BR /><FONT FACE=\"Verdana\" SIZE=\"2\"><b>IVSTracker Notice:</b>  There " + pWord1 + " <b>" + totPend + "</b> show request" + pWord2 + " waiting.  Click <A HREF=\"/manage/DoIVSTracker\">here</A> to view.</FONT>";
        }
      }
      catch (Exception) { }
      // The IVSMagic table appears only when the configured address passes IsValidIP. Send and
      // receive progress are each fetched through ProcessIVSXML, and a section with its header row
      // is added only when the result is non-empty. Any failure just leaves that section out.
      if (WiRNSMain.IsValidIP(WiRNSMain.config.ivsmIPPort))
      {
        statusComplete += "<BR /><TABLE BORDER=1 CELLPADDING=2 CELLSPACING=0 WIDTH=\"100%\" STYLE=\"font-size:small\">";
        try
        {
          string sendProgress = ProcessIVSXML("http://" + WiRNSMain.config.ivsmIPPort + "/?xml=send_progress");
          if (sendProgress != null && sendProgress.Length > 0)
          {
            statusComplete += "<FONT FACE=\"Verdana\"><TR><TD><b><A HREF=\"http://" + WiRNSMain.config.ivsmIPPort + "/?page=send_progress\" target=\"_blank\">IVSMagic Send Status</A></b></TD><TD><b>Sent</b></TD><TD><b>Est. Complete</b></TD><TD><b>From</b></TD><TD><b>To</b></TD><TD><b>%</b></TD></TR></FONT>";
            statusComplete += sendProgress;
          }
        }
        catch (Exception) { }
        try
        {
          string recevProgress = ProcessIVSXML("http://" + WiRNSMain.config.ivsmIPPort + "/?xml=receive_progress");
          if (recevProgress != null && recevProgress.Length > 0)
          {
            statusComplete += "<FONT FACE=\"Verdana\" SIZE=\"2\"><TR><TD><b><A HREF=\"http://" + WiRNSMain.config.ivsmIPPort + "/?page=receive_progress\" target=\"_blank\">IVSMagic Receive Status</A></b></TD><TD><b>Sent</b></TD><TD><b>Est. Complete</b></TD><TD><b>From</b></TD><TD><b>To</b></TD><TD><b>%</b></TD></TR></FONT>";
            statusComplete += recevProgress;
          }
        }
        catch (Exception) { }
        statusComplete += "</TABLE>";

      }
      // A payment button form that posts a fixed encrypted value; nothing in it depends on server
      // state.
      statusComplete += "<form action=\"https://www.paypal.com/cgi-bin/webscr\" target=\"_blank\" METHOD=\"POST\">";
      statusComplete += "<input type=\"hidden\" name=\"cmd\" value=\"_s-xclick\">";
      statusComplete += "<input type=\"image\" src=\"https://www.paypal.com/en_US/i/btn/x-click-but04.gif\" border=\"0\" name=\"submit\" alt=\"Make payments with PayPal - it's fast, free and secure!\" width=\"62\" height=\"31\">";
      statusComplete += "<input type=\"hidden\" name=\"encrypted\" value=\"-----BEGIN PKCS7-----MIIHBgYJKoZIhvcNAQcEoIIG9zCCBvMCAQExggEwMIIBLAIBADCBlDCBjjELMAkGA1UEBhMCVVMxCzAJBgNVBAgTAkNBMRYwFAYDVQQHEw1Nb3VudGFpbiBWaWV3MRQwEgYDVQQKEwtQYXlQYWwgSW5jLjETMBEGA1UECxQKbGl2ZV9jZXJ0czERMA8GA1UEAxQIbGl2ZV9hcGkxHDAaBgkqhkiG9w0BCQEWDXJlQHBheXBhbC5jb20CAQAwDQYJKoZIhvcNAQEBBQAEgYC0isdjQRZuBArvhihUpaQ57Eq8cU4QzH70y9TTL1HiwjEdOYEy5fMABeFRu5dnlx3igewovOi2oDhQmGQWRvt9S1ht3ulBUIDADGCKF5NnmW1Q+C+/aqb/3D0qxj6xmBz8VnNWDqt3/N/eJpowH1zLOZDfne+ZiWti4kx3ksdUFTELMAkGBSsOAwIaBQAwgYMGCSqGSIb3DQEHATAUBggqhkiG9w0DBwQIoJwCfn/yW82AYOICpPMwm0Oo4KZj02p/uGSj8+/E0G3fx1sZXxO0PI+xO/MenJDmtCTFm2OYjZ56DCDOTV7coRge4T/xqAElTESkfQImJwnLSUru/5PA0fqf/zF7I5koAkb3D7UwgodBTaCCA4cwggODMIIC7KADAgECAgEAMA0GCSqGSIb3DQEBBQUAMIGOMQswCQYDVQQGEwJVUzELMAkGA1UECBMCQ0ExFjAUBgNVBAcTDU1vdW50YWluIFZpZXcxFDASBgNVBAoTC1BheVBhbCBJbmMuMRMwEQYDVQQLFApsaXZlX2NlcnRzMREwDwYDVQQDFAhsaXZlX2FwaTEcMBoGCSqGSIb3DQEJARYNcmVAcGF5cGFsLmNvbTAeFw0wNDAyMTMxMDEzMTVaFw0zNTAyMTMxMDEzMTVaMIGOMQswCQYDVQQGEwJVUzELMAkGA1UECBMCQ0ExFjAUBgNVBAcTDU1vdW50YWluIFZpZXcxFDASBgNVBAoTC1BheVBhbCBJbmMuMRMwEQYDVQQLFApsaXZlX2NlcnRzMREwDwYDVQQDFAhsaXZlX2FwaTEcMBoGCSqGSIb3DQEJARYNcmVAcGF5cGFsLmNvbTCBnzANBgkqhkiG9w0BAQEFAAOBjQAwgYkCgYEAwUdO3fxEzEtcnI7ZKZL412XvZPugoni7i7D7prCe0AtaHTc97CYgm7NsAtJyxNLixmhLV8pyIEaiHXWAh8fPKW+R017+EmXrr9EaquPmsVvTywAAE1PMNOKqo2kl4Gxiz9zZqIajOm1fZGWcGS0f5JQ2kBqNbvbg2/Za+GJ/qwUCAwEAAaOB7jCB6zAdBgNVHQ4EFgQUlp98u8ZvF71ZP1LXChvsENZklGswgbsGA1UdIwSBszCBsIAUlp98u8ZvF71ZP1LXChvsENZklGuhgZSkgZEwgY4xCzAJBgNVBAYTAlVTMQswCQYDVQQIEwJDQTEWMBQGA1UEBxMNTW91bnRhaW4gVmlldzEUMBIGA1UEChMLUGF5UGFsIEluYy4xEzARBgNVBAsUCmxpdmVfY2VydHMxETAPBgNVBAMUCGxpdmVfYXBpMRwwGgYJKoZIhvcNAQkBFg1yZUBwYXlwYWwuY29tggEAMAwGA1UdEwQFMAMBAf8wDQYJKoZIhvcNAQEFBQADgYEAgV86VpqAWuXvX6Oro4qJ1tYVIT5DgWpE692Ag422H7yRIr/9j/iKG4Thia/Oflx4TdL+IFJBAyPK9v6zZNZtBgPBynXb048hsP16l2vi0k5Q2JKiPDsEfBhGI+HnxLXEaUWAcVfCsQFvd2A1sxRr67ip5y2wwBelUecP3AjJ+YcxggGaMIIBlgIBATCBlDCBjjELMAkGA1UEBhMCVVMxCzAJBgNVBAgTAkNBMRYwFAYDVQQHEw1Nb3VudGF";
      statusComplete += "pbiBWaWV3MRQwEgYDVQQKEwtQYXlQYWwgSW5jLjETMBEGA1UECxQKbGl2ZV9jZXJ0czERMA8GA1UEAxQIbGl2ZV9hcGkxHDAaBgkqhkiG9w0BCQEWDXJlQHBheXBhbC5jb20CAQAwCQYFKw4DAhoFAKBdMBgGCSqGSIb3DQEJAzELBgkqhkiG9w0BBwEwHAYJKoZIhvcNAQkFMQ8XDTA0MTIyMzEzNDQxMVowIwYJKoZIhvcNAQkEMRYEFNae8Cz+dF1noFvF/QjSnMZsY4PpMA0GCSqGSIb3DQEBAQUABIGAfVCS9+s9emigRQx735UCLnzKO/fOdN+dF7954FVBihZJHK34pZcCQWumDetlYV520DnNFaQTM0V71RaO44BcZkSY/InsgZ+B+6rNQ+4mxTIDMtEzPrtviVC4x03Kr3brh9jYyzzmp9EGHFWnV37gJsixlbTfrqVqNQYQvUVc1Ls=-----END PKCS7-----\"></form>";
      statusComplete += "</DIV></BODY></HTML>";
      // The registry key is closed only after every read above has been made.
      wirnskey.Close();
      links1 = new ArrayList();
      links2 = new ArrayList();
      links3 = new ArrayList();
      // The returned string is the complete page, from the head scripts to the closing HTML tag.
      return statusComplete;
    }

  }
}
