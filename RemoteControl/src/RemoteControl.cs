/*
 * Serves a browser remote-control page and relays its button presses to replay devices over HTTP.
 * GetHTTPRequests reloads the CSV button layout into remoteConfig and returns the two paths this
 * handler answers. HandleMessage then dispatches on the path. ShowRemote builds a page with a
 * radio list of eligible replays and a button grid taken from remoteConfig, or from remoteHtml
 * when the CSV is absent. SendCode parses the submitted form and passes it to SendCodes, which
 * checks the target with IsKnownReplay, sends each code and stores the target in the registry
 * value LastRemote that ShowRemote reads to preselect a radio.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Collections;

namespace WiRNS{
	
	public class RemoteControl{

		private static int CAP_HANDLES_GET = 2;
		private static int VERSION_HANDLES_BOTH = 12;

		private static string remotefile = WiRNSMain.aPath + @"\WirnsRemote.csv";
		private static string remoteHtml = WiRNSMain.remoteHtml;
		private static SortedList replays { get { return (SortedList) WiRNSMain.replays; } }

		/// <summary>
		/// Indexed [first CSV index 0-25, second CSV index 0-10, field]. Fields 0-8 come from CSV
		/// columns 0-8. By their use in ShowRemote they are: 0 button name, 1 label, 2 background,
		/// 3 hover background, 4 pressed background, 5 text colour, 6 hover colour, 7 pressed
		/// colour and 8 accesskey.
		/// </summary>
		private string [,,] remoteConfig = new string [26,11,11];

		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_GET;
		}

		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_BOTH;
		}

		public string [] GetHTTPRequests()
		{
			string remotePage = "";
			// Every cell is reset to the "blank" marker on each call, so lines removed from the
			// CSV do not keep old buttons.
			for (int row = 0; row < 26; row++){
				for (int col = 0; col < 11; col++){
					for (int pos = 0; pos < 11; pos++){
						remoteConfig[row, col, pos] = "blank";
					}
				}
			}

			if (File.Exists(remotefile) == true){
				try{
					StreamReader sr = new StreamReader (remotefile);
					while ((remotePage = sr.ReadLine()) != null){
						// Lines starting with # and empty lines are skipped.
						if (!remotePage.StartsWith("#") && remotePage.Length > 0){
							string [] remoteRow = remotePage.Split(',');
							// CSV columns 9 and 10 give the cell. For example, a line ending
							// ",3,2" fills [3,2,0..8]. A line with fewer than 11 columns, or an
							// index past 25 or 10, throws; the exception is logged and rethrown.
							int remoteCol = System.Convert.ToInt16(remoteRow[9]);
							int remotePos = System.Convert.ToInt16(remoteRow[10]);
							for (int i = 0; i < 9; i++){
								remoteConfig[remoteCol, remotePos, i] = remoteRow[i];
							}
						}
					}
				} catch (Exception e){
					WiRNSMain.DebugLogger.Log(e.Message);
					throw e;
				}
			}

			string [] list = {"/remote/ShowRemote", "/remote/SendCode"};
			return list;
		}

		public void SetRNSIP(string rnsip)
		{
		}

		public void SetRNSPort(int rnsport)
		{
		}

		public void SetDelimeter(string delimeter)
		{
		}

		public void SetDBDSN(string dsn)
		{
		}

		public byte[] HandleMessage(string message, byte[] data)
		{

			// The first request line looks like "GET /remote/SendCode?x=y HTTP/1.1". Its second
			// token is split into the path and the query.
			string [] lines = message.Split('\n');
			string [] protocol = lines[0].Split(' ');
			string [] request = protocol[1].Split('?');

			// For POST, request is padded to two elements so index 1 exists, then replaced by the
			// body from GetPostData.
			if (lines[0].StartsWith("POST")){
				if(request.Length < 2){
					request = new string[] {request[0], System.Text.Encoding.Default.GetString(data)};
				}
				request[1] = WiRNS.Replay.HTTPClient.GetPostData(message, data);
			}

			try{
				switch (request[0]){

					case "/remote/ShowRemote":
					{
						string remotePage = WiRNSMain.wirnsStatusHeader;

						remotePage += "<HTML>\n";
						remotePage += "<title>WiRNS - Remote Control</title>";
						remotePage += "<SCRIPT LANGUAGE=\"JavaScript\">function popUp(URL) {\nday = new Date();\nid = day.getTime();\neval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=1,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=0,width=760,height=535');\");}\n</script>\n";

						//Send to manage frame if no cookie
						remotePage += "<SCRIPT LANGUAGE=\"JavaScript\">\n ";
						if (WiRNSMain.doSecurity){
							remotePage += "if (document.cookie){} else {window.location.href = \"/manage/Login\";}\n";
						}
						// Letter keys 65-90 pass through unchanged. Digits 48-57 are shifted by
						// 132 to 180-189, backspace and delete become 134, and space becomes 932.
						// For example, pressing '5' (53) clicks the element named K185.
						remotePage += "document.onkeydown = checkKeycode \nfunction checkKeycode(e) {\n var keycode; \nif (window.event) keycode = window.event.keyCode; \nelse if (e) keycode = e.which; \nif (keycode > 47 && keycode < 58) keycode = keycode + 132;\nif (keycode == 8 || keycode == 46) keycode = 134;\nif (keycode == 32) keycode = 932;\nif ((keycode > 64 && keycode < 91) || (keycode > 179 && keycode < 190) || (keycode==932) || (keycode==134)) {\nkeycode = \"K\" + keycode; window[\"document\"][\"forms\"][\"sender\"][\"elements\"][keycode].click(); \n}\n}\n</script>\n";

						remotePage += "<BODY>\n";
						//remote header
						remotePage += "<TABLE CLASS=\"pageheader\" BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR><TD><IMG SRC=\"/img/guideimage/?color=banner1&type=WiRNS\"><FONT FACE=\"Verdana\" SIZE=\"3\" WIDTH=\"99%\">Remote Control</FONT></TD></TR><TR><TD><br></TD></TR></TABLE>\n</DIV>";

						remotePage += "<form NAME=\"sender\" METHOD=\"GET\" ACTION=\"/remote/SendCode\">\r\n";
						//Replays
						
						remotePage += "<BR><BR><BR><TABLE BORDER=2 CELLPADDING=1 CELLSPACING=1 FRAME=\"BORDER\" RULES=\"NONE\" ALIGN=\"LEFT\"><TR ALIGN=\"LEFT\"><TD><FONT FACE=\"Verdana\" COLOR=\"red\" SIZE=\"1\">Replays</FONT></TD></TR>\n";
						// The first eligible replay is checked and later ones are not, except any
						// whose ip equals the stored LastRemote.
						int first = 0;
						bool screenShot = false;
						// GetValue returns "" when LastRemote is absent, so no match is possible.
						RegistryKey registryKeyConfig = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
						string LastRemote = System.Convert.ToString(registryKeyConfig.GetValue("LastRemote",""));
						registryKeyConfig.Close();
						for (int replay = 0; replay < replays.Count; replay++){
							WiRNS.Replay.ReplayType rtv = (WiRNS.Replay.ReplayType) WiRNSMain.replays.GetByIndex(replay);
							// Excludes rtvtype 4999 and 4998 and anything below 4000, disabled
							// replays and those flagged RemoteReplay.
							if (rtv.rtvtype != 4999 && rtv.rtvtype != 4998 && rtv.rtvtype >= 4000 && rtv.enabled == true && rtv.RemoteReplay == false){

								string checked1 = "CHECKED";
								first = first + 1;
								if (first > 1){
									checked1 = "";
								}
								string status = rtv.name;

								if (rtv.ip == LastRemote){
									checked1 = "CHECKED";
								}

								if (rtv.screenShot == true){
									status = "<A HREF=\"javascript:popUp('/manage/ScreenShot?ReplayIP=" + rtv.ip + "')\">" + rtv.name + "</A>";
									screenShot = true;
								}

								remotePage = remotePage + "\t<TR ALIGN=\"LEFT\"><TD><INPUT TYPE=RADIO NAME=\"replay\" VALUE=\"" + rtv.ip + "\"" + checked1 + "><FONT FACE=\"Verdana\" COLOR=\"black\" SIZE=\"1\">" + status + "</FONT><BR>\r\n";
							}
						}
						remotePage += "</TD></TR>";
						if (screenShot){
							remotePage += "<TR><TD><FONT FACE=\"Verdana\" COLOR=\"red\" SIZE=\"1\">Click on a Replay<BR>for a screenshot.</FONT></TD></TR>";
						}
						remotePage += "</TABLE>\r\n";

						remotePage += "\t<TABLE BORDER=2 CELLPADDING=1 CELLSPACING=1 FRAME=\"BORDER\" RULES=\"NONE\">\r\n";
						if (File.Exists(remotefile) == true){
							// Loops start at 1, so cells with index 0 from the CSV are never
							// drawn.
							for (int col = 1; col < 26; col++){
								remotePage += "\t\t<TR ALIGN=\"CENTER\">\r\n";

								for (int pos = 1; pos < 11; pos++){
									remotePage += "\t\t\t<TD WIDTH=\"10%\" BORDER=\"0\">\r\n";

									if (remoteConfig[col, pos, 0] != "blank"){
										string keyaccess = "";
										// The accesskey attribute is emitted only when field 8 is
										// non-empty.
										if (remoteConfig[col, pos, 8] != ""){
											keyaccess = " accesskey=\"" + remoteConfig[col, pos, 8] + "\" ";
										}
										// Submitting sends name=label in the query. The name can
										// join codes with underscores to form a macro that
										// SendCode splits.
										remotePage += "\t\t\t\t<input type=\"submit\" name=\"" + remoteConfig[col, pos, 0] + "\"" + keyaccess + " style=\" background : " + remoteConfig[col,pos,2] + "; color: " + remoteConfig[col,pos,5] + ";font-family:Verdanna; font-weight:bold; font-size:14px; width:100% \" value=\"" + remoteConfig[col, pos, 1] + "\" onMouseOver=\"this.style.background='" + remoteConfig[col,pos,3] + "'; this.style.color='" + remoteConfig[col,pos,6] + "'\" onMouseOut=\"this.style.color='" + remoteConfig[col,pos,5] + "'; this.style.background='" + remoteConfig[col,pos,2] + "'\" onMouseDown=\"this.style.color='" + remoteConfig[col,pos,7] + "'; this.style.background='" + remoteConfig[col, pos, 4] + "'\" onMouseUp=\"this.style.color='" + remoteConfig[col,pos,6] + "'; this.style.background='" + remoteConfig[col,pos,3] + "'\">\r\n";
									}
									remotePage += "\t\t\t</TD>\r\n";
								}
								
								remotePage += "\t\t</TR>\r\n";
							}
						}else{
							remotePage += remoteHtml;
						}

						//Send all keys to form
						remotePage += "\n<TR><TD COLSPAN=\"10\">";
						//Letters
						for (int Let = 65; Let < 91; Let ++){
							remotePage = remotePage + "\n<input type=\"submit\" name=\"K" + Convert.ToString(Let) + "\" style=\"display: none\">";
						}
						//Nums and special
						for (int num = 180; num < 190; num ++){
							remotePage = remotePage + "\n<input type=\"submit\" name=\"K" + Convert.ToString(num) + "\" style=\"display: none\">";
						}
						remotePage = remotePage + "\n<input type=\"submit\" name=\"K932\" style=\"display: none\">";
						remotePage = remotePage + "\n<input type=\"submit\" name=\"K134\" style=\"display: none\">";

						remotePage += "\n</TD></TR></TABLE></form></BODY>\r\n";

						string dateString = String.Format("{0:r}", DateTime.Now);

						// The no-cache headers make each visit rebuild the page, so the replay
						// list and preselection stay current.
						byte [] page = System.Text.Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\n" +
							"Server: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" +
							WiRNSMain.XUserAgent +
							"Cache-control: no-cache, no-store\r\n" +
							"Pragma: no-cache\r\n" +
							"Expires: 0\r\n" +
							"Content-Length: " + remotePage.Length + "\r\n" +
							"Content-Type: text/html\r\n" +
							"Last-Modified: " + dateString + "\r\n" +
							"Connection: close\r\n" +
							"\r\n" + 
							remotePage);

						return page;
					}
						
					case "/remote/SendCode":
					{
						// The radio "replay" must come first in the query. For example,
						// "replay=host&K65_K66=Play" splits on '=' into [replay, host&K65_K66,
						// Play]. That middle part then splits on '&' into host and K65_K66, and
						// the codes become K65 and K66.
						string [] replayArgs = request[1].Split('=');
						string [] mac = replayArgs[1].Split('&');
						string [] codes = mac[1].Split('_');
						
						SendCodes(Uri.UnescapeDataString(mac[0]), codes);
						break;
					}
				}
			}catch (Exception e){
				WiRNSMain.DebugLogger.Log("remote: " + e);
			}
			// Unknown paths, SendCode and any caught error all get a 204 reply with no body, so
			// the browser stays on the remote page.
			string NoPage = "HTTP/1.1 204 OK\r\n\r\n";
			return System.Text.Encoding.Default.GetBytes(NoPage);
		}

		/// <summary>
		/// Sends each code in order as a separate HTTP GET to the replay, then records the replay
		/// in the registry as LastRemote.
		/// </summary>
		private void SendCodes(string replay, string [] macro)
		{
			if (!IsKnownReplay(replay)){
				WiRNSMain.DebugLogger.Log("remote: unknown replay " + replay);
				return;
			}
			foreach (string code in macro)
			{
				//Strip the key prefix; space is sent as 32
				string sendcode = code;
				// A leading K is removed, so K185 is sent as 185. K932 is mapped back to 32. An
				// empty code makes Substring throw, which ends up in HandleMessage's catch.
				if (sendcode.Substring(0,1) == "K"){
					sendcode = sendcode.Substring(1,sendcode.Length - 1);
					if (sendcode == "932"){
						sendcode = "32";
					}
				}
				try {
					// A failed send is ignored so the remaining codes in the macro are still
					// tried.
					WiRNS.Replay.HTTPClient.GetAsString("http://" + replay + "/httputils-sendciomessage?cioc=" + sendcode);
				} catch {}
			}
			RegistryKey registryKeyConfig = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
			registryKeyConfig.SetValue("LastRemote", replay);
			registryKeyConfig.Close();
		}

		/// <summary>
		/// Returns true only when the value, raw or after unescaping, equals a non-empty ip of a
		/// configured replay. Null or empty input is rejected.
		/// </summary>
		private static bool IsKnownReplay(string replay)
		{
			if (replay == null || replay.Length == 0){
				return false;
			}
			string unescaped = Uri.UnescapeDataString(replay);
			for (int i = 0; i < replays.Count; i++){
				WiRNS.Replay.ReplayType rtv = (WiRNS.Replay.ReplayType) replays.GetByIndex(i);
				if (rtv.ip != null && rtv.ip.Length > 0 && (rtv.ip == replay || rtv.ip == unescaped)){
					return true;
				}
			}
			return false;
		}
	}
}
