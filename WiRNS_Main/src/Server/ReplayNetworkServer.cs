/*
 * Emulates an HTTP server on one address and port. A background thread accepts TCP connections
 * asynchronously, and each connection's bytes collect in a StateObject until the headers are
 * complete and, if Content-Length is given, the body too. HandleMessage then routes the request in
 * order: to the first loaded plugin that claims it, to a fixed refresh page when not proxying, to
 * an upstream proxy call for three path families, or else to the same refresh page. Plugins are
 * DLLs from a Plugins folder beside this assembly; they are chosen by port and file name, enabled
 * through registry values, and driven only by reflection on method names. A connection stays open
 * only when the response is HTTP/1.1 with Content-Length and its Connection header does not ask to
 * close; otherwise it is closed and removed from the shared connectedSockets list, which a timer
 * also sweeps.
 */
using System;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Management;
using System.ServiceProcess;
using System.Xml.XPath;
using System.Diagnostics;
using Microsoft.Win32;
using WiRNS.Replay;
using System.IO.Compression;

namespace WiRNS.Server
{
	public class ReplayNetworkServer
	{
		/// <summary>
		/// One loaded plugin: its instance, its reflected type, the path prefixes it returned from
		/// GetHTTPRequests, and the method and version codes that CheckPlugins compares with the
		/// CAP_ and VERSION_ constants.
		/// </summary>
		public class Plugin
		{
			public string[] pluginHandlers = null;
			public int pluginCapabilities = 0;
			public int pluginVersions = 0;
			public Object pluginObject = null;
			public Type pluginType = null;
		}

		/// <summary>
		/// Per-connection receive state, passed as the AsyncState of every BeginReceive. Buffer
		/// takes one receive, and memStream gathers all bytes of the current request. contentLength
		/// and contentStart are both 0 while headers are still awaited, and they are reset to 0
		/// after each handled request.
		/// </summary>
		public class StateObject
		{
			public bool connected = false;
			/// <summary>
			/// 1 MiB per receive. ReadCallBack allocates a fresh buffer of this size after every
			/// receive, so each open connection holds at least this much memory.
			/// </summary>
			public const int BUFFERSIZE = 1048576;
			public byte[] Buffer = new byte[BUFFERSIZE];
			public Socket workSocket = null;
			public Socket partnerSocket = null;
			public int contentLength = 0;
			public int contentStart = 0;
			public MemoryStream memStream = new MemoryStream();
		}


		/// <summary>
		/// Period of the CheckSockets sweep in milliseconds, and also the delay before its first
		/// run.
		/// </summary>
		private const int timerTimeout = 60000;
		/// <summary>
		/// Number of entries in connectedSockets, changed only through Interlocked; AcceptCallBack
		/// compares it with maxClients after adding each connection.
		/// </summary>
		protected int socketCount;
		/// <summary>
		/// Codes a plugin returns from GetHTTPCapabilities; 0 means it takes both GET and POST.
		/// </summary>
		static int CAP_HANDLES_BOTH = 0;
		static int CAP_HANDLES_POST = 1;
		static int CAP_HANDLES_GET = 2;
		/// <summary>
		/// Codes a plugin returns from GetHTTPVersion; 12 accepts both HTTP/1.0 and HTTP/1.1.
		/// </summary>
		static int VERSION_HANDLES_HTTP10 = 10;
		static int VERSION_HANDLES_HTTP11 = 11;
		static int VERSION_HANDLES_BOTH = 12;
		/// <summary>
		/// Static, so the last constructor that is given a port sets this value for every instance.
		/// </summary>
		public static int pluginport = 80;
		/// <summary>
		/// Set by Stop; the accept loop reads it only after l_allDone has been signalled.
		/// </summary>
		private bool ShuttingDown = false;

		private Thread m_serverThread = null;
		private Socket myListener = null;
		private System.Threading.Timer m_LostTimer = null;

		protected int maxClients = 100;
		protected int listenPort = 80;
		/// <summary>
		/// Signalled by AcceptCallBack or by Stop so that the accept loop posts the next
		/// BeginAccept; only one accept is pending at a time.
		/// </summary>
		private ManualResetEvent l_allDone = new ManualResetEvent(false);
		/// <summary>
		/// Holds StateObject entries; adds and removes lock the list itself with Monitor.
		/// </summary>
		protected ArrayList connectedSockets;
		protected ArrayList pluginList;

		private string ipaddress = "127.0.0.1";
		/// <summary>
		/// Separator used by LoadPlugins to cut the assembly path down to its folder, and handed to
		/// each plugin through SetDelimeter.
		/// </summary>
		private string delimeter = "\\";
		private bool proxyServer = true;

		/// <summary>
		/// Shared by all instances. Each load appends the file name minus its last four characters,
		/// so a DLL loaded by two servers is listed twice.
		/// </summary>
		public static ArrayList PluginsLoaded = new ArrayList();
		/// <summary>
		/// Names and versions of the plugins loaded on the configured WiRNS port; LoadPlugins
		/// clears it only when running on that port.
		/// </summary>
		public static ArrayList CurrentPluginsLoaded = new ArrayList();

		/// <summary>
		/// Every constructor ends in LoadPlugins, which reads listenPort, proxyServer, delimeter
		/// and ipaddress, so those fields must be set before that call, as each overload does.
		/// </summary>
		public ReplayNetworkServer()
		{
			// Initialize Client Socket Array
			connectedSockets = new ArrayList(maxClients);
			pluginList = new ArrayList();
			LoadPlugins();
		}

