/*
 * Parses the request line of a raw HTTP message, takes its fields from the URL's query or, for a
 * POST, from the body, and dispatches on the path to the page method that builds the answer. Most
 * page methods return an HTML fragment that is appended to the status header and wrapped by Reply
 * in a 200 header block. A result that already begins with "HTTP/" goes out unchanged, and a few
 * paths return their bytes directly. GetValue and GetInt read fields from the raw query without
 * URL-decoding, so each page decodes where it needs to. Any exception becomes a bare 500 reply,
 * with the message logged.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using Microsoft.Win32;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// The host's entry: each request under one of GetHTTPRequests' paths comes here and goes to
	/// the page that answers it; the bytes returned are the whole reply.
	/// </summary>
	public partial class GuideServerPlugin
	{
		private bool secondaryWeb = false;

		/// <summary>
		/// Returns the whole reply as bytes. The screenshot path writes its file to handler itself
		/// and returns the marker "DO_NOT_SEND" in place of a reply.
		/// </summary>
		public byte[] HandleMessage(string message, byte[] data, Socket handler)
		{
			byte[] pluginResults;
			try
			{
				// For "GET /manage/ReplayGuide?x=1 HTTP/1.1", getLines[1] is
				// "/manage/ReplayGuide?x=1" and requestValues becomes ["/manage/ReplayGuide",
				// "x=1"]. A request line without a space throws here and ends as the 500 reply.
				string[] perLines = message.Split('\n');
				string[] getLines = perLines[0].Split(' ');
				string[] requestValues = getLines[1].Split('?');
				if (perLines[0].StartsWith("POST"))
				{
					// For a POST, the URL's own query is replaced by the form body, so links and
					// forms both reach the page through rawQuery.
					string[] GetValues2 = { requestValues[0], HTTPClient.GetPostData(message, data) };
					requestValues = GetValues2;
				}
				// With no '?', rawQuery is null, and GetValue then finds no fields, so every
				// default applies.
				string rawQuery = requestValues.Length > 1 ? requestValues[1] : null;
				// Only a request line that names HTTP/1.0 counts as 1.0; a missing version counts
				// as 1.1.
				bool http11 = getLines.Length < 3 || !getLines[2].StartsWith("HTTP/1.0");
				string remoteIP = ((IPEndPoint)handler.RemoteEndPoint).Address.ToString();
				// True for loopback or for the configured wirnsip. RDDNSLookup shows a unit's
				// address only when this is true, and the replay show pages also receive it.
				bool localIP = IPAddress.IsLoopback(((IPEndPoint)handler.RemoteEndPoint).Address) || remoteIP == WiRNSMain.config.wirnsip;
				// Cases that append with += get this header in front; cases that assign with =
				// return a whole page or a raw HTTP reply without it.
				string response = WiRNSMain.wirnsStatusHeader;
				string extraHeaders = "";

				switch (requestValues[0])
				{
					case "/img/guideimage/":
						// The image gets no Content-Type header, only the common headers.
						return Reply(DoImage(rawQuery), "");
					case "/favicon.ico":
						// ReadBytes(8192) takes at most 8192 bytes of the resource.
						using (System.IO.BinaryReader favicon = new System.IO.BinaryReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("GuideServerPlugin.References.favicon.ico")))
							return Reply(favicon.ReadBytes(8192), "Content-Type: image/x-icon\r\n");
					case "/manage/GuideServer":
						response += DoGuideServer();
						break;
					case "/manage/ToDoListFull":
					case "/manage/ToDoListCompact":
					case "/manage/ToDoListConflict":
						RegistryKey todoKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
						todoKey.SetValue("CompactToDo", (requestValues[0] == "/manage/ToDoListCompact").ToString().ToLower());
						todoKey.SetValue("ConflictToDo", (requestValues[0] == "/manage/ToDoListConflict").ToString().ToLower());
						todoKey.Close();
						response += DoToDo(GetInt(rawQuery, "days", todoDur));
						break;
					case "/manage/ToDoList":
						response += DoToDo(GetInt(rawQuery, "days", todoDur));
						break;
					case "/manage/ToDoEmail":
						response = DoToDo(GetInt(rawQuery, "days", todoDur), true);
						break;
					case "/manage/RecordingSchedule":
						response += DoRecordingSchedule();
						break;
					case "/manage/ReplayGuide":
						response += DoReplayGuide(rawQuery);
						break;
					case "/manage/ShowSearch":
						response = DoShowSearch(rawQuery);
						break;
					case "/manage/DoShowSearch":
						response += DoServeShowSearch();
						break;
					case "/manage/SlotRequest":
						response = SlotRequest(rawQuery);
						break;
					case "/manage/DoSlotRecord":
						response = DoSlotRecord(rawQuery);
						break;
					case "/manage/ManageReplayShow":
						response = ManageReplayShow(rawQuery, localIP);
						break;
					case "/manage/ReplayGuideShow":
						response = ReplayGuideShow(rawQuery, localIP);
						break;
					case "/manage/UpdateHider":
						CynerexHider(rawQuery);
						// This reply starts with "HTTP/", so it goes out raw and has no body.
						response = "HTTP/1.1 204 OK\r\n\r\n";
						break;
					case "/manage/RddnsLookup":
						response += RDDNSLookup(rawQuery, localIP, true);
						break;
					case "/manage/CurrentRecording":
						response += DoWhatsUp(null);
						break;
					case "/manage/CurrentRecording2":
						response = DoWhatsUp(rawQuery);
						break;
					case "/manage/IVSTracker":
						response = DoIVSTracker();
						break;
					case "/manage/EmailTracker":
						response = DoEmailTracker();
						break;
					case "/manage/DoIVSTracker":
						response += DisplayIVSTracker();
						break;
					case "/GetShowData":
						response = SendShowData(GetValue(rawQuery, "serialnumber"), GetValue(rawQuery, "showid"));
						break;
					case "/manage/Photos":
						response += DoPhotos(rawQuery, remoteIP);
						break;
					case "/manage/GetWiRNSlist":
						response = GetLocalFileList(GetValue(rawQuery, "dir"), GetInt(rawQuery, "size", 20));
						break;
					case "/manage/GetReplayList":
						response = GetReplayFileList(GetValue(rawQuery, "ip"), GetValue(rawQuery, "folder"), GetInt(rawQuery, "size", 20));
						break;
					case "/manage/ChangeReplay":
						response = GetReplayFolders(GetValue(rawQuery, "ip"), "/Photo");
						break;
					case "/manage/Shows":
						response += ManageShows(rawQuery);
						break;
					case "/manage/ChangeFolder":
						response = GetShowList(HttpUtility.UrlDecode(GetValue(rawQuery, "folder")), GetValue(rawQuery, "id"), GetInt(rawQuery, "size", 20));
						break;
					case "/manage/Queue":
						response += ManageQueue();
						break;
					case "/manage/JITlist":
						response += DisplayJITlist(rawQuery);
						break;
					case "/manage/AddToDNRA":
						response = UpdateJitMatchRecord(rawQuery);
						break;
					case "/manage/ScreenShot":
						string shotIP = HttpUtility.HtmlAttributeEncode(GetValue(rawQuery, "ReplayIP"));
						response = "<HTML><title>Screen shot: " + shotIP + "</title><BODY><IMG SRC=\"/manage/GetScreenShot?ReplayIP=" + shotIP + "\"></BODY></HTML>";
						break;
					case "/manage/GetScreenShot":
						string replayIP = GetValue(rawQuery, "ReplayIP");
						GetScreenShot(replayIP, true, http11);
						SendFile(replayIP + ".jpg", 0, handler, http11);
						// The file has already been written to the socket, so only the marker is
						// returned.
						return Encoding.Default.GetBytes("DO_NOT_SEND");
					case "/replayShow.mpg":
						byte[] show = PlayShow(rawQuery);
						// When PlayShow returns null, the client gets a 404.
						return show ?? Encoding.Default.GetBytes("HTTP/1.1 404 Not Found\r\nConnection: close\r\n\r\n");
					case "/manage/ReplayGuideUpdate":
						WiRNSMain.GetGuideInfo(true);
						response += "</DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT><BR><FONT FACE=\"Verdana\" SIZE=\"2\">The Replay Guides are being refreshed.</FONT>";
						break;
					case "/manage/RecordingGuideUpdate":
					case "/manage/ReplayGuideRefresh":
					case "/manage/RecordingScheduleRefresh":
						RefreshReplay(GetValue(rawQuery, "replay"));
						// Each of the three refresh paths sends the browser back to its matching
						// page after the unit is refreshed.
						response = Redirect(requestValues[0] == "/manage/RecordingGuideUpdate" ? "/manage/CurrentRecording"
							: requestValues[0] == "/manage/ReplayGuideRefresh" ? "/manage/ReplayGuide" : "/manage/RecordingSchedule");
						break;
					case "/manage/RebuildToDo":
					case "/manage/ToDoRefresh":
						WiRNSMain.UpdateToDo();
						response = Redirect("/manage/ToDoList");
						break;
					case "/manage/Login":
						response = Login(rawQuery, ref extraHeaders);
						break;
					default:
						WiRNSMain.DebugLogger.Log("GuideServer: Unknown request: " + requestValues[0] + " from: " + remoteIP);
						// An unknown path is logged with the client's address and gets a 404
						// without HTML.
						return Encoding.Default.GetBytes("HTTP/1.1 404 Not Found\r\nConnection: close\r\n\r\n");
				}
				// Complete replies, such as the 204 above, are sent byte for byte.
				if (response.StartsWith("HTTP/"))
					return Encoding.Default.GetBytes(response);
				// extraHeaders is set only by Login, which adds its Set-Cookie line here.
				pluginResults = Reply(Encoding.Default.GetBytes(response), "Content-Type: text/html\r\n" + extraHeaders);
			}
			catch (Exception e)
			{
				WiRNSMain.DebugLogger.Log("EX: " + e.Message + "\n" + e.StackTrace);
				WiRNSMain.DebugLogger.Log("URI: " + message);
				pluginResults = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
			}
			return pluginResults;
		}

		/// <summary>
		/// The body behind the headers this server sends with its pages (and, with no content
		/// type, its images).
		/// </summary>
		private static byte[] Reply(byte[] body, string headers)
		{
			// Builds the header text first. Content-Length counts the body's bytes, and
			// Last-Modified uses the "r" (RFC 1123) format in UTC. XUserAgent is inserted
			// verbatim, so when it is not empty it must end in CRLF to keep the headers apart.
			byte[] reply = Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" + WiRNSMain.XUserAgent + "Cache-control: no-cache, no-store\r\n" +
				"Pragma: no-cache\r\nExpires: 0\r\nContent-Length: " + body.Length + "\r\n" + headers +
				"Last-Modified: " + String.Format("{0:r}", DateTime.Now.ToUniversalTime()) + "\r\nConnection: close\r\n\r\n");
			// The header bytes are lengthened by the body's size, and the body is copied into the
			// tail. With a 200-byte header and a 50-byte body, the array is 250 bytes and the body
			// starts at offset 200.
			reply = GrowArray(reply, body.Length);
			Array.Copy(body, 0, reply, reply.Length - body.Length, body.Length);
			return reply;
		}

		private static string Redirect(string page)
		{
			// Redirects with a zero-second meta refresh inside a 200 HTML page, not with an HTTP
			// 3xx status.
			return "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"0; URL=" + page + "\"></HTML>";
		}

		/// <summary>
		/// The raw value of name in a query or form body, or null.
		/// </summary>
		private static string GetValue(string requestValues, string name)
		{
			if (requestValues != null)
			{
				// The first pair wins: for "days=7&days=3" the result is "7". Because the match
				// includes "=", "xdays=5" does not match "days". A bare "days" with no "=" gives
				// null.
				foreach (string pair in requestValues.Split('&'))
				{
					if (pair.StartsWith(name + "="))
						return pair.Substring(name.Length + 1);
				}
			}
			return null;
		}

		private static int GetInt(string requestValues, string name, int value)
		{
			string text = GetValue(requestValues, name);
			// An empty value such as "days=" throws FormatException rather than returning the
			// default.
			return (text == null) ? value : Convert.ToInt32(text);
		}

		private static byte[] GrowArray(byte[] array, int size)
		{
			// The new array is zero-filled, with the original bytes at its start; Reply fills the
			// rest.
			byte[] grown = new byte[array.Length + size];
			Array.Copy(array, grown, array.Length);
			return grown;
		}

		private static string sqlEscape(string text)
		{
			return WiRNSMain.sqlEscape(text);
		}

		private static string sqlUnEscape(string text)
		{
			return WiRNSMain.sqlUnEscape(text);
		}
	}
}
