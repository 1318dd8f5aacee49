/*
 * Answers one raw HTTP request arriving on a socket and returns the complete response as bytes,
 * for both the management web pages and a file-system and guide protocol spoken by recorder units.
 * HandleMessage first splits the request into lines, path and query, scans headers and reads
 * settings from the registry. It then decides, from the local port or from forwarding headers,
 * whether the request belongs to a configured replay unit; protocol requests for such a unit are
 * proxied, and the proxy's bytes are returned at once. Otherwise a switch on the path builds a
 * response body and sets flags (gziped, bypassWmv, noheaders, ignoreCount), and the block after
 * the switch turns those flags into one of several header styles. Large files are streamed
 * straight to the socket, and a marker string is returned instead of a reply, while
 * IsSingleFolderName screens the serial used to build a guide path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using WiRNS;
using WiRNS.Replay;
using System.Text;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web;
using System.Reflection;

namespace WiRNS
{
    public partial class ServerManagementPlugin
    {
        #region implimentation

        /// <summary>
        /// message is the request text, and data carries the raw body bytes, used for POST fields
        /// and for forwarding writefile uploads. handler is the client socket, read for its local
        /// and remote endpoints and passed on when a file is streamed. Any exception thrown
        /// anywhere in the body lands in the catch at the bottom, which logs it and returns a bare
        /// 500 status.
        /// </summary>
        public byte[] HandleMessage(string message, byte[] data, Socket handler)
        {
            // Assigned either by an early return inside a case (proxying, streaming, images) or by
            // the response-building block after the switch, and returned once at the end.
            byte[] pluginResults;
            try
            {
                string[] perLines = message.Split('\n');
                // For a request line "GET /httpfs-ls?name=x HTTP/1.1", getLines[1] is
                // "/httpfs-ls?name=x", so requestValues becomes ["/httpfs-ls", "name=x"]. Without
                // a '?' it has one element, which is why the Length > 1 tests below guard reads of
                // index 1.
                string[] getLines = perLines[0].Split(' ');
                string[] requestValues = getLines[1].Split('?');
                bool gziped = false;
                // GZIPREPLAY only records that the client accepts gzip; gziped is set later, and
                // only by the cases whose HTML may be compressed, so both flags are needed before
                // the final block compresses anything.
                bool GZIPREPLAY = false;
                string encodinghead = "";
                // Starts as the configured address and is replaced by the Host header when one is
                // present; it is passed to the index page and substituted into the search
                // description, so links follow the name the client actually used.
                string fullwirnsip = WiRNSMain.config.wirnsip;

                // Each header test is a case-insensitive substring match on the whole line, and a
                // later matching line overwrites an earlier one.
                for (int i = 0; i < perLines.Length; i++)
                {
                    if (perLines[i].ToLower().IndexOf("accept-encoding:") >= 0)
                    {
                        encodinghead = perLines[i];
                    }
                    if (perLines[i].ToLower().IndexOf("accept:") >= 0)
                    {
                        string accept = perLines[i];
                    }
                    if (perLines[i].ToLower().IndexOf("host:") >= 0)
                    {
                        // Substring(5) drops the five characters of "host:", and Trim removes both
                        // the leading space and the trailing '\r' that splitting on '\n' alone
                        // leaves behind, so "Host: box:8080\r" yields "box:8080".
                        fullwirnsip = perLines[i].Substring(5).Trim();
                    }
                }

                string feedLink = "";

                // A header such as "Accept-Encoding: gzip, deflate" sets GZIPREPLAY; when the
                // header is absent encodinghead stays empty and the flag stays false.
                if (encodinghead.ToLower().IndexOf("gzip") >= 0)
                {
                    GZIPREPLAY = true;
                }

                // Check to see if POST
                if (perLines[0].StartsWith("POST"))
                {
                    // For POST the query part is replaced by the body text from GetPostData, so
                    // rawQuery, arguments and every later reader of requestValues[1] treat form
                    // fields exactly like a GET query string.
                    string[] GetValues2 = { requestValues[0], WiRNS.Replay.HTTPClient.GetPostData(message, data) };
                    requestValues = GetValues2;
                }

                // The socket's local endpoint as "address:port"; the port part decides below which
                // replay unit, if any, the request is aimed at, and the whole text detects the
                // configuration-server endpoint.
                string IP_Port = handler.LocalEndPoint.ToString();
                bool ignoreCount = false;
                bool bypassWmv = false;
                if (message.ToLower().IndexOf("vnd.wap.wml") >= 0)
                {
                    ignoreCount = false;
                }
                // Settings are read from the configuration key under HKLM. LocalShowsReadOnly
                // defaults to "false" and goes through Convert.ToBoolean, which accepts only
                // true/false text in any case; other text throws, and the outer catch then returns
                // 500. roll set to true stops every local show deletion below.
                RegistryKey myKey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration", true);
                string upnpFriendlyName = (string)myKey.GetValue("upnpHost");
                bool roll = Convert.ToBoolean((string)myKey.GetValue("LocalShowsReadOnly", "false"));
                string skipLogon = (string)myKey.GetValue("SkipLogon", "");
                bool forDVA = false;
                // forDVA is read only when ispport is not "0"; with that port set to "0" the
                // registry setting is ignored and forDVA stays false.
                if (WiRNSMain.config.ispport != "0")
                {
                    forDVA = Convert.ToBoolean((string)myKey.GetValue("ispForDVA", "false"));
                }

                #region Determine HTTP/1.0 or 1.1
                // The version is taken from "HTTP/1.0" appearing anywhere in the message, not only
                // in the request line. It chooses the HTTP/1.0 reply style at the end and is
                // passed to the file-streaming calls.
                bool HTTP_1_1 = true;
                if (message.IndexOf("HTTP/1.0") >= 0)
                {
                    HTTP_1_1 = false;
                }
                #endregion

                #region See if its a DVArchive
                bool gotDVA = false;
                // Set by one specific x-user-agent header value, matched case-insensitively;
                // together with forDVA it changes the URLBase in the device description and
                // enables the logon skip list below.
                if (message.ToLower().IndexOf("x-user-agent: dvarchive") >= 0)
                {
                    gotDVA = true;
                }
                #endregion

                #region Set image date
                byte[] response1b = new byte[0];
                // The "r" format gives the RFC 1123 text of the current UTC time, ending in "GMT";
                // it becomes Last-Modified in the non-chunked headers, so each page appears
                // freshly modified.
                string lastMod = String.Format("{0:r}",DateTime.Now.ToUniversalTime());
                #endregion

                #region WiRNS Status String
                // weUseCfg becomes true only when the local endpoint text contains the fixed
                // loopback address and port checked below; it adds a warning banner and is passed
                // to the configuration and index builders.
                bool weUseCfg = false;
                string ip2 = "80";
                if (IP_Port.IndexOf(":") >= 0)
                {
                    // For a local endpoint "A.B.C.D:8080" (12 characters) the colon sits at index
                    // 7, so Substring(8, 12-1-7) returns the 4 characters "8080". With no colon
                    // the port defaults to "80".
                    ip2 = IP_Port.Substring(IP_Port.IndexOf(":")+1, IP_Port.Length-1-IP_Port.IndexOf(":"));
                }
                string ip1 = handler.RemoteEndPoint.ToString();
                if (ip1.IndexOf(":") >= 0)
                {
                    // Only the remote address before the first colon is kept; it is logged,
                    // compared against the skip-logon list, compared with the configured address,
                    // and passed to UpdateEvents.
                    ip1 = ip1.Substring(0, ip1.IndexOf(":"));
                }
                if (IP_Port.IndexOf("127.0.0.1:8923") >= 0)
                {
                    weUseCfg = true;
                }
                // response starts as the status header HTML, so HTML cases append to it with +=
                // while protocol cases overwrite it with a bare body.
                string response = WiRNSMain.wirnsStatusHeader;
                if (weUseCfg == true)
                {
                    response += "<font size=\"3\" color=\"yellow\">&nbsp; Warning: Accessing WiRNS using the Configuration Server limits functionality.  </font><a style=\"color: yellow; font-weight:900;text-decoration: none;\" href=\"http://" + WiRNSMain.config.wirnsip + "\">CLICK HERE</a> <font size=\"3\" color=\"yellow\">to use the full WiRNS Interface.</font>";
                }
                string defaultrip = "";
                string proxyToIP = "";
                bool useRIP = false;
                bool fwdnf = false;
                string destPort = ip2;
                // When this user-agent header is present, the request is marked for forwarding
                // (useRIP and fwdnf) whatever the lookup below finds, and an x-dest-addr line may
                // redirect which port the lookup uses.
                if (message.ToLower().IndexOf("x-user-agent: ivsmagic") >= 0)
                {
                    for (int i1p = 0; i1p < perLines.Length; i1p++)
                    {
                        //x-dest-addr:192.168.1.154:8090
                        if (perLines[i1p].ToLower().IndexOf("x-dest-addr") >= 0)
                        {
                            // Splitting on ':' turns "x-dest-addr:host:8090" into three parts; the
                            // third becomes destPort and also ip2, so the replay lookup below
                            // selects the unit by that port rather than by the local one.
                            string[] destAddr = perLines[i1p].Split(':');
                            string ip = destAddr[1].Trim();
                            destPort = destAddr[2].Trim();
                            ip2 = destPort;
                        }
                        if (perLines[i1p].ToLower().IndexOf("x-dest-serial") >= 0)
                        {
                            string[] destSerial = perLines[i1p].Split(':');
                            string serial = destSerial[1].Trim();
                        }
                    }
                    useRIP = true;
                    fwdnf = true;
                }
                // The first replay whose port string equals ip2 supplies proxyToIP (address alone)
                // and defaultrip (address:port) and sets useRIP; the comparison is plain string
                // equality, and the loop stops at the first match.
                for (int k = 0; k < WiRNSMain.replays.Count; k++)
                {
                    ReplayType rtvinfo = (ReplayType)WiRNSMain.replays.GetByIndex(k);
                    if (rtvinfo.port == ip2)
                    {
                        defaultrip = rtvinfo.ip;
                        proxyToIP = rtvinfo.ip;
                        defaultrip += ":" + rtvinfo.port;
                        string port = rtvinfo.port;
                        string adversaryNickname = rtvinfo.ivsNickname;
                        string serialNumber1 = rtvinfo.serial;
                        string adversaryName = rtvinfo.name;
                        useRIP = true;
                        break;
                    }
                }
                // Only for the recognised client with forDVA enabled: a skipLogon value of at
                // least seven characters is split on commas, and a client whose address contains
                // any entry as a substring is served locally instead of being proxied, so an entry
                // holding a network prefix covers every address in it.
                if ((gotDVA == true) && (forDVA == true))
                {
                    if (useRIP == true)
                    {
                        if (skipLogon.Length >= 7)
                        {
                            string[] skippers = skipLogon.Split(',');
                            for (int si = 0; si < skippers.Length; si++)
                            {
                                if (ip1.IndexOf(skippers[si]) >= 0)
                                {
                                    useRIP = false;
                                    break;
                                }
                            }
                        }
                    }
                }
                #endregion

                #region Setup WMV Headers
                // Default forwarding header naming this server; it is emitted only in the chunked
                // reply style, and only when sendenc is true.
                string hrfw = "X-Dest-Addr: " + WiRNSMain.config.wirnsip + "\r\n";
                string httpAddr = "http://";
                if (((fwdnf == true) || (useRIP == true)))
                {
                    hrfw = "X-Dest-Addr: " + proxyToIP + "\r\n";
                    useRIP = true;
                    if (fwdnf == true)
                    {
                        HTTP_1_1 = false;
                    }
                    httpAddr = httpAddr + proxyToIP + requestValues[0];
                    if (requestValues.Length > 1)
                    {
                        httpAddr = httpAddr + "?" + requestValues[1];
                    }
                }
                // This test runs after the forwarding setup, so when ip2 (the local port, or the
                // x-dest-addr port) equals the ISP port or the main WiRNS port, the cases below
                // never proxy, even when a header set useRIP; hrfw keeps whatever value was set
                // above.
                if ((ip2 == (WiRNSMain.config.ispport)) || (ip2 == (WiRNSMain.config.wirnsport)))
                {
                    useRIP = false;
                }
                #endregion

                // Defaults to text/plain and is replaced by cases that produce HTML or XML; it is
                // inserted into the chunked, HTTP/1.0 and default header styles but not into the
                // gzip or ignoreCount replies.
                string headermorer = "Content-Type: text/plain\r\n";
                // noheaders selects the chunked reply used by the file-system and guide protocol;
                // sendenc adds the user-agent and X-Dest-Addr lines to that reply.
                bool noheaders = false;
                bool sendenc = true;

                // rawQuery is null without a query and is what the configuration handlers receive;
                // arguments is then an empty array and ReqValues an empty string, so the parsing
                // loops simply do nothing.
                string rawQuery = requestValues.Length > 1 ? requestValues[1] : null;

                string[] arguments = requestValues.Length > 1 ? requestValues[1].Split('&') : new string[0];

                string ReqValues = requestValues.Length > 1 ? requestValues[1] : "";
                bool isISP = false;
                if (requestValues.Length > 1)
                {
                    // A query beginning "__Q_=" is decrypted into ReqValues and isISP is set, so
                    // the httpfs cases parse the decrypted text and pass isISP to GetPath, while
                    // arguments and rawQuery still hold the encrypted form.
                    if (requestValues[1].StartsWith("__Q_="))
                    {
                        ReqValues = DecryptHTTPFS(requestValues[1]);
                        String GET12 = EncryptHTTPFS(ReqValues).ToLower();
                        String newPathandQuery = String.Format("http://{0}{1}?__Q_={2}", proxyToIP, requestValues[0], GET12);
                        isISP = true;
                    }
                }
                else {
                    String newPathandQuery = String.Format("http://{0}{1}{2}", proxyToIP, requestValues[0], (requestValues.Length > 1 ? ("?" + requestValues[1]) : ""));
                }

                // Exact, case-sensitive match on the path alone; a path not listed falls to
                // default, which only logs, so the client still receives the status header page as
                // text/plain.
                switch (requestValues[0])
                {
                    case "/manage/CheckForUpdates":
                        WiRNSMain.CheckForUpdates(false);
                        headermorer = "Content-Type: text/html\r\n";
                        // response is replaced rather than appended, and the meta refresh sends
                        // the browser back to /manage/index after two seconds.
                        response = "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/index\"><SCRIPT language=JavaScript>contentTop();</SCRIPT><BR><FONT FACE=\"Verdana\" SIZE=\"2\"> WiRNS is checking for updates.  If updates are found, WiRNS will be stopped briefly and restarted.</FONT></HTML>";
                        break;

                    case "/manage/Downgrade":
                        headermorer = "Content-Type: text/html\r\n";
                        // The downgrade handler receives the raw query, which is null when the URL
                        // has none, and its HTML is appended after the status header.
                        response += DowngradeWiRNS(rawQuery);                        
                        break;

                    case "/manage/RestartWirns":
                        // The restart is requested before the page text is built, so the reply is
                        // produced only after the restart call has returned.
                        WiRNSMain.RestartWirns();
                        headermorer = "Content-Type: text/html\r\n";
                        response += "</DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT>";
                        response += "<FONT FACE=\"Verdana\" SIZE=\"2\">WiRNS is restarting...</FONT>";
                        break;

                    case "/manage/RestartWirnsServer":
                        WiRNSMain.RestartWirnsServer();
                        headermorer = "Content-Type: text/html\r\n";
                        response += "</DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT>";
                        response += "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">WiRNS Server is restarting.</FONT><BR>";
                        break;

                    case "/manage/RestartConfigServer":
                        WiRNSMain.RestartConfigServer();
                        headermorer = "Content-Type: text/html\r\n";
                        response += "</DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT>";
                        response += "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Configuration Server is restarting.</FONT>";
                        break;

                    case "/manage/ViewLogFile":

                        headermorer = "Content-Type: text/html\r\n";
                        // All four paths sit directly in aPath; the .tmp files are copies that
                        // this case reads and deletes again.
                        string logfile = WiRNSMain.aPath + "\\wirns.log";
                        string logfile2 = WiRNSMain.aPath + "\\wirns.debug.log";
                        string logfileTmp = WiRNSMain.aPath + "\\wirns.log.tmp";
                        string logfileTmp2 = WiRNSMain.aPath + "\\wirns.debug.log.tmp";
                        string s = null;

                        response += "<html><title>WiRNS - View WiRNS Log</title></DIV>";
                        response += "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";

                        try
                        {
                            // File.Copy without an overwrite flag throws when the target exists,
                            // so any leftover .tmp is deleted first; reading the copy means this
                            // reader never opens the live log. If wirns.log is missing, opening
                            // the .tmp throws and the catch adds a notice instead of the log.
                            if (File.Exists(logfileTmp))
                            {
                                File.Delete(logfileTmp);
                            }
                            if (File.Exists(logfile))
                            {
                                File.Copy(logfile, logfileTmp);
                            }
                            FileStream fs = new FileStream(logfileTmp, FileMode.Open, FileAccess.Read);
                            StreamReader r = new StreamReader(fs);
                            feedLink = "";
                            if (WiRNSMain.doRSS == true)
                            {
                                feedLink = "<a href=\"/RSS/Log\" target=\"_blank\"><IMG SRC=\"/img/guideimage/?color=rss&type=feed\" border=0 alt=\"WiRNS Log Feed.\"/></a>";
                            }
                            response = response + "<FONT FACE=\"Verdana\" SIZE=\"2\"><b>WiRNS Log</b></FONT> " + feedLink + "<BR>";
                            // Each line is HTML-encoded before "<BR>" is added, so markup inside
                            // log text is shown as text rather than rendered.
                            while ((s = r.ReadLine()) != null)
                            {
                                response = response + HttpUtility.HtmlEncode(s) + "<BR>";
                            }
                            r.Close();
                            r.Dispose();
                            fs.Close();
                            fs.Dispose();
                        }
                        catch (Exception e)
                        {
                            response += "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Unable to view wirns.log at this time.  Please try again in a few seconds.</FONT>";
                        }

                        // The debug section appears only when wirns.debug.log exists, and its
                        // lines are printed only when the copy is non-empty. Both temp files are
                        // removed inside this block, so when the debug log is absent the
                        // wirns.log.tmp copy stays until the next view deletes it before copying.
                        if (File.Exists(logfile2))
                        {
                            try
                            {
                                if (File.Exists(logfileTmp2))
                                {
                                    File.Delete(logfileTmp2);
                                }
                                if (File.Exists(logfile2))
                                {
                                    File.Copy(logfile2, logfileTmp2);
                                }
                                if (new FileInfo(logfileTmp2).Length > 0)
                                {
                                    FileStream fs = new FileStream(logfileTmp2, FileMode.Open, FileAccess.Read);
                                    StreamReader r = new StreamReader(fs);
                                    response = response + "<BR><FONT FACE=\"Verdana\" SIZE=\"2\"><b>WiRNS Debug Log</b></FONT><BR>";
                                    while ((s = r.ReadLine()) != null)
                                    {
                                        response = response + HttpUtility.HtmlEncode(s) + "<BR>";
                                    }
                                    r.Close();
                                    r.Dispose();
                                    fs.Close();
                                    fs.Dispose();
                                }
                                response += "</html>";
                                if (File.Exists(logfileTmp))
                                {
                                    File.Delete(logfileTmp);
                                }
                                if (File.Exists(logfileTmp2))
                                {
                                    File.Delete(logfileTmp2);
                                }
                            }
                            catch (Exception e)
                            {
                                response += "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Unable to view wirns.debug.log at this time.  Please try again in a few seconds.</FONT>";
                            }
                        }
                        // Compression is enabled for this page only when the client accepted gzip;
                        // the other HTML cases below repeat the same two-flag pattern.
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/ViewBackupLogFiles":
                        feedLink = "";
                        headermorer = "Content-Type: text/html\r\n";
                        response += "<html><title>WiRNS - View Backup WiRNS Logs</title></DIV>";
                        response += "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
                        // With a query the case shows a single backup log chosen by its name
                        // argument; without one it lists all backup logs in a table.
                        if (requestValues.Length > 1)
                        {
                            string passedName = "";
                            for (int i = 0; i < arguments.Length; i++)
                            {
                                string[] keyval = arguments[i].Split('=');
                                switch (keyval[0])
                                {
                                    case "name":
                                        if ((keyval[1] != null) && (keyval[1] != ""))
                                        {
                                            // "name=log.A" gives passedName "wirns.log.A.txt"; an
                                            // empty value leaves passedName as "" and produces the
                                            // missing-name message below.
                                            passedName = "wirns." + keyval[1] + ".txt";
                                        }
                                        break;
                                }
                            }
                            // The name is used only when it contains neither '/' nor '\\', so it
                            // refers to a file directly inside aPath; any other name gets the
                            // invalid-name message and no file is opened.
                            if ((passedName != "") && (passedName.Contains("/") == false) && (passedName.Contains("\\") == false))
                            {
                                string backupLogfile = WiRNSMain.aPath + "\\" + passedName;
                                string backup_s = null;

                                response = response +
                                    "<FONT FACE=\"Verdana\" SIZE=\"2\"><b>WiRNS Backup Log: " + passedName + "</b></FONT> " + feedLink + "<BR>";

                                try
                                {
                                    FileStream fs = new FileStream(backupLogfile, FileMode.Open, FileAccess.Read);
                                    StreamReader r = new StreamReader(fs);
                                    while ((backup_s = r.ReadLine()) != null)
                                    {
                                        response = response + HttpUtility.HtmlEncode(backup_s) + "<BR>";
                                    }
                                    r.Close();
                                    r.Dispose();
                                    fs.Close();
                                    fs.Dispose();
                                }
                                catch (Exception e)
                                {
                                    response += "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Unable to view " + passedName + " at this time.  Please try again in a few seconds.</FONT>";
                                }
                            }
                            else
                            {
                                response += "<FONT FACE=\"Verdana\" SIZE=\"2\"><b>WiRNS Backup Logs</b></FONT> " + feedLink + "<BR>";
                                if (passedName == "")
                                {
                                    response += "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Missing backup log file name.</FONT>";
                                }
                                else
                                {
                                    response += "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Invalid backup log file name.</FONT>";
                                }
                            }
                            if (GZIPREPLAY == true)
                            {
                                gziped = true;
                            }
                        }
                        else
                        {
                            try
                            {

                                response += "<FONT FACE=\"Verdana\" SIZE=\"2\"><b>WiRNS Backup Logs</b></FONT> " + feedLink + "<BR>";
                                bool noFiles = true;
                                DirectoryInfo di = new DirectoryInfo(WiRNSMain.aPath);
                                if (di.Exists)
                                {
                                    // The pattern matches both plain and debug backups; the
                                    // StartsWith tests put them into two SortedLists keyed by file
                                    // name, so each column is listed in name order, and any other
                                    // match is ignored. A duplicate key makes Add throw, which the
                                    // empty catch skips.
                                    FileInfo[] arrfis = di.GetFiles("wirns.*log.*.txt");
                                    if (arrfis.Length > 0)
                                    {
                                        SortedList wirnslogs = new SortedList();
                                        SortedList wirnsdebugs = new SortedList();
                                        for (int i = 0; i < arrfis.Length; i++)
                                        {
                                            try
                                            {
                                                if (arrfis[i].Name.StartsWith("wirns.log."))
                                                {
                                                    wirnslogs.Add(arrfis[i].Name, arrfis[i]);
                                                }
                                                else if (arrfis[i].Name.StartsWith("wirns.debug.log."))
                                                {
                                                    wirnsdebugs.Add(arrfis[i].Name, arrfis[i]);
                                                }
                                            }
                                            catch { }
                                        }
                                        // Rows run to the longer list, and row i pairs the i-th
                                        // entry of each list: three plain logs and one debug log
                                        // give three rows, with the debug cells blank in rows two
                                        // and three.
                                        int length = Math.Max(wirnslogs.Count, wirnsdebugs.Count);
                                        if (length > 0)
                                        {
                                            // We will show it
                                            response += "\n<BR><TABLE CELLPADDING=1 CELLSPACING=1 BORDER=1>";
                                            response += "\n<TR style=\"color: white; font-weight: bold; background-color:#29414A;\"><TD>" +
                                                        "Log File</TD><TD>Date</TD><TD>Size</TD><TD>debug.log File</TD><TD>Date</TD><TD>Size</TD></TR>";
                                            noFiles = false;
                                            string rowStyle = "darkrow";
                                            for (int i = 0; i < length; i++)
                                            {
                                                // 0 wirns.log.06.06.2010_19-22-49.txt
                                                // 0 wirns.debug.log.06.06.2010_19-22-49.txt
                                                string logName = "";
                                                // Cells start empty so a column with no entry for
                                                // this row renders empty links and blank date and
                                                // size cells.
                                                string logLink = "";
                                                string logDate = "";
                                                string logSize = "";
                                                string dbgLogName = "";
                                                string dbgLogLink = "";
                                                string dbgLogDate = "";
                                                string dbgLogSize = "";

                                                if (i < wirnslogs.Count)
                                                {
                                                    FileInfo fi = (FileInfo)wirnslogs.GetByIndex(i);
                                                    logName = fi.Name;
                                                    // For "wirns.log.A.txt" (15 characters),
                                                    // Substring(6, 5) removes the 6-character "wirns."
                                                    // prefix and 4-character ".txt" suffix, giving
                                                    // "log.A", which the single-log view above turns
                                                    // back into "wirns.log.A.txt".
                                                    logLink = "/manage/ViewBackupLogFiles?name=" + logName.Substring(6, logName.Length - 10);
                                                    logDate = fi.CreationTime.ToString("G", WiRNSMain.dtf);
                                                    // Sizes use integer division with binary units and
                                                    // truncate: 5,000,000 bytes shows as "4MB" and 1,500
                                                    // bytes as "1KB", while under 1024 bytes the bare
                                                    // number is shown with no unit.
                                                    if (fi.Length >= 1073741824)
                                                    {
                                                        logSize = (fi.Length / 1073741824) + "GB";
                                                    }
                                                    else if (fi.Length >= 1048576)
                                                    {
                                                        logSize = (fi.Length / 1048576) + "MB";
                                                    }
                                                    else if (fi.Length >= 1024)
                                                    {
                                                        logSize = (fi.Length / 1024) + "KB";
                                                    }
                                                    else
                                                    {
                                                        logSize = "" + fi.Length;
                                                    }
                                                }
                                                if (i < wirnsdebugs.Count)
                                                {
                                                    // The debug column is built the same way and links
                                                    // to the same single-log view, since its name also
                                                    // round-trips through the prefix and suffix.
                                                    FileInfo fi2 = (FileInfo)wirnsdebugs.GetByIndex(i);
                                                    dbgLogName = fi2.Name;
                                                    dbgLogLink = "/manage/ViewBackupLogFiles?name=" + dbgLogName.Substring(6, dbgLogName.Length - 10);
                                                    dbgLogDate = fi2.CreationTime.ToString("G", WiRNSMain.dtf);
                                                    if (fi2.Length >= 1073741824)
                                                    {
                                                        dbgLogSize = (fi2.Length / 1073741824) + "GB";
                                                    }
                                                    else if (fi2.Length >= 1048576)
                                                    {
                                                        dbgLogSize = (fi2.Length / 1048576) + "MB";
                                                    }
                                                    else if (fi2.Length >= 1024)
                                                    {
                                                        dbgLogSize = (fi2.Length / 1024) + "KB";
                                                    }
                                                    else
                                                    {
                                                        dbgLogSize = "" + fi2.Length;
                                                    }
                                                }
                                                response += "\n<TR CLASS=\"" + rowStyle + "\" STYLE=\"font-size: 10pt;font-family: verdana;\">" +
                                                        "<TD><a href=\"" + logLink + "\">" + logName + "</a></TD><TD>" + logDate + "</TD><TD>" + logSize + "</TD>" +
                                                        "<TD><a href=\"" + dbgLogLink + "\">" + dbgLogName + "</a></TD><TD>" + dbgLogDate + "</TD><TD>" + dbgLogSize + "</TD>" +
                                                        "</TR>\n";
                                                // Row classes alternate, starting with darkrow for
                                                // the first row.
                                                if (rowStyle == "lightrow")
                                                {
                                                    rowStyle = "darkrow";
                                                }
                                                else
                                                {
                                                    rowStyle = "lightrow";
                                                }
                                            }
                                            response += "</TABLE>";
                                        }
                                    }
                                }
                                // noFiles stays true when aPath does not exist, when nothing
                                // matches the pattern, or when no match starts with either
                                // expected prefix.
                                if (noFiles == true)
                                {
                                    response += "No backup logs exist at this time.";
                                }
                            }
                            catch (Exception e)
                            {
                                response += "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Unable to obtain backup log files at this time.  Please try again in a few seconds.</FONT>";
                            }
                        }
                        response += "</html>";
                        break;

                    case "/manage/RestartServers":
                        // Nothing is set on response here, so the reply is the bare status header
                        // sent as text/plain.
                        WiRNSMain.RestartServers();
                        break;

                    case "/manage/ConfigureWirns":
                        headermorer = "Content-Type: text/html\r\n";
                        // The "<!--SLIDER-->" placeholder inside the status header is swapped for
                        // the slider script before the form is appended; only this case and
                        // ConfigureIVS do this.
                        response = response.Replace("<!--SLIDER-->", WiRNSMain.sliderJavascript);
                        response += UpdateWirnsConfiguration(rawQuery, weUseCfg);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/ConfigureDataDirect":
                        headermorer = "Content-Type: text/html\r\n";
                        response += UpdateDataDirectConfiguration(rawQuery, weUseCfg);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/ConfigureReplays":
                        headermorer = "Content-Type: text/html\r\n";
                        response += UpdateReplaysConfiguration(rawQuery, weUseCfg);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/ConfigurePPV":
                        headermorer = "Content-Type: text/html\r\n";
                        response += UpdatePPVConfiguration(rawQuery);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/ConfigureUpdater":
                        headermorer = "Content-Type: text/html\r\n";
                        response += UpdateUpdaterConfiguration(rawQuery);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/Favorites":
                        headermorer = "Content-Type: text/html\r\n";
                        response += FavoritesConfiguration(rawQuery);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/Recordings":
                        // When the handler's text contains "HTTP/1.1 204 OK" it is already a
                        // complete response and is sent unchanged through bypassWmv; otherwise it
                        // is wrapped as an HTML page after the status header.
                        string resp = UpdateJitRecords(rawQuery);
                        if (resp.IndexOf("HTTP/1.1 204 OK") >= 0)
                        {
                            response = resp;
                            bypassWmv = true;
                        }
                        else
                        {
                            headermorer = "Content-Type: text/html\r\n";
                            response += resp;
                        }
                        break;

                    case "/manage/ConfigVLC":
                        headermorer = "Content-Type: text/html\r\n";
                        response += UpdateVLCConfiguration(rawQuery);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/DeleteDNRA":
                        // Uses the same handler as Recordings but always sends its output
                        // unchanged, with no headers added here.
                        response = UpdateJitRecords(rawQuery);
                        bypassWmv = true;
                        break;

                    case "/manage/ConfigureEmail":
                        headermorer = "Content-Type: text/html\r\n";
                        response += UpdateEmailConfiguration(rawQuery);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/ConfigureIVS":
                        headermorer = "Content-Type: text/html\r\n";
                        response = response.Replace("<!--SLIDER-->", WiRNSMain.sliderJavascript);
                        response += UpdateIVSConfiguration(rawQuery, weUseCfg);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/ConfigureEvents":
                        headermorer = "Content-Type: text/html\r\n";
                        // The events page also receives the client address ip1 along with the raw
                        // query.
                        response += UpdateEvents(rawQuery, ip1);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/ConfigureProxy":
                        headermorer = "Content-Type: text/html\r\n";
                        response += UpdateProxyConfiguration(rawQuery);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/ConfigurePage":
                        headermorer = "Content-Type: text/html\r\n";
                        response += UpdatePageConfiguration(rawQuery);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/manage/ConfigurePaths":
                        headermorer = "Content-Type: text/html\r\n";
                        response += UpdateShowPathConfiguration(rawQuery);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;
                    case "/manage/PickerPopup":
                        // The reply carries its own status line and content type, so bypassWmv
                        // sends it as is.
                        response = "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n\r\n" + WiRNSMain.pickerPopup;
                        bypassWmv = true;
                        break;

                    case "/manage/GuideUpdate":
                        headermorer = "Content-Type: text/html\r\n";
                        // While a guide update is running the case breaks early, leaving the
                        // status header page as HTML; otherwise it logs the manual start, runs
                        // UpdateGuide and prefixes a two-second refresh to the index.
                        if (WiRNSMain.wirnsBusy == true)
                        {
                            break;
                        }
                        WiRNSMain.WiRNSLogger.Log("Guide update manually initiated.");
                        response = "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/index\">" + UpdateGuide();
                        break;

                    case "/Device_Descr.xml":
                        // Builds the device description XML served when this server answers
                        // locally; the string is discarded when the request is forwarded.
                        string xmlText = "<?xml version=\"1.0\"?>\n\n";
                        xmlText += "\n";
                        xmlText += "<root xmlns=\"urn:schemas-upnp-org:device-1-0\">\n";
                        xmlText += "<specVersion>\n";
                        xmlText += "  <major>1</major>\n";
                        xmlText += "  <minor>0</minor>\n";
                        xmlText += "</specVersion>\n";
                        // With the recognised client and forDVA both true, URLBase carries the ISP
                        // port, so that client's follow-up requests go to that port; otherwise the
                        // bare configured address is used.
                        if ((gotDVA == true) && (forDVA != false))
                        {
                            xmlText += "<URLBase>http://" + WiRNSMain.config.wirnsip + ":" + WiRNSMain.config.ispport + "/</URLBase>\n";
                        }
                        else
                        {
                            xmlText += "<URLBase>http://" + WiRNSMain.config.wirnsip + "/</URLBase>\n";
                        }
                        xmlText += "<device>\n";
                        xmlText += "  <deviceType>urn:replaytv-com:device:ReplayDevice:1</deviceType>\n";
                        xmlText += "  <friendlyName>" + upnpFriendlyName + "</friendlyName>\n";
                        // One of two fixed model descriptions is chosen by whether the configured
                        // serial number starts with "RTV5".
                        if (WiRNSMain.config.serialNumber.StartsWith("RTV5"))
                        {
                            xmlText += "  <modelDescription>ReplayTV 5000 Digital Video Recorder</modelDescription>\n";
                            xmlText += "  <modelName>ReplayTV 5000</modelName>\n";
                        }
                        else
                        {
                            xmlText += "  <modelDescription>ReplayTV 4000 Digital Video Recorder</modelDescription>\n";
                            xmlText += "  <modelName>ReplayTV 4000</modelName>\n";
                        }
                        xmlText += "  <modelNumber>4998</modelNumber>\n";
                        xmlText += "  <modelURL>http://www.sonicblue.com</modelURL>\n";
                        xmlText += "  <manufacturer>SONICblue Incorporated</manufacturer>\n";
                        xmlText += "  <manufacturerURL>http://www.sonicblue.com</manufacturerURL>\n";
                        xmlText += "  <serialNumber>" + WiRNSMain.config.serialNumber + "</serialNumber>\n";
                        xmlText += "  <UDN> uuid:" + WiRNSMain.config.uuid + " </UDN>\n";
                        xmlText += "  <UPC>None</UPC>\n";
                        xmlText += "</device>\n";
                        xmlText += "</root>\n";
                        xmlText += "\n";
                        xmlText += "\n";
                        // When proxying, the forwarded unit's own description is returned directly
                        // in place of the built XML.
                        if (useRIP == true)
                        {
                            pluginResults = WiRNS.Replay.HTTPClient.ProxyRequest(message, true, proxyToIP, false);
                            return pluginResults;
                        }
                        else
                        {
                            response = xmlText;
                            headermorer = "Content-Type: text/xml\r\n";
                            // Served through the chunked reply style as text/xml.
                            noheaders = true;
                            sendenc = true;
                        }
                        break;

                    case "/httpfs-volinfo":
                        // Proxied requests return the proxy's bytes directly; if ProxyRequest
                        // throws, ReqValues is logged and a bare 500 status is returned instead of
                        // the outer catch's.
                        if (useRIP == true)
                        {
                            try
                            {
                                pluginResults = WiRNS.Replay.HTTPClient.ProxyRequest(message, true, proxyToIP, false);
                            }
                            catch
                            {
                                WiRNSMain.DebugLogger.Log("httpfs-volinfo(): ReqValues: " + ReqValues);
                                pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
                            }
                            return pluginResults;
                        }
                        else
                        {
                            #region Device Directory Size Functions
                            // The default GetPath is replaced for each "name" argument, so with
                            // repeated names the last one wins; isISP is passed so the path is
                            // interpreted for the encrypted-query form.
                            GetPath dirInfo = new GetPath();
                            foreach (string passChk1 in ReqValues.Split('&'))
                            {
                                string[] reqFor = passChk1.Split('=');
                                switch (reqFor[0])
                                {
                                    case "name":
                                        dirInfo = new GetPath(reqFor[1], isISP);
                                        break;
                                }
                            }

                            response = "";

                            // Capacity and usage are summed over the distinct drives that hold
                            // existing show paths; paths that do not exist, or whose drive cannot
                            // be found, are skipped.
                            if (dirInfo.directory == "video")
                            {
                                ulong everyDriveCap = 0;
                                ulong everyDriveInUse = 0;

                                string m_DriveLettersCap = "";

                                string[] fShowPaths = WiRNSMain.GetShowPaths();

                                for (int shp = 0; shp < fShowPaths.Length; shp++)
                                {
                                    if (System.IO.Directory.Exists(fShowPaths[shp]) == true)
                                    {
                                        string sDrive = WiRNSMain.getPathDrive(fShowPaths[shp]);
                                        if (sDrive == null)
                                        {
                                            continue;
                                        }
                                        // Drive letters are upper-cased and stored as "C:"-style
                                        // tokens in m_DriveLettersCap; a later path on a drive
                                        // already present is found by IndexOf and skipped. Paths
                                        // on C, D and C give "C:D:", and only two drives are
                                        // summed.
                                        sDrive = sDrive.ToUpper() + ":";
                                        if (m_DriveLettersCap.IndexOf(sDrive) < 0)
                                        {
                                            ulong driveSize = 0;
                                            ulong driveInUse = 0;
                                            WiRNSMain.getDiskSize(fShowPaths[shp], ref driveSize, ref driveInUse);
                                            m_DriveLettersCap += sDrive;
                                            everyDriveCap += driveSize;
                                            everyDriveInUse += driveInUse;
                                        }
                                    }
                                }
                                // PadLeft(8, '0') only widens short numbers: 123 becomes
                                // "00000123", while any value with eight or more digits is left
                                // unchanged. The reply is "0" followed by cap= and inuse= lines.
                                String everyDriveCapS = (everyDriveCap).ToString().PadLeft(8, Convert.ToChar("0"));
                                String everyDriveInUseS = (everyDriveInUse).ToString().PadLeft(8, Convert.ToChar("0"));
                                response = "0\n";
                                response = response + "cap=" + everyDriveCapS + "\n";
                                response = response + "inuse=" + everyDriveInUseS + "\n";
                            }
                            else if (dirInfo.directory == "photo")
                            {
                                // 512 << 20 is 536,870,912, already nine digits, so padding leaves
                                // it as is; the in-use value 0 becomes "00000000".
                                String everyDriveCapS = ("" + (512 << 20)).PadLeft(8, Convert.ToChar("0"));
                                String everyDriveInUseS = ("" + 0).PadLeft(8, Convert.ToChar("0"));
                                response = "0\n";
                                response = response + "cap=" + everyDriveCapS + "\n";
                                response = response + "inuse=" + everyDriveInUseS + "\n";
                            }
                            else if (dirInfo.directory == "/")
                            {
                                // The root and any other non-empty name get fixed status lines
                                // instead of sizes; an empty directory leaves response as "", and
                                // the chunked reply then carries only its closing chunk.
                                response = "8082000a\n";
                            }
                            else if (dirInfo.directory.Length > 0)
                            {
                                response = "80820005\n";
                            }
                            noheaders = true;
                            sendenc = true;
                            #endregion
                        }
                        break;

                    case "/httpfs-fstat":
                        if (useRIP == true)
                        {
                            try
                            {
                                pluginResults = WiRNS.Replay.HTTPClient.ProxyRequest(message, true, proxyToIP, false);
                            }
                            catch
                            {
                                WiRNSMain.DebugLogger.Log("httpfs-fstat(): ReqValues: " + ReqValues);
                                pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
                            }
                            return pluginResults;
                        }
                        else
                        {
                            #region Device Directory Size Functions
                            GetPath fileName3 = new GetPath();
                            foreach (string passChk1 in ReqValues.Split('&'))
                            {
                                string[] reqFor = passChk1.Split('=');
                                switch (reqFor[0])
                                {
                                    case "name":
                                        fileName3 = new GetPath(reqFor[1], isISP);
                                        break;
                                }
                            }

                            response = "";

                            if (fileName3.directory == "video")
                            {
                                // A video entry with a showID reports the file; without one the
                                // video folder is described as a directory with size -1.
                                if (fileName3.showID != "")
                                {
                                    try
                                    {
                                        FileInfo pwFileInfo = new FileInfo(fileName3.fileName);
                                        long fileSize2 = pwFileInfo.Length;
                                        // check to see if this is a real file or a weird stub thing
                                        FileStream pwFile2 = new FileStream(fileName3.fileName, FileMode.Open, FileAccess.Read);
                                        // Up to 32 bytes are read and decoded; when that text
                                        // starts with eight '0' characters the size reported is 9
                                        // bytes smaller than the size on disk. A shorter read
                                        // leaves the rest of buff as zero bytes.
                                        byte[] buff = new byte[32];
                                        pwFile2.Read(buff, 0, buff.Length);
                                        if (Encoding.Default.GetString(buff).StartsWith("00000000"))
                                        {
                                            fileSize2 -= 9;
                                        }
                                        pwFile2.Flush();
                                        pwFile2.Close();
                                        pwFile2 = null;
                                        // ctime is milliseconds since 1970 from the UTC creation
                                        // time: a file created one second after the epoch gives
                                        // 10,000,000 ticks, and dividing by 10,000 ticks per
                                        // millisecond yields 1000.
                                        DateTime dtOrigin = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                                        TimeSpan tsTimeSpan = new TimeSpan(File.GetCreationTimeUtc(fileName3.fileName).Ticks - dtOrigin.Ticks);
                                        long newDate = Convert.ToInt64(tsTimeSpan.Ticks / TimeSpan.TicksPerMillisecond);
                                        response = "0\ntype=f\nsize=" + fileSize2 + "\nctime=" + newDate + "\nperm=rw\n";
                                    }
                                    catch
                                    {
                                        // Any failure to stat, open or read the file yields this
                                        // fixed status line instead of stats.
                                        response = "80820005\n";
                                    }
                                }
                                else
                                {
                                    response = "0\ntype=d\nsize=-1\nctime=0\nperm=rw\n";
                                }
                            }
                            else if (fileName3.directory == "photo")
                            {
                                response = "0\ntype=d\nsize=-1\nctime=0\nperm=rw\n";
                            }
                            else if (fileName3.directory == "/")
                            {
                                response = "0\ntype=d\n";
                            }
                            else if (fileName3.directory.Length > 0)
                            {
                                response = "80820005\n";
                            }
                            noheaders = true;
                            sendenc = true;
                            #endregion
                        }
                        break;

                    case "/httpfs-readfile":
                        if (useRIP == true)
                        {
                            pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
                            return pluginResults;
                        }
                        else
                        {
                            #region Send Show File 
                            // pos is parsed with Int64.Parse, so a non-numeric value throws to the
                            // outer catch and the client gets 500.
                            long reqPos5 = 0;
                            GetPath reqFile = new GetPath();
                            response = "";

                            foreach (string passChk1 in ReqValues.Split('&'))
                            {
                                string[] reqFor = passChk1.Split('=');
                                switch (reqFor[0])
                                {
                                    case "pos":
                                        reqPos5 = Int64.Parse(reqFor[1]);
                                        break;
                                    case "name":
                                        reqFile = new GetPath(reqFor[1], isISP);
                                        break;
                                }
                            }

                            // The log line is written only when the client is not the configured
                            // address, reads from position 0 and asks for an mpg file, so resumed
                            // reads and this server's own requests do not repeat it.
                            if ((ip1 != WiRNSMain.config.wirnsip) && (reqPos5 == 0) && (reqFile.fileType == "mpg"))
                            {
                                WiRNSMain.WiRNSLogger.Log("[INFO] " + ip1 + " is requesting show: " + WiRNSMain.GetShowName(reqFile.showID));
                            }

                            if (reqFile.directory == "video")
                            {
                                if (reqFile.showID != "")
                                {
                                    try
                                    {
                                        // SendFile writes the file from reqPos5 directly onto the
                                        // client socket, so the "DO_NOT_SEND" bytes are returned
                                        // instead of a reply. If SendFile throws, control falls
                                        // through to an error status in the normal chunked reply.
                                        SendFile(reqFile.fileName, reqPos5, handler, HTTP_1_1);
                                        pluginResults = Encoding.Default.GetBytes("DO_NOT_SEND");
                                        return pluginResults;
                                    }
                                    catch
                                    {
                                        response = "80820005\n";
                                    }
                                }
                                else
                                {
                                    response = "80820007\n";
                                }
                            }
                            else if (reqFile.directory == "photo")
                            {
                                response = "80820007\n";
                            }
                            else if (reqFile.directory == "/")
                            {
                                response = "8082000a\n";
                            }
                            else if (reqFile.directory.Length > 0)
                            {
                                response = "80820005\n";
                            }
                            noheaders = true;
                            sendenc = true;
                            #endregion
                        }
                        break;

                    case "/httpfs-ls":
                        if (useRIP == true)
                        {
                            pluginResults = WiRNS.Replay.HTTPClient.ProxyRequest(message, true, proxyToIP, false);
                            return pluginResults;
                        }
                        else
                        {
                            #region httpfs-ls
                            GetPath directory = new GetPath();

                            foreach (string passChk1 in ReqValues.Split('&'))
                            {
                                string[] reqFor = passChk1.Split('=');
                                switch (reqFor[0])
                                {
                                    case "name":
                                        directory = new GetPath(reqFor[1], isISP);
                                        break;
                                }
                            }

                            response = "";

                            // The video folder lists shows from HTTPFSls only when no showID was
                            // given; the root lists Photo, and adds Video only when the request
                            // came with the encrypted "__Q_=" query.
                            if (directory.directory == "video")
                            {
                                response = "0\n";
                                if (directory.showID == "")
                                {
                                    response = response + WiRNSMain.HTTPFSls();
                                }
                            }
                            else if (directory.directory == "photo")
                            {
                                response = "0\n";
                            }
                            else if (directory.directory == "/")
                            {
                                response = "0\n";
                                response = response + "Photo\n";
                                if (isISP == true)
                                {
                                    response = response + "Video\n";
                                }
                            }
                            else if (directory.directory.Length > 0)
                            {
                                response = "80820005\n";
                            }
                            noheaders = true;
                            sendenc = true;
                            #endregion
                        }
                        break;

                    case "/http_replay_guide-delete_show":
                        #region http_replay_guide-delete_show
                        if (useRIP == true)
                        {
                            pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
                            return pluginResults;
                        }
                        else
                        {
                            // The failure line is the default. Ids arrive in hex and are stored as
                            // decimal text, so "show_id=1a" becomes "26", and a non-hex value
                            // throws to the outer catch.
                            response = "80820024\n";
                            string channel_id3 = "";
                            string show_id3 = "";
                            string serial_no3 = "";
                            for (int i = 0; i < arguments.Length; i++)
                            {
                                string[] keyval = arguments[i].Split('=');
                                switch (keyval[0])
                                {
                                    case "show_id":
                                        int showid2 = Convert.ToInt32(keyval[1], 16);
                                        show_id3 = showid2.ToString();
                                        break;
                                    case "channel_id":
                                        int channelid2 = Convert.ToInt32(keyval[1], 16);
                                        channel_id3 = channelid2.ToString();
                                        break;
                                    case "serial_no":
                                        serial_no3 = keyval[1];
                                        break;
                                }
                            }

                            // Deletion is attempted only when the show is not currently being sent
                            // and roll is false; a show being sent gets its own status line, while
                            // a read-only setting or a failed delete leaves the default.
                            if (IsShowSending(show_id3, serial_no3) == false)
                            {
                                if (roll == false)
                                {
                                    if (DeleteShow(show_id3))
                                    {
                                        response = "00000000\n";
                                    }
                                }
                            }
                            else
                            {
                                response = "94780008\n";
                            }

                            noheaders = true;
                        }
                        #endregion
                        break;

                    case "/httpfs-rm":
                        if (useRIP == true)
                        {
                            pluginResults = WiRNS.Replay.HTTPClient.ProxyRequest(message, true, proxyToIP, false);
                            return pluginResults;
                        }
                        else
                        {
                            #region httpfs-rm
                            string channel_id2 = "";
                            string show_id2 = "";
                            for (int i = 0; i < arguments.Length; i++)
                            {
                                string[] keyval = arguments[i].Split('=');
                                switch (keyval[0])
                                {
                                    case "show_id":
                                        int showid = Convert.ToInt32(keyval[1], 16);
                                        show_id2 = showid.ToString();
                                        break;
                                    case "channel_id":
                                        int channelid = Convert.ToInt32(keyval[1], 16);
                                        channel_id2 = channelid.ToString();
                                        break;
                                    case "serial_no":
                                        string serial2 = keyval[1];
                                        break;
                                }
                            }

                            // Up to three delete attempts are made, and Thread.Sleep(1000) runs
                            // after every attempt including a successful one, so success takes at
                            // least one second and failure about three. bfn is looked up before
                            // any attempt and used in both log lines.
                            if (roll == false)
                            {
                                int tries = 0;
                                bool deleted = false;
                                string bfn = WiRNSMain.GetRealFileName(show_id2);
                                while ((tries < 3) && (deleted == false))
                                {
                                    deleted = DeleteShow(show_id2);
                                    tries++;
                                    Thread.Sleep(1000);
                                }
                                if (deleted == true)
                                {
                                    response = "00000000\n";
                                    WiRNSMain.WiRNSLogger.Log("The show, " + bfn + ", has been deleted.");
                                }
                                else
                                {
                                    response = "80820024\n";
                                    WiRNSMain.WiRNSLogger.Log("The show, " + bfn + ", could not be deleted.");
                                }
                            }
                            else
                            {
                                // With local shows read-only, the failure line is returned without
                                // touching the file.
                                response = "80820024\n";
                            }

                            noheaders = true;
                            #endregion
                        }
                        break;
                    case "/http_replay_guide-get_snapshot":
                        if (useRIP == true)
                        {
                            pluginResults = WiRNS.Replay.HTTPClient.ProxyRequest(message, true, proxyToIP, false);
                            return pluginResults;
                        }
                        else
                        {
                            #region replay_guides
                            // guide_file_name is parsed as Int64 and compared below with the
                            // guide's timestamp; serial defaults to "all" when the query does not
                            // name one.
                            long filename = 0;
                            string serial = "all";
                            foreach (string passChk1 in arguments)
                            {
                                string[] reqFor = passChk1.Split('=');
                                switch (reqFor[0])
                                {
                                    case "guide_file_name":
                                        filename = Convert.ToInt64(reqFor[1]);
                                        break;
                                    case "serial_no":
                                        serial = reqFor[1];
                                        break;
                                }
                            }

                            string guidePath = WiRNSMain.aPath + "\\" + serial + "\\guide.dat";
                            // When serial is not a single folder name, or names a folder without
                            // guide.dat other than "all", the configured serial's folder is tried,
                            // then "all". For example, serial "X" with no X\guide.dat falls back
                            // to the configured serial's guide, or to all\guide.dat if that is
                            // missing too.
                            if (!IsSingleFolderName(serial) || (!File.Exists(guidePath) && serial != "all"))
                            {
                                guidePath = WiRNSMain.aPath + "\\" + WiRNSMain.config.serialNumber + "\\guide.dat";
                                if (!File.Exists(guidePath))
                                {
                                    guidePath = WiRNSMain.aPath + "\\all\\guide.dat";
                                }
                            }
                            bool boxGuideUpToDate = true;

                            string guideBackupPath = guidePath + ".bak";
                            long unixT = 0;
                            // The .bak file's write time is preferred over guide.dat's; any
                            // failure leaves unixT at 0, which marks the unit's guide as out of
                            // date.
                            try
                            {
                                if (File.Exists(guideBackupPath))
                                {
                                    unixT = WiRNSMain.UnixTime(File.GetLastWriteTimeUtc(guideBackupPath));
                                }
                                else if (File.Exists(guidePath))
                                {
                                    unixT = WiRNSMain.UnixTime(File.GetLastWriteTimeUtc(guidePath));
                                }
                            }
                            catch (Exception e)
                            {
                            }

                            // The unit's guide counts as current only when a timestamp was found,
                            // it equals the sent guide_file_name, and the query does not contain
                            // "guide_file_name=0&": a unit sending 1000 against a file stamp of
                            // 1000 gets "upToDate", while a stamp of 1200 makes the file be sent.
                            if ((unixT == 0) || (unixT != filename) || (requestValues[1].IndexOf("guide_file_name=0&") >= 0))
                            {
                                boxGuideUpToDate = false;
                            }
                            WiRNSMain.CheckFileInUse(guidePath);
                            if ((File.Exists(guidePath)) && (boxGuideUpToDate == false))
                            {
                                if (unixT == 0)
                                {
                                    // When no timestamp could be read, the current time is used as
                                    // the name sent along with the file.
                                    unixT = WiRNSMain.UnixTime(DateTime.UtcNow);
                                }
                                // SendChunkFile writes the guide to the socket itself, so only the
                                // "DO_NOT_SEND" marker is returned.
                                SendChunkFile(guidePath, unixT, handler, HTTP_1_1);
                                pluginResults = Encoding.Default.GetBytes("DO_NOT_SEND");
                                return pluginResults;
                            }
                            else if (File.Exists(guidePath) && boxGuideUpToDate == true)
                            {
                                response = "00000000\n";
                                response += "guide_file_name=upToDate\n";
                                noheaders = true;
                                sendenc = true;
                            }
                            else
                            {
                                // Without any guide file, the reply embeds WiRNSMain.ReplayGuide
                                // between the attachment markers; FileLength is its character
                                // count, and both name fields carry the current Unix time.
                                response = "00000000\n";
                                unixT = WiRNSMain.UnixTime(DateTime.UtcNow);
                                response = response + "guide_file_name=" + unixT + "\n";
                                response = response + "RemoteFileName=" + unixT + "\n";
                                string replayGuide = WiRNSMain.ReplayGuide;
                                response = response + "FileLength=" + replayGuide.Length + "\n";
                                response += "#####ATTACHED_FILE_START#####";
                                response += replayGuide;
                                response += "#####ATTACHED_FILE_END#####";
                                noheaders = true;
                                sendenc = true;
                            }
                            #endregion
                        }
                        break;

                    case "/http_replay_guide-is_show_in_use":
                        if (useRIP == true)
                        {
                            pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
                            return pluginResults;
                        }
                        else
                        {
                            #region is_show_in_use
                            // ip_1 receives the decimal show id and channelid1 the serial number,
                            // and IsShowSending decides between 0x1 and 0x0.
                            response = "00000000\n";
                            string ip_1 = "";
                            string channelid1 = "";
                            foreach (string passChk1 in arguments)
                            {
                                string[] reqFor = passChk1.Split('=');
                                switch (reqFor[0])
                                {
                                    case "show_id":
                                        int showid1 = Convert.ToInt32(reqFor[1], 16);
                                        ip_1 = showid1.ToString();
                                        break;
                                    case "serial_no":
                                        channelid1 = reqFor[1];
                                        break;
                                }
                            }

                            if (IsShowSending(ip_1, channelid1))
                            {
                                response += "show_in_use=0x1\n";
                            }
                            else
                            {
                                response += "show_in_use=0x0\n";
                            }
                            noheaders = true;
                            sendenc = true;
                            #endregion
                        }
                        break;

                    case "/http_replay_guide-get_play_position":
                        if (useRIP == true)
                        {
                            pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
                            return pluginResults;
                        }
                        else
                        {
                            // Play position is always reported as 0 when served locally.
                            response = "00000000\n";
                            response += "gop_pos=0x0\n";
                            noheaders = true;
                            sendenc = true;
                        }
                        break;

                    case "/http_replay_guide-release_show":
                        #region release_show
                        if (useRIP == true)
                        {
                            pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
                            return pluginResults;
                        }
                        else
                        {
                            string idCheck = "";
                            string transLeft = "";
                            
                            for (int i = 0; i < arguments.Length; i++)
                            {
                                string[] keyval = arguments[i].Split('=');
                                switch (keyval[0])
                                {
                                    case "show_id":
                                        int showid = Convert.ToInt32(keyval[1], 16);
                                        idCheck = showid.ToString();
                                        break;
                                    case "serial_no":
                                        transLeft = keyval[1];
                                        break;
                                }
                            }

                            // A release succeeds only when IsShowSending says the show is not
                            // being sent.
                            if (IsShowSending(idCheck, transLeft))
                            {
                                response = "94780008\n";
                            }
                            else
                            {
                                response = "00000000\n";
                            }

                            noheaders = true;
                        }
                        #endregion
                        break;

                    case "/http_replay_guide-change_record_options":
                        #region change_record_options
                        if (useRIP == true)
                        {
                            pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
                            return pluginResults;
                        }
                        else
                        {
                            // Served locally, record option changes always get this fixed status
                            // line.
                            response = "94780004\n";
                            noheaders = true;
                        }
                        #endregion
                        break;

                    case "/http_replay_guide-get_record_slots":
                        #region get_record_slots
                        if (useRIP == true)
                        {
                            pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
                            return pluginResults;
                        }
                        else
                        {
                            // Served locally, zero record slots are reported.
                            response = "00000000\n";
                            response += "n_slots=0x0\n";
                            noheaders = true;
                            sendenc = true;
                        }
                        #endregion
                        break;

                    case "/http_replay_guide-record_show":
                        #region record_show
                        if (useRIP == true)
                        {
                            pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
                            return pluginResults;
                        }
                        else
                        {
                            // Served locally, recording requests always get this fixed status
                            // line.
                            response = "94780004\n";
                            noheaders = true;
                        }
                        #endregion
                        break;

                    case "/http_replay_guide-get_manual_record_slots":
                        #region get_manual_record_slots
                        if (useRIP == true)
                        {
                            pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
                            return pluginResults;
                        }
                        else
                        {
                            response = "00000000\n";
                            response += "n_slots=0x0\n";
                            noheaders = true;
                            sendenc = true;
                        }
                        #endregion
                        break;

                    case "/httpfs-mkdir":
                        if (useRIP == true)
                        {
                            // This proxy call passes HTTP_1_1 as its last argument, while the
                            // other proxied cases pass false.
                            pluginResults = WiRNS.Replay.HTTPClient.ProxyRequest(message, true, proxyToIP, HTTP_1_1);
                            return pluginResults;
                        }
                        else
                        {
                            // The local reply for mkdir, mv, cp, sendciomessage, create and
                            // writefile is the same fixed status line.
                            response = "80820024\n";
                            noheaders = true;
                            sendenc = true;
                        }
                        break;

                    case "/httpfs-mv":
                        if (useRIP == true)
                        {
                            pluginResults = WiRNS.Replay.HTTPClient.ProxyRequest(message, true, proxyToIP, false);
                            return pluginResults;
                        }
                        else
                        {
                            response = "80820024\n";
                            noheaders = true;
                            sendenc = true;
                        }
                        break;

                    case "/httpfs-cp":
                        if (useRIP == true)
                        {
                            pluginResults = WiRNS.Replay.HTTPClient.ProxyRequest(message, true, proxyToIP, false);
                            return pluginResults;
                        }
                        else
                        {
                            response = "80820024\n";
                            noheaders = true;
                            sendenc = true;
                        }
                        break;

                    case "/httputils-sendciomessage":
                        if (useRIP == true)
                        {
                            pluginResults = WiRNS.Replay.HTTPClient.ProxyRequest(message, true, proxyToIP, false);
                            return pluginResults;
                        }
                        else
                        {
                            response = "80820024\n";
                            noheaders = true;
                            sendenc = true;
                        }
                        break;

                    case "/httpfs-create":
                        if (useRIP == true)
                        {
                            pluginResults = WiRNS.Replay.HTTPClient.ProxyRequest(message, true, proxyToIP, false);
                            return pluginResults;
                        }
                        else
                        {
                            response = "80820024\n";
                            noheaders = true;
                            sendenc = true;
                        }
                        break;

                    case "/httpfs-writefile":
                        if (useRIP == true)
                        {
                            // This overload also forwards the raw body bytes, so uploaded file
                            // content reaches the unit.
                            pluginResults = WiRNS.Replay.HTTPClient.ProxyRequest(message, data, true, proxyToIP, false);
                            return pluginResults;
                        }
                        else
                        {
                            response = "80820024\n";
                            noheaders = true;
                            sendenc = true;
                        }
                        break;

                    case "/manage/CancelDownload":
                        string showcancel = "";
                        // The show value is passed through DecodeHex; the cancel, the IDLE status
                        // and isDownloading = false happen even when no show argument was given,
                        // with an empty name.
                        if (requestValues[1] != null)
                        {
                            foreach (string passChk2 in requestValues[1].Split('&'))
                            {
                                string[] reqFor2 = passChk2.Split('=');
                                switch (reqFor2[0])
                                {
                                    case "show":
                                        showcancel = WiRNSMain.DecodeHex(reqFor2[1]);
                                        break;
                                }
                            }
                        }
                        FileStuff.CancelThread(showcancel);
                        WiRNSMain.SetStatus("IDLE", false);
                        WiRNSMain.isDownloading = false;
                        headermorer = "Content-Type: text/html\r\n";
                        response = "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/index\"><FONT FACE=\"Verdana\" SIZE=\"1\">Download Canceled...</FONT></HTML>";
                        break;

                    case "/manage/RotateLogs":
                        WiRNSMain.RotateLog();
                        headermorer = "Content-Type: text/html\r\n";
                        response = "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/index\"><FONT FACE=\"Verdana\" SIZE=\"1\">wirns.log and wirns.debug.log rotated...</FONT></HTML>";
                        break;

                    case "/manage/ForceNetConnects":
                        // A new NetConnect is created on each request and stored in the class
                        // field myNetConnect, replacing the previous reference before ConnectAll
                        // runs.
                        myNetConnect = new WiRNS.Replay.NetConnect();
                        myNetConnect.ConnectAll();
                        headermorer = "Content-Type: text/html\r\n";
                        response = "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/index\"><FONT FACE=\"Verdana\" SIZE=\"1\">Forced Net Connect(s) initiated...</FONT></HTML>";
                        break;

                    case "/manage/BackupRegistry":
                        BackupRegistry();
                        headermorer = "Content-Type: text/html\r\n";
                        response = "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/index\"><FONT FACE=\"Verdana\" SIZE=\"2\">WiRNS Registry data backed up to WiRNS.reg</FONT></HTML>";
                        break;

                    case "/manage/BackupDatabase":
                        WiRNSMain.BackupDatabase();
                        headermorer = "Content-Type: text/html\r\n";
                        response = "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/index\"><FONT FACE=\"Verdana\" SIZE=\"2\">Database Backed Up...</FONT></HTML>";
                        break;

                    case "/manage/RestoreDatabase":
                        headermorer = "Content-Type: text/html\r\n";
                        response += RestoreDatabase(rawQuery);
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }
                        break;

                    case "/images/":
                        // The header text ends with a blank line; the image bytes from DoImage are
                        // then copied into the last bits.Length bytes of the grown array, right
                        // after the header, and the result is returned without going through the
                        // final block.
                        response1b = Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" + WiRNSMain.XUserAgent + "Cache-control: no-cache, no-store\r\nPragma: no-cache\r\nExpires: 0\r\nLast-Modified: " + lastMod + "\r\nConnection: close\r\n\r\n");
                        byte[] bits = DoImage(rawQuery);
                        response1b = GrowArray(response1b, bits.Length);
                        Array.Copy(bits, 0, response1b, response1b.Length - bits.Length, bits.Length);
                        pluginResults = response1b;
                        return pluginResults;

                    case "/manage/index":
                        headermorer = "Content-Type: text/html\r\n";
                        // The index page is built with the configuration-server flag and the
                        // Host-derived address, then the "<!--RSS-->" placeholder is filled below.
                        response += DoIndex(weUseCfg, fullwirnsip);
                        if (ignoreCount == true)
                        {
                            response = WiRNSMain.WapIndex;
                        }
                        if (GZIPREPLAY == true)
                        {
                            gziped = true;
                        }

                        feedLink = "";

                        // One guide feed link is added per replay, plus an all-replays link when
                        // there is more than one replay.
                        for (int i = 0; i < WiRNSMain.replays.Count; i++)
                        {
                            ReplayType rt = (ReplayType)WiRNSMain.replays.GetByIndex(i);
                            feedLink = feedLink + "\n<link rel=\"alternate\" type=\"application/rss+xml\" title=\"Replay Guide for " +
                                    rt.name + "\" href=\"/RSS/ReplayGuide?serial=" + rt.serial + "\" />";
                        }
                        if (WiRNSMain.replays.Count > 1)
                        {
                            feedLink = feedLink + "<link rel=\"alternate\" type=\"application/rss+xml\" title=\"Replay Guide for All Replays\" href=\"/RSS/ReplayGuide\" />";
                        }

                        // Count of 4998/4999 (TV5k doesn't support todo feed)
                        int not4998count = 0;

                        for (int i = 0; i < WiRNSMain.replays.Count; i++)
                        {
                            ReplayType rt = (ReplayType)WiRNSMain.replays.GetByIndex(i);
                            if ((rt.rtvtype != 4998) && (rt.rtvtype != 4999))
                            {
                                feedLink = feedLink + "\n<link rel=\"alternate\" type=\"application/rss+xml\" title=\"ToDo for " +
                                    rt.name + "\" href=\"/RSS/ToDo?serial=" + rt.serial + "\" />";
                                not4998count += 1;
                            }
                        }

                        if (not4998count > 1)
                        {
                            feedLink = feedLink + "\n<link rel=\"alternate\" type=\"application/rss+xml\" title=\"ToDo for All\" href=\"/RSS/ToDo\" />";
                        }

                        // The transfer, log, JIT log and error feeds are added every time, then
                        // all collected link tags replace the placeholder.
                        feedLink = feedLink + "\n<link rel=\"alternate\" type=\"application/rss+xml\" title=\"IVSTracker transfers\" href=\"/RSS/IVS\" />";


                        feedLink = feedLink + "\n<link rel=\"alternate\" type=\"application/rss+xml\" title=\"WiRNS Log\" href=\"/RSS/Log\" />";
                        feedLink = feedLink + "\n<link rel=\"alternate\" type=\"application/rss+xml\" title=\"WiRNS JIT Log\" href=\"/RSS/JITLog\" />";
                        feedLink = feedLink + "\n<link rel=\"alternate\" type=\"application/rss+xml\" title=\"WiRNS Errors\" href=\"/RSS/ErrorLog\" />";

                        response = response.Replace("<!--RSS-->", feedLink);
                        break;

                    case "/manage/wirnsxml/":
                        bypassWmv = true;
                        // The search description template gets the Host-derived address in place
                        // of "--HOST--" and is sent through bypassWmv with no headers added here.
                        response = WiRNSMain.OpenSearch.Replace("--HOST--", fullwirnsip);
                        break;

                    default:
                        // The unknown path is logged with the client address; the reply is still
                        // the status header.
                        WiRNSMain.DebugLogger.Log("ServerManagement: Unknown request: " + requestValues[0] + " from: " + ip1);
                        break;
                }

                // The first matching flag wins, in the order ignoreCount, bypassWmv, gziped,
                // noheaders, HTTP/1.0, then the default HTTP/1.1 reply.
                if (ignoreCount == true)
                {
                    pluginResults =
                        Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\nCache-control: no-cache, no-store\r\nPragma: no-cache\r\nExpires: 0\r\n" +
                                              "Last-Modified: " + lastMod + "\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n" +
                                              response);
                }
                else if (bypassWmv == true)
                {
                    pluginResults = Encoding.Default.GetBytes(response);
                }
                else if (gziped == true)
                {
                    // Content-Length is the compressed byte count, and header and body are joined
                    // by growing the header array and copying the compressed bytes into its tail.
                    byte[] gzipData = WiRNSMain.GZip(response);
                    string hrs = "HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" + WiRNSMain.XUserAgent + "Cache-control: no-cache, no-store\r\n" +
                                              "Pragma: no-cache\r\nExpires: 0\r\nContent-Length: " + gzipData.Length + "\r\n" +
                                              "Content-Type: text/html\r\nContent-Encoding: gzip\r\nLast-Modified: " + lastMod + "\r\nConnection: close\r\n\r\n";
                    byte[] gzipHeader = Encoding.Default.GetBytes(hrs);
                    gzipHeader = GrowArray(gzipHeader, gzipData.Length);
                    Array.Copy(gzipData, 0, gzipHeader, gzipHeader.Length - gzipData.Length, gzipData.Length);
                    pluginResults =  gzipHeader;
                }
                else if (noheaders == true)
                {
                    // The chunked body is a size line from getPaddedHex(response.Length), the
                    // body, then "\r\n0\r\n\r\n" as the closing zero-length chunk; an empty
                    // response sends only "0\r\n\r\n". The Date and Server values are fixed, and
                    // sendenc adds the user-agent and hrfw lines.
                    string msglen = getPaddedHex(response.Length) + "\r\n";
                    string msgfin = "\r\n0\r\n\r\n";
                    if (response.Length == 0)
                    {
                        msglen = "";
                        msgfin = "0\r\n\r\n";
                    }
                    pluginResults =
                        Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nDate: Thu, 01 Jan 1970 04:36:49 GMT\r\n" + ((sendenc == true) ? (WiRNSMain.XUserAgent + hrfw) : "") +
                                              "Server: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\nTransfer-Encoding: chunked\r\n" + headermorer +
                                              "Connection: close\r\nExpires: Thu, 01 Jan 1970 04:36:49 GMT\r\nLast-Modified: Thu, 01 Jan 1970 04:36:49 GMT\r\nCache-Control: no-cache\r\nPragma: no-cache\r\n\r\n" +
                                              msglen + response + msgfin);

                }
                else if (HTTP_1_1 == false)
                {
                    // Used when the request mentioned HTTP/1.0 or a forwarding header set fwdnf;
                    // Content-Length is response.Length.
                    pluginResults =
                        Encoding.Default.GetBytes("HTTP/1.0 200 OK\r\nDate: Thu, 01 Jan 1970 04:36:49 GMT\r\n" + "Server: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\n" +
                                              "Content-Length: " + response.Length + "\r\n" +
                                              headermorer +
                                              "Connection: close\r\nExpires: Thu, 01 Jan 1970 04:36:49 GMT\r\nLast-Modified: Thu, 01 Jan 1970 04:36:49 GMT\r\nCache-Control: no-cache\r\nPragma: no-cache\r\n\r\n" +
                                              response);
                }
                else
                {
                    // The default reply carries Content-Length, the chosen content type and
                    // lastMod as Last-Modified.
                    pluginResults =
                        Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" + WiRNSMain.XUserAgent + "Cache-control: no-cache, no-store\r\n" +
                                              "Pragma: no-cache\r\nExpires: 0\r\nContent-Length: " + response.Length + "\r\n" +
                                              headermorer +
                                              "Last-Modified: " + lastMod + "\r\nConnection: close\r\n\r\n" +
                                              response);
                }
            }
            catch (Exception e)
            {
                // The exception, its stack trace and the whole request text are logged before the
                // bare 500 status is returned.
                WiRNSMain.DebugLogger.Log("EX: " + e.Message + "\n" + e.StackTrace);
                WiRNSMain.DebugLogger.Log("URI: " + message);
                pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
            }
            return pluginResults;
        }

        /// <summary>
        /// Returns false for a non-empty name made only of dots, such as "." or "..", and for any
        /// name containing a character from Path.GetInvalidFileNameChars, which includes both path
        /// separators; so "all" passes, while ".." and "a\\b" fail. An empty name passes both tests
        /// and returns true.
        /// </summary>
        private static bool IsSingleFolderName(string name)
        {
            if (name.Length > 0 && name.Trim('.').Length == 0)
            {
                return false;
            }
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
        #endregion
    }
}