		/// <summary>
		/// Takes the bind address, the port, whether unclaimed requests are proxied, and the path
		/// separator.
		/// </summary>
		public ReplayNetworkServer(string m_ipaddress, int port, bool proxyserver, string m_delimeter)
		{
			proxyServer = proxyserver;
			ipaddress = m_ipaddress;
			delimeter = m_delimeter;
			listenPort = port;
			ReplayNetworkServer.pluginport = port;
			// Initialize Client Socket Array
			connectedSockets = new ArrayList(maxClients);
			pluginList = new ArrayList();
			WiRNSMain.WiRNSLogger.Log("Loading server plugins.");
			LoadPlugins();
		}

		public ReplayNetworkServer(string m_ipaddress, int port, string m_delimeter)
		{
			ipaddress = m_ipaddress;
			delimeter = m_delimeter;
			listenPort = port;
			ReplayNetworkServer.pluginport = port;
			// Initialize Client Socket Array
			connectedSockets = new ArrayList(maxClients);
			pluginList = new ArrayList();
			WiRNSMain.WiRNSLogger.Log("Loading server plugins.");
			LoadPlugins();
		}

		public ReplayNetworkServer(string m_ipaddress, string m_delimeter)
		{
			ipaddress = m_ipaddress;
			delimeter = m_delimeter;
			// Initialize Client Socket Array
			connectedSockets = new ArrayList(maxClients);
			pluginList = new ArrayList();
			WiRNSMain.WiRNSLogger.Log("Loading server plugins.");
			LoadPlugins();
		}

		public ReplayNetworkServer(string m_ipaddress)
		{
			ipaddress = m_ipaddress;
			// Initialize Client Socket Array
			connectedSockets = new ArrayList(maxClients);
			pluginList = new ArrayList();
			LoadPlugins();
		}

		public ReplayNetworkServer(int port)
		{
			listenPort = port;
			// Initialize Client Socket Array
			connectedSockets = new ArrayList(maxClients);
			pluginList = new ArrayList();
			LoadPlugins();
		}

		/// <summary>
		/// Encodes with the platform default code page, the same one HandleMessage and
		/// keepConnection use to read responses back.
		/// </summary>
		public void SendMessage(string textMessage, Socket handler)
		{
			this.SendMessage(Encoding.Default.GetBytes(textMessage), handler);
		}

		/// <summary>
		/// Sends the whole array synchronously on the caller's thread, and an empty array sends
		/// nothing. Socket and disposal errors are swallowed, so the caller still goes on to
		/// keepConnection after a failed send.
		/// </summary>
		public void SendMessage(byte[] messageData, Socket handler)
		{
			try
			{
				// Sent whole before the caller may close the socket.
				if (messageData.Length > 0)
				{
					handler.Send(messageData, 0, messageData.Length, 0);
				}
			}
			catch (SocketException)
			{
				// Suppress, this is reported quite often and doesn't appear to effect functionality.
				return;
			}
			catch (ObjectDisposedException)
			{
				return;
			}
			catch (Exception ex)
			{
				if (WiRNSMain.debugMode)
					WiRNSMain.DebugLogger.Log("RNS SendMessage E: " + ex);
			}
		}


		/// <summary>
		/// Scans every entry and passes each one whose workSocket is this socket to the overload
		/// below, which takes the list lock.
		/// </summary>
		private void RemoveSocket(Socket handler)
		{
			try
			{
				for (int i = 0; i < connectedSockets.Count; i++)
				{
					StateObject l_State = (StateObject)connectedSockets[i];
					if (l_State.workSocket == handler)
					{
						RemoveSocket(l_State);
					}
				}
			}
			catch (Exception ex)
			{
				if (WiRNSMain.debugMode)
					WiRNSMain.DebugLogger.Log("RNS RemoveSocket: " + ex);
			}
		}

		/// <summary>
		/// Removes the entry under the list lock and decrements socketCount only if the entry was
		/// still present, so two calls for one state count once. The socket is closed only while
		/// workSocket is still set, and then it is cleared.
		/// </summary>
		private void RemoveSocket(StateObject l_State)
		{
			Socket handler = l_State.workSocket;
			Monitor.Enter(connectedSockets);
			if (connectedSockets.Contains(l_State))
			{
				connectedSockets.Remove(l_State);
				Interlocked.Decrement(ref socketCount);
			}
			Monitor.Exit(connectedSockets);

			if (handler != null)
			{
				handler.Close();
			}
			handler = null;

			l_State.workSocket = null;
			l_State = null;
		}

		/// <summary>
		/// Routes one complete request. message holds the header text with the request line first,
		/// and requestContent holds the body or an empty array. Returns true when the connection
		/// should wait for another request; on false, including after any exception, the socket has
		/// already been removed.
		/// </summary>
		protected bool HandleMessage(string message, byte[] requestContent, Socket handler)
		{
			bool bConnected = false;

			try
			{
				message = message.Replace("http:///", "/");

				String remoteAddr = handler.RemoteEndPoint.ToString();
				if (remoteAddr.IndexOf(":") >= 0)
				{
					remoteAddr = remoteAddr.Substring(0, remoteAddr.IndexOf(":"));
				}
				//get message text as lines
				string[] lines = message.Split(new char[] { '\n' });
				string[] parts = message.Split(new char[] { '\n' });


				String firstLine = null;

				bool wml11 = false;
				bool gzip = false;
				string acceptTypes = "";
				string acceptEncodings = "";
				string encodedContent = "";

				//read lines, set flags acceptably
				for (int index = 0; index < lines.Length; index++)
				{

					// Headers are matched as substrings anywhere in a line, and when a header
					// repeats, the last one wins. Accept-Encoding and Accept are matched
					// case-sensitively, while Content-Encoding is matched in any case.
					if (lines[index].IndexOf("Accept-Encoding:") >= 0)
					{
						acceptEncodings = lines[index];
					}

					if (lines[index].IndexOf("Accept:") >= 0)
					{
						acceptTypes = lines[index];
					}

					if (lines[index].ToLower().IndexOf("content-encoding:") >= 0)
					{
						encodedContent = lines[index];
					}
				}


				if (acceptEncodings.ToLower().IndexOf("gzip") >= 0)
				{
					gzip = true;
				}

				if (acceptTypes.ToLower().IndexOf("vnd.wap.wml") >= 0)
				{
					wml11 = false;
				}

				// A gzip-encoded request body is decompressed before any handler sees it, so
				// plugins and the proxy always get plain bytes.
				if (encodedContent.ToLower().IndexOf("gzip") >= 0)
				{
					requestContent = WiRNSMain.GZipDecompress(requestContent);
				}

				//first line is the request type and version:
				// "GET / HTTP/1.1"
				//note: LGSCOMM and CD writes incorrectly "http:///manage/index"
				//hack request back to something reasonable
				if (parts[0].IndexOf("http://") > -1)
				{
					//find URL's appended path
					message = message.Replace(parts[0], "GET " + parts[0].Substring(parts[0].IndexOf("/", parts[0].IndexOf("http://") + 8)));
					parts[0] = "GET " + parts[0].Substring(parts[0].IndexOf("/", parts[0].IndexOf("http://") + 8));
				}
				gzip = false;
				// Both CheckPlugins and DoPlugin split on spaces and read the second token as the
				// path; DoPlugin gets the whole header text rather than just the first line.
				if (parts[0].Length > 0 && CheckPlugins(parts[0]))
				{
					byte[] response = DoPlugin(message, ((requestContent == null) ? new byte[0] : requestContent), handler);
					if (response != null)
					{
						if (gzip)
						{
							response = WiRNSMain.gzipResponse(response);
						}
						
					}

					// When a plugin returns null, or text containing DO_NOT_SEND anywhere, nothing
					// is sent here, and the connection closes because bConnected stays false.
					if (response != null && Encoding.Default.GetString(response).IndexOf("DO_NOT_SEND") < 0)
					{
						SendMessage(response, handler);
						bConnected = keepConnection(response);
					}


				}
				else if (!proxyServer)
				{
					// With proxying off, every request that no plugin claims gets a page that
					// refreshes to /manage/index; no keepConnection call is made, so the
					// connection then closes.
					String blank = "HTTP/1.1 200 OK\r\n" +
						"Server: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" +
						"Content-Type: text/html\r\n" +
						"Connection: close\r\n\r\n" +
						"<HTML>\n" +
						"<META HTTP-EQUIV=\"Refresh\" CONTENT=\"0; URL=/manage/index\">\n" +
						"<META HTTP-EQUIV=\"CACHE-CONTROL\" CONTENT=\"NO-CACHE\">\n" +
						"<META HTTP-EQUIV=\"Pragma\" content=\"no-cache\"><META HTTP-EQUIV=\"no-cache\"><META HTTP-EQUIV=\"Expires\" content=\"0\"><META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=iso-8859-1\">\n" +
						"<FONT FACE=\"Verdana\" SIZE=\"1\">Please Wait...</FONT>\n" +
						"</HTML>";
					if (wml11)
					{
						blank = "HTTP/1.1 302 Moved Temporarily\r\nLocation: /manage/index\r\n\r\n";
					}
					SendMessage(blank, handler);
				}
				else if ((message.IndexOf("/cgi-bin/2.0/") >= 0) || (message.IndexOf("/mirror/") >= 0) || (message.IndexOf("/swupdate/") >= 0))
				{

					// These three path families are forwarded upstream unless CheckSkip says to
					// skip the serial number found in the headers; a skipped request gets a logged
					// 304 with an empty body.
					byte[] response = new byte[0];
					if (!WiRNSMain.CheckSkip(WiRNSMain.GetSerialNumber(lines)))
					{
						// Only a NullReferenceException from the first call gets one retry, after
						// 250 ms. Any other failure, or a second failure, reaches the outer catch
						// and closes the connection.
						try
						{
							response = HTTPClient.ProxyRequest(message, requestContent, true, WiRNSMain.config.production, false);
						}
						catch (NullReferenceException)
						{
							//was just been switched to proxy, there's a delay while DirectTV server handles the switch
							//pause and try again
							System.Threading.Thread.Sleep(250);
							response = HTTPClient.ProxyRequest(message, requestContent, true, WiRNSMain.config.production, false);
						}
					}
					else
					{
						// The "r" format gives the RFC 1123 form that HTTP Date headers use, built
						// from UTC time.
						string formatted = String.Format("{0:r}", DateTime.Now.ToUniversalTime());
						String skiptxt = "HTTP/1.1 304 Not Modified\r\n" +
							"Date: " + formatted + "\r\n" +
							"Server: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\n" +
							"Content-Length: 0\r\n" +
							"Content-Type: text/plain\r\n\r\n";
						response = System.Text.Encoding.Default.GetBytes(skiptxt);

						// The log needs three space-separated tokens, e.g. method, path and
						// version. With fewer, indexing throws, and the outer catch drops the
						// connection before the 304 is sent.
						string[] reqparts = parts[0].Split(new char[] { ' ' });
						//"GET /cgi-bin/2.0/dtv/guide/channelInfo.cgi?p_pc= 2.0 HTTP/1.1"
						string forIP = "";
						if (remoteAddr.Length > 0)
						{
							forIP = " for " + remoteAddr;
						}
						WiRNSMain.DebugLogger.Log("RNS skipping '" + reqparts[0] + "' '" + reqparts[1] + "' '" + reqparts[2] + "'" + forIP);
					}
					SendMessage(response, handler);
					// The 304 starts with HTTP/1.1, has Content-Length and has no Connection line,
					// so keepConnection returns true and skipped requests keep the connection
					// open.
					bConnected = keepConnection(response);
					response = new byte[0];
				}
				else
				{
					// In proxy mode, any other request gets the same refresh page, and the
					// connection closes.
					String blank = "HTTP/1.1 200 OK\r\n" +
						"Server: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" +
						"Content-Type: text/html\r\n" +
						"Connection: close\r\n\r\n" +
						"<HTML>\n" +
						"<META HTTP-EQUIV=\"Refresh\" CONTENT=\"0; URL=/manage/index\">\n" +
						"<META HTTP-EQUIV=\"CACHE-CONTROL\" CONTENT=\"NO-CACHE\">\n" +
						"<META HTTP-EQUIV=\"Pragma\" content=\"no-cache\"><META HTTP-EQUIV=\"no-cache\"><META HTTP-EQUIV=\"Expires\" content=\"0\"><META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=iso-8859-1\">\n" +
						"<FONT FACE=\"Verdana\" SIZE=\"1\">Please Wait...</FONT>\n" +
						"</HTML>";
					if (wml11)
					{
						blank = "HTTP/1.1 302 Moved Temporarily\r\nLocation: /manage/index\r\n\r\n";
					}
					SendMessage(blank, handler);
				}

			}
			catch (Exception ex)
			{
				if (WiRNSMain.debugMode)
				{
					WiRNSMain.DebugLogger.Log("RNS() message: " + message);
					WiRNSMain.DebugLogger.Log("RNS() HandleMessage: " + ex.Message + "\n" + ex.StackTrace);
				}
				bConnected = false;
			}
			//release memory
			message = "";
			requestContent = new byte[0];
			// Because removal happens here, callers must not post another receive when false comes
			// back.
			if (!bConnected)
			{
				RemoveSocket(handler);
			}
			return bConnected;
		}

		/// <summary>
		/// Completes one receive and decides whether a whole request is buffered. On the first pass
		/// of a request, Content-Length is parsed from everything received so far. Without it, a
		/// blank line completes the request; with it, gotContent checks the body by string length.
		/// If the body is still short, later passes take the first branch and wait until memStream
		/// holds the headers plus contentLength bytes. A new receive is posted only while waiting
		/// for data or when HandleMessage keeps the connection.
		/// </summary>
		private void ReadCallBack(IAsyncResult l_AsyncRes)
		{
			StateObject l_State = (StateObject)l_AsyncRes.AsyncState;
			Socket handler = l_State.workSocket;
			String message = String.Empty;

			try
			{

				int m_ReceivedBytesLen = handler.EndReceive(l_AsyncRes);
				// Zero bytes means the peer closed its side; the state is dropped and any partial
				// request is discarded.
				if (m_ReceivedBytesLen < 1)
				{
					RemoveSocket(l_State);
					return;
				}

				l_State.memStream.Write(l_State.Buffer, 0, m_ReceivedBytesLen);
				// The filled buffer has already been copied into memStream, so a fresh one is used
				// for the next receive.
				l_State.Buffer = new byte[StateObject.BUFFERSIZE];

				if (l_State.contentLength > 0)
				{
					// The body offset is found once per request, just after "\r\n\r\n", or after
					// "\n\n" for bare line feeds; e.g. headers whose "\r\n\r\n" starts at 116 give
					// contentStart 120.
					if (l_State.contentStart == 0)
					{
						if (Encoding.ASCII.GetString(l_State.memStream.ToArray()).IndexOf("\r\n\r\n") > 0)
						{
							l_State.contentStart = Encoding.ASCII.GetString(l_State.memStream.ToArray()).IndexOf("\r\n\r\n") + 4;
						}
						else
						{
							l_State.contentStart = Encoding.ASCII.GetString(l_State.memStream.ToArray()).IndexOf("\n\n") + 2;
						}
					}
					// E.g. with contentStart 120 and contentLength 500, this waits for 620 bytes.
					// Bytes beyond that are lost when memStream is replaced.
					if (l_State.memStream.Length >= l_State.contentStart + l_State.contentLength)
					{
						//request is fully received if upload is a larger file,we dont want to send a message as large as we received,so let's break it up by headers
						message = Encoding.ASCII.GetString(l_State.memStream.ToArray());
						// For requests over 4 MiB the text is first trimmed to the headers, so the
						// large string is not kept.
						if (l_State.memStream.Length > (4 * 1024 * 1024))
						{
							message = message.Substring(0, l_State.contentStart);
						}

						// The body is copied from the raw bytes, not from the decoded text, so
						// binary content keeps its byte values.
						byte[] requestContent = new byte[l_State.contentLength];

						System.Array.Copy(l_State.memStream.ToArray(), l_State.contentStart, requestContent, 0, l_State.contentLength);

						l_State.memStream = new MemoryStream();
						// Only the headers through the blank line go to HandleMessage. On false it
						// has already removed the socket, so no receive is posted.
						if (HandleMessage(message.Substring(0, message.IndexOf("\r\n\r\n") + 4), requestContent, handler))
						{
							l_State.contentLength = l_State.contentStart = 0;
							handler.BeginReceive(l_State.Buffer, 0, StateObject.BUFFERSIZE, 0, new
								AsyncCallback(ReadCallBack), l_State);
						}
					}
					else
					{
						//We're not done yet, waiting for more data
						handler.BeginReceive(l_State.Buffer, 0, StateObject.BUFFERSIZE, 0, new
							AsyncCallback(ReadCallBack), l_State);
					}
				}
				else
				{
					// ASCII decoding turns each non-ASCII byte into '?' but keeps one character
					// per byte, so string positions match byte offsets, which gotContent relies
					// on.
					message = Encoding.ASCII.GetString(l_State.memStream.ToArray());
					l_State.contentLength = getContentLength(message);
					//0 length content, could be "GET \r\n\r\n"
					if (l_State.contentLength == 0)
					{
						// A request without Content-Length is handled once a blank line arrives in
						// either form, and the whole text received is passed as message.
						if (message.IndexOf("\r\n\r\n") > 0 || message.IndexOf("\n\n") > 0)
						{
							l_State.memStream = new MemoryStream();
							if (HandleMessage(message, new byte[0], handler))
							{
								l_State.contentLength = l_State.contentStart = 0;
								handler.BeginReceive(l_State.Buffer, 0, StateObject.BUFFERSIZE, 0, new
									AsyncCallback(ReadCallBack), l_State);
							}
						}
						else
						{
							//headers are not complete yet, waiting for more data
							handler.BeginReceive(l_State.Buffer, 0, StateObject.BUFFERSIZE, 0, new
								AsyncCallback(ReadCallBack), l_State);
						}
					}
					else
					{
						// Compares lengths in characters, which equal bytes because of the
						// one-to-one decoding.
						if (gotContent(l_State.contentLength, message))
						{
							byte[] requestContent = new byte[l_State.contentLength];
							//have hread all content, process request

							if (Encoding.ASCII.GetString(l_State.memStream.ToArray()).IndexOf("\r\n\r\n") > 0)
							{
								l_State.contentStart = Encoding.ASCII.GetString(l_State.memStream.ToArray()).IndexOf("\r\n\r\n") + 4;
							}
							else
							{
								l_State.contentStart = Encoding.ASCII.GetString(l_State.memStream.ToArray()).IndexOf("\n\n") + 2;
							}

							System.Array.Copy(l_State.memStream.ToArray(), l_State.contentStart, requestContent, 0, l_State.contentLength);
							l_State.memStream = new MemoryStream();
							if (HandleMessage(message.Substring(0, message.IndexOf("\r\n\r\n") + 4), requestContent, handler))
							{
								l_State.contentLength = l_State.contentStart = 0;
								handler.BeginReceive(l_State.Buffer, 0, StateObject.BUFFERSIZE, 0, new
									AsyncCallback(ReadCallBack), l_State);
							}
						}
						else
						{
							//We're not done yet, waiting for all content to arrive
							handler.BeginReceive(l_State.Buffer, 0, StateObject.BUFFERSIZE, 0, new
								AsyncCallback(ReadCallBack), l_State);
						}
					}

				}

			}
			catch (Exception ex)
			{
				// Any failure, including a Content-Length value that int.Parse rejects, drops the
				// connection.
				if (WiRNSMain.debugMode)
				{
					WiRNSMain.DebugLogger.Log("[INFO] Exception caught in handler: " + ex.Message);
					WiRNSMain.DebugLogger.Log("RNS.ReadCallBack(): " + ex);
				}
				RemoveSocket(l_State);
			}
		}

		/// <summary>
		/// Signals the accept loop first so the next BeginAccept is posted while this connection is
		/// set up. Errors from EndAccept, as when Stop has closed the listener, are ignored.
		/// </summary>
		private void AcceptCallBack(IAsyncResult l_AsyncRes)
		{
			try
			{
				l_allDone.Set();

				Socket server = (Socket)l_AsyncRes.AsyncState;
				Socket handler = server.EndAccept(l_AsyncRes);

				StateObject l_State = new StateObject();
				l_State.workSocket = handler;

				try
				{
					Interlocked.Increment(ref socketCount);
					Monitor.Enter(connectedSockets);
					connectedSockets.Add(l_State);
					Monitor.Exit(connectedSockets);

					handler.BeginReceive(l_State.Buffer, 0, StateObject.BUFFERSIZE, 0, new AsyncCallback(ReadCallBack), l_State);

					// The check runs after the entry is added and counted, so the 101st connection
					// with maxClients 100 is closed at once. If its pending receive callback then
					// runs, RemoveSocket finds the entry gone and does not decrement again.
					if (socketCount > maxClients)
					{
						RemoveSocket(l_State);
						handler = null;
						l_State = null;
					}
				}
				catch (Exception)
				{
					RemoveSocket(l_State);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Timer callback that removes entries whose workSocket has been cleared. The timer is
		/// paused first so that a slow sweep cannot overlap the next tick, and finally restarts it
		/// with the full period even after an error.
		/// </summary>
		public void CheckSockets(Object EventState)
		{
			m_LostTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
			try
			{
				try
				{
					foreach (StateObject l_State in connectedSockets)
					{
						if (l_State.workSocket == null)
						{
							Monitor.Enter(connectedSockets);
							if (connectedSockets.Contains(l_State))
							{
								connectedSockets.Remove(l_State);
								Interlocked.Decrement(ref socketCount);
							}
							Monitor.Exit(connectedSockets);
						}
					}
				}
				catch (Exception ex)
				{
					if (WiRNSMain.debugMode)
						WiRNSMain.DebugLogger.Log("RNS CheckSockets: " + ex);
				}
			}
			finally
			{
				m_LostTimer.Change(ReplayNetworkServer.timerTimeout, ReplayNetworkServer.timerTimeout);
			}
		}

		/// <summary>
		/// StartListening runs on a background thread, so it does not keep the process alive. Stop
		/// uses the thread and the timer made here, so Start must run before Stop.
		/// </summary>
		public void Start()
		{
			m_serverThread = new Thread(new ThreadStart(StartListening));
			m_serverThread.IsBackground = true;
			m_serverThread.Start();
			WiRNSMain.WiRNSLogger.Log("Replay Network Server Emulation started.");
			TimerCallback timerDelegate =
				new TimerCallback(CheckSockets);
			m_LostTimer = new System.Threading.Timer(timerDelegate, null, ReplayNetworkServer.timerTimeout, ReplayNetworkServer.timerTimeout);
		}

		/// <summary>
		/// Binds, listens with a backlog of 10, and posts one BeginAccept at a time until
		/// ShuttingDown is set. When Stop closes the listener, the loop ends by the flag or by
		/// ObjectDisposedException, and finally closes the listener in every case.
		/// </summary>
		public void StartListening()
		{
			try
			{
				// Initialize the listening socket
				IPEndPoint ipLocal = new IPEndPoint(IPAddress.Parse(ipaddress), listenPort);

				myListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				// As on Windows, a restarted server may take its port while the last connections
				// are still closing.
				myListener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				myListener.Bind(ipLocal);

				myListener.LingerState = new LingerOption(true, 15);
				myListener.Listen(10);

				while (ShuttingDown == false)
				{
					l_allDone.Reset();
					myListener.BeginAccept(new AsyncCallback(AcceptCallBack), myListener);
					l_allDone.WaitOne();
				}
			}
			catch (ThreadAbortException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			catch (SocketException ex)
			{
				if (ex.ErrorCode == 10048)
				{ //Already in use
					String msg = "Couldn't start server on: " + ipaddress + ":" + listenPort;
					if (ipaddress == WiRNSMain.config.wirnsip && listenPort == 80)
					{
						msg += ".  This may restrict Web and Replay access to WiRNS";
					}

					WiRNSMain.DebugLogger.Log(msg);
				}
				else if (ex.ErrorCode == 10013)
				{ //Permission denied
					// After permission is denied, binding to all interfaces on the same port is
					// tried only to find out whether the port is taken; if it is, the in-use
					// message is logged instead of the raw code. That socket is never listened on
					// and is closed in finally.
					bool reportError = true;

					try
					{
						myListener.Close();
					}
					catch { }

					try
					{
						IPEndPoint ipLocal = new IPEndPoint(IPAddress.Any, listenPort);
						myListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
						myListener.Bind(ipLocal);

					}
					catch (SocketException ex2)
					{
						if (ex2.ErrorCode == 10048)
						{ //Already in use
							reportError = false;
							String msg = "Couldn't start server on: " + ipaddress + ":" + listenPort;
							if (ipaddress == WiRNSMain.config.wirnsip && listenPort == 80)
							{
								msg += ".  This may restrict Web and Replay access to WiRNS";
							}

							WiRNSMain.DebugLogger.Log(msg);
						}
					}
					catch (Exception)
					{
					}

					if (reportError)
					{
						WiRNSMain.DebugLogger.Log("RNS Socket error: " + ex.ErrorCode);
					}
				}
				else if (ex.ErrorCode != 10004)
				{ //WSACancelBlockingCall - Interupt
					WiRNSMain.DebugLogger.Log("RNS Socket error: " + ex.ErrorCode);
				}
			}
			catch (Exception ex)
			{
				WiRNSMain.DebugLogger.Log("RNS StartListening(): " + ex.Message);
			}
			finally
			{
				try
				{
					myListener.Close();
				}
				catch { }
			}
		}

		/// <summary>
		/// ShuttingDown is set before the listener is closed and l_allDone is signalled, so the
		/// loop stops whichever way it wakes; the thread then gets up to 5 seconds to finish. Open
		/// client sockets are not closed here; the lists are only released.
		/// </summary>
		public void Stop()
		{
			ShuttingDown = true;
			m_LostTimer.Dispose();
			try
			{
				myListener.Close();
			}
			catch { }
			l_allDone.Set();
			m_serverThread.Join(5000);
			pluginList = null;
			connectedSockets = null;
		}

		/// <summary>
		/// Returns a copy with size zero bytes added at the end, e.g. 3 bytes grown by 2 gives 5
		/// bytes with the last two 0.
		/// </summary>
		protected byte[] GrowArray(byte[] array, int size)
		{
			byte[] pArray = new byte[array.Length + size];
			System.Array.Copy(array, pArray, array.Length);
			return pArray;
		}

		/// <summary>
		/// request is the first header line. A plugin claims it when one of its handler strings is
		/// an ordinal, case-sensitive prefix of the path, its capability code fits the method, and
		/// its version code fits the version. Plugins are tried in load order, and the first full
		/// match returns true; methods other than GET and POST never match. E.g. handler "/manage"
		/// with codes 0 and 12 claims "GET /manage/index HTTP/1.1".
		/// </summary>
		public bool CheckPlugins(String request)
		{
			// request = "GET /message/login HTTP/1.0"
			String[] parts = request.Split(new char[] { ' ' });
			if (parts.Length > 2)
			{
				for (int i = 0; i < pluginList.Count; i++)
				{
					Plugin l_Plugin = (Plugin)pluginList[i];
					if (l_Plugin.pluginHandlers != null)
					{
						for (int x = 0; x < l_Plugin.pluginHandlers.Length; x++)
						{
							if (parts[1].Length >= l_Plugin.pluginHandlers[x].Length &&
								l_Plugin.pluginHandlers[x].Equals(parts[1].Substring(0, l_Plugin.pluginHandlers[x].Length)))
							{
								// equals
								bool capabilitiesCheck = false;
								bool versionCheck = false;
								if (parts[0].Equals("GET"))
								{
									// check for get
									if (l_Plugin.pluginCapabilities == CAP_HANDLES_GET || l_Plugin.pluginCapabilities == CAP_HANDLES_BOTH)
									{
										capabilitiesCheck = true;
									}
								}

								if (parts[0].Equals("POST"))
								{
									if (l_Plugin.pluginCapabilities == CAP_HANDLES_POST || l_Plugin.pluginCapabilities == CAP_HANDLES_BOTH)
									{
										capabilitiesCheck = true;
									}
								}

								if (parts[2].StartsWith("HTTP/1.1"))
								{
									if (l_Plugin.pluginVersions == VERSION_HANDLES_HTTP11 || l_Plugin.pluginVersions == VERSION_HANDLES_BOTH)
									{
										versionCheck = true;
									}
								}

								if (parts[2].StartsWith("HTTP/1.0"))
								{
									// check version
									if (l_Plugin.pluginVersions == VERSION_HANDLES_HTTP10 || l_Plugin.pluginVersions == VERSION_HANDLES_BOTH)
									{
										versionCheck = true;
									}
								}

								if (capabilitiesCheck)
								{
									if (versionCheck)
									{
										return true;
									}
								}
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Calls HandleMessage on the first plugin whose handler is a prefix of the path. Method
		/// and version are not checked again, so plugin order decides which one answers. Returns
		/// null when no handler matches.
		/// </summary>
		public byte[] DoPlugin(String request, byte[] content, Socket handler)
		{
			// request = "GET /message/login HTTP/1.0"
			String[] parts = request.Split(new char[] { ' ' });
			for (int i = 0; i < pluginList.Count; i++)
			{
				Plugin l_Plugin = (Plugin)pluginList[i];
				if (l_Plugin.pluginHandlers != null)
				{
					for (int x = 0; x < l_Plugin.pluginHandlers.Length; x++)
					{
						if (parts[1].Length >= l_Plugin.pluginHandlers[x].Length &&
							l_Plugin.pluginHandlers[x].Equals(parts[1].Substring(0, l_Plugin.pluginHandlers[x].Length)))
						{
							try
							{
								byte[] response = (byte[])l_Plugin.pluginType.InvokeMember("HandleMessage",
								BindingFlags.InvokeMethod | BindingFlags.Default, null, l_Plugin.pluginObject, new object[] { request, content, handler }
								);
								return response;
							}
							catch (Exception)
							{
								// Any exception from the three-argument call leads to the same
								// method being called with only request and content; an exception
								// from that call propagates to HandleMessage's catch.
								byte[] response = (byte[])l_Plugin.pluginType.InvokeMember("HandleMessage",
								BindingFlags.InvokeMethod | BindingFlags.Default, null, l_Plugin.pluginObject, new object[] { request, content }
								);
								return response;
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Lists the Plugins folder beside this assembly. On the configured WiRNS port, every DLL
		/// is loaded when proxying, and otherwise only ServerManagement ones; on the configured ISP
		/// port, only the six named families are loaded; on any other port, only ServerManagement
		/// and IVS are loaded.
		/// </summary>
		public void LoadPlugins()
		{
			Type t = this.GetType();
			System.Reflection.Assembly a = t.Assembly;
			DirectoryInfo dir = new DirectoryInfo(a.Location.Substring(0, a.Location.LastIndexOf(delimeter)) + delimeter + "Plugins");
			// In name order, as the folder lists on the code's own platform: the first plugin
			// that claims a request answers it.
			FileSystemInfo[] files = dir.GetFileSystemInfos();
			string[] names = new string[files.Length];
			for (int i = 0; i < files.Length; i++)
				names[i] = files[i].Name;
			Array.Sort(names, files, StringComparer.OrdinalIgnoreCase);
			if (listenPort == WiRNSMain.config.wirnsportnum)
				CurrentPluginsLoaded.Clear();
			foreach (FileSystemInfo fsi in files)
			{
				if (fsi.Name.EndsWith(".dll") && (proxyServer ? true : fsi.Name.StartsWith("ServerManagement")) && listenPort == WiRNSMain.config.wirnsportnum)
				{
					Plugin p = LoadAssembly(fsi.FullName);
					if (p != null)
					{
						pluginList.Add(p);
						PluginsLoaded.Add(fsi.ToString().Remove(fsi.ToString().Length - 4, 4));
						if (listenPort == WiRNSMain.config.wirnsportnum)
						{
							// LoadFrom on a path that is already loaded returns the same assembly,
							// and here it is used only to read its version.
							CurrentPluginsLoaded.Add(fsi.Name + " (" + System.Reflection.Assembly.LoadFrom(fsi.FullName).GetName().Version + ")");
						}
						WiRNSMain.WiRNSLogger.Log("Plugin: " + fsi.Name + " (" + System.Reflection.Assembly.LoadFrom(fsi.FullName).GetName().Version + ") loaded.");
					}
					else if (listenPort != WiRNSMain.config.ispportnum)
					{
						// This branch runs only on the WiRNS port, so the message is logged unless
						// the ISP port is configured to that same number.
						WiRNSMain.WiRNSLogger.Log("Plugin: " + fsi.Name + " failed or not configured to load.");
					}
				}
				else if (fsi.Name.EndsWith(".dll") && (fsi.Name.StartsWith("GuideServer") || fsi.Name.StartsWith("ServerManagement") || fsi.Name.StartsWith("ChannelRemap") || fsi.Name.StartsWith("RemoteControl") || fsi.Name.StartsWith("RSS.NET") || fsi.Name.StartsWith("IVS")) && (listenPort == WiRNSMain.config.ispportnum))
				{
					Plugin p = LoadAssembly(fsi.FullName);
					if (p != null)
					{
						pluginList.Add(p);
						PluginsLoaded.Add(fsi.ToString().Remove(fsi.ToString().Length - 4, 4));
						WiRNSMain.WiRNSLogger.Log("Plugin: " + fsi.Name + " (" + System.Reflection.Assembly.LoadFrom(fsi.FullName).GetName().Version + ") loaded.");
					}
				}
				else if (fsi.Name.EndsWith(".dll") && ((fsi.Name.StartsWith("ServerManagement")) || (fsi.Name.StartsWith("IVS"))) && (listenPort != WiRNSMain.config.wirnsportnum) && (listenPort != WiRNSMain.config.ispportnum))
				{
					Plugin p = LoadAssembly(fsi.FullName);
					if (p != null)
					{
						pluginList.Add(p);
						PluginsLoaded.Add(fsi.ToString().Remove(fsi.ToString().Length - 4, 4));
						WiRNSMain.WiRNSLogger.Log("Plugin: " + fsi.Name + " (" + System.Reflection.Assembly.LoadFrom(fsi.FullName).GetName().Version + ") loaded.");
					}
				}
			}
		}

		/// <summary>
		/// Records each assembly in HKLM under Software\WiRNS\plugins by its simple name, the text
		/// before the first comma of its full name. A new name is written as "1", and a value of
		/// "0" disables the plugin. Errors opening the key or loading the file are not caught here
		/// and reach the constructor.
		/// </summary>
		public Plugin LoadAssembly(string filename)
		{
			RegistryKey rkey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\plugins", true);
			if (rkey == null)
			{
				rkey = Registry.LocalMachine.CreateSubKey("Software\\WiRNS\\plugins");
			}

			// with no exceptions, it is a DLL with assembly entry
			Plugin p = new Plugin();
			Assembly l_Assembly = Assembly.LoadFrom(filename);
			String fulltxt = Convert.ToString(l_Assembly);
			String[] sp = fulltxt.Split(new char[] { ',' });
			if (rkey.GetValue(sp[0]) == null)
			{
				rkey.SetValue(sp[0], "1");
			}
			if ((String)rkey.GetValue(sp[0], "") == "0")
			{
				return null;
			}
			// The first type that can be created and that answers all six reflected calls becomes
			// the plugin. A type missing any of them is skipped, even after its instance was
			// created, and null means no type qualified.
			foreach (Type l_Type in l_Assembly.GetTypes())
			{
				try
				{
					p.pluginObject = l_Assembly.CreateInstance(l_Type.FullName);
					p.pluginType = l_Type;
					p.pluginCapabilities = (int)l_Type.InvokeMember(
					"GetHTTPCapabilities", BindingFlags.Default |
					BindingFlags.InvokeMethod, null, p.pluginObject, null
					);
					p.pluginHandlers = (string[])l_Type.InvokeMember(
					"GetHTTPRequests", BindingFlags.Default |
					BindingFlags.InvokeMethod, null, p.pluginObject, null
					);
					p.pluginVersions = (int)l_Type.InvokeMember(
						"GetHTTPVersion", BindingFlags.Default |
						BindingFlags.InvokeMethod, null, p.pluginObject, null
					);
					l_Type.InvokeMember(
						"SetRNSIP", BindingFlags.Default |
						BindingFlags.InvokeMethod, null, p.pluginObject, new Object[] { ipaddress }
					);
					l_Type.InvokeMember(
						"SetRNSPort", BindingFlags.Default |
						BindingFlags.InvokeMethod, null, p.pluginObject, new Object[] { listenPort }
					);
					l_Type.InvokeMember(
						"SetDelimeter", BindingFlags.Default |
						BindingFlags.InvokeMethod, null, p.pluginObject, new Object[] { delimeter }
					);
					return p;
				}
				catch (Exception)
				{
					//check next TYPE
					continue;
				}
			}
			return null;
		}

		/// <summary>
		/// True when the text after the first "\r\n\r\n" is exactly contentLength characters, or
		/// two more for a trailing CRLF. E.g. with the blank line at 96, contentStart is 100, and
		/// with contentLength 50 the text must be 150 or 152 long. Any other length gives false,
		/// and later passes use the byte-count test in ReadCallBack.
		/// </summary>
		protected bool gotContent(int contentLength, string message)
		{
			if (message.IndexOf("\r\n\r\n") > 0)
			{
				int contentStart = message.IndexOf("\r\n\r\n") + 4;
				//content may be followed by a trailing line break
				if (message.Length - contentLength == contentStart)
				{
					return true;
				}
				if (message.Length - contentLength - 2 == contentStart)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The outer search finds the text anywhere in any case, but the loop wants a line that
		/// starts with it; when none does, this logs and returns 0, which is treated as no body.
		/// </summary>
		protected int getContentLength(string message)
		{
			if (message.ToLower().IndexOf("content-length:") >= 0)
			{
				StringReader tmpStr = new StringReader(message);
				String lineRead = tmpStr.ReadLine();
				while (lineRead != null && (!lineRead.ToLower().StartsWith("content-length:")))
				{
					lineRead = tmpStr.ReadLine();
				}
				if (lineRead == null)
				{
					WiRNSMain.WiRNSLogger.Log("Missing Content Length!");
					return 0;
				}
				// Skips the 15 characters of "content-length:" and trims, e.g. "Content-Length:
				// 42" gives " 42" and then 42; a non-numeric value throws FormatException.
				int tmpContentSize = int.Parse(lineRead.Substring(15, lineRead.Length - 15).Trim());
				return tmpContentSize;
			}
			return 0;
		}

		/// <summary>
		/// Responses that do not start with HTTP/1.1 always close the connection.
		/// </summary>
		protected bool keepConnection(byte[] messageData)
		{
			bool bReturnValue = false;
			String txt = Encoding.Default.GetString(messageData);

			//An HTTP/1.1 response with a Content-Length stays connected unless it asks to close.
			if (txt.StartsWith("HTTP/1.1"))
			{
				StringReader t = new StringReader(txt);
				String lines = t.ReadLine();
				bool contentlengthfound = false;
				// Stops at a blank line, at the end of the text, or at a Connection line, so a
				// Content-Length that comes after a Connection header is never seen.
				while (lines != null && lines.Length > 0 && !lines.ToLower().StartsWith("connection:"))
				{
					lines = t.ReadLine();
					if ((lines != null) && (lines.ToLower().StartsWith("content-length:")))
					{
						contentlengthfound = true;
					}
				}

				// E.g. "HTTP/1.1 200 OK", "Content-Length: 5", "Connection: close" stops at the
				// last line and returns false; without that line, the loop stops at the blank line
				// and returns true.
				if (contentlengthfound)
				{
					if ((lines == null) || (!lines.ToLower().Contains("close")))
					{
						bReturnValue = true;
					}
				}
			}
			return bReturnValue;
		}
	}
}
