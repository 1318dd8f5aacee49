// Stand-in for a DVR box on the network, which can't be had here. On 127.0.0.1:port it answers
// the calls the server makes of a box from a folder of its own, read anew for each request:
// unit.txt (name=, model=, serial=, isn=, nickname= lines), snapshot.dat (its guide snapshot,
// dated by the file's last write), screenshot.bmp (its screen, /screenshot.bmp; 404 without one)
// and the folders under it (Photo, Video: its file system, for /httpfs-*; Video/<showid>.mpg,
// .ndx and .evt are also the shows it sends to another unit, /ivs-IVSGetFileChunk). It keeps
// the remote-control codes (Codes) and the record requests (Records) it is sent, and answers the
// UPnP (SSDP) search for its device type, sent to 239.255.255.250:1900 on the loopback
// interface, with the place of its description.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WiRNS.Replay;

namespace WiRNS.Stubs
{
	public class DvrBoxServer : HttpStandIn
	{
		private const string DeviceType = "urn:replaytv-com:device:ReplayDevice:1";
		public ArrayList Codes = ArrayList.Synchronized(new ArrayList());
		public ArrayList Records = ArrayList.Synchronized(new ArrayList());
		private Encoding bytes = Encoding.GetEncoding(28591);
		private int port;
		private UdpClient ssdp = new UdpClient();

		public DvrBoxServer(string dataFolder, int port) : base(dataFolder, port)
		{
			this.port = port;
			ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			ssdp.Client.Bind(new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));
			ssdp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), IPAddress.Loopback);
			Thread thread = new Thread(new ThreadStart(AnswerSearches));
			thread.IsBackground = true;
			thread.Start();
		}

		public int Port
		{
			get { return port; }
		}

		public new void Stop()
		{
			ssdp.Close();
			base.Stop();
		}

		private string Unit(string key)
		{
			foreach (string line in File.ReadAllLines(Path.Combine(dataFolder, "unit.txt")))
			{
				if (line.StartsWith(key + "="))
					return line.Substring(key.Length + 1);
			}
			return "";
		}

		private void AnswerSearches()
		{
			try
			{
				while (true)
				{
					IPEndPoint sender = null;
					string search = Encoding.ASCII.GetString(ssdp.Receive(ref sender));
					if (!search.StartsWith("M-SEARCH") || (search.IndexOf(DeviceType) < 0 && search.IndexOf("ssdp:all") < 0))
						continue;
					byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nST: " + DeviceType + "\r\nUSN: uuid:" + Unit("serial") +
						"::" + DeviceType + "\r\nLOCATION: http://127.0.0.1:" + port + "/Device_Descr.xml\r\n\r\n");
					ssdp.Send(reply, reply.Length, sender);
				}
			}
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
		}

		/// <summary>
		/// An /httpfs- call's values: its query is __Q_= and the hex of "name=...&pos=..." with
		/// each byte XORed in turn with the key "httpfs" (the box's side of
		/// ReplayCrypt.HTTPFSEncrypt), or else plain.
		/// </summary>
		private Hashtable FsValues(Uri url)
		{
			string query = Uri.UnescapeDataString(url.Query.TrimStart('?'));
			if (query.StartsWith("__Q_="))
			{
				query = bytes.GetString(ReplayCrypt.HTTPFSDecrypt(ReplayCrypt.HexStringToByteArray(query.Substring(5))));
			}
			Hashtable values = new Hashtable();
			foreach (string pair in query.Split('&'))
				values[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
			return values;
		}

		protected override byte[] Answer(HttpListenerContext context)
		{
			string command = context.Request.Url.AbsolutePath;
			Hashtable fs = FsValues(context.Request.Url);
			string name = ((string)fs["name"] ?? "").Trim('"');
			string local = Path.Combine(dataFolder, name.TrimStart('/'));
			long pos = Convert.ToInt64(fs["pos"] ?? "0");
			string reply = "80820005\n";
			switch (command)
			{
				case "/http_replay_guide-get_snapshot":
					string snapshot = Path.Combine(dataFolder, "snapshot.dat");
					if (!File.Exists(snapshot))
						break;
					int time = (int)(File.GetLastWriteTimeUtc(snapshot) - new DateTime(1970, 1, 1)).TotalSeconds;
					if (context.Request.QueryString["guide_file_name"] == time.ToString())
						return bytes.GetBytes("00000000\nguide_file_name=upToDate\n");
					string guide = bytes.GetString(File.ReadAllBytes(snapshot));
					return bytes.GetBytes("00000000\nguide_file_name=" + time + "\nRemoteFileName=" + time + "\nFileLength=" + guide.Length +
						"\n#####ATTACHED_FILE_START#####" + guide + "#####ATTACHED_FILE_END#####");
				case "/Device_Descr.xml":
					context.Response.ContentType = "text/xml";
					return Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>\n<root xmlns=\"urn:schemas-upnp-org:device-1-0\">\n<URLBase>http://127.0.0.1:" + port + "/</URLBase>\n<device>\n" +
						"  <deviceType>" + DeviceType + "</deviceType>\n  <friendlyName>" + Unit("name") + "</friendlyName>\n  <modelNumber>" + Unit("model") + "</modelNumber>\n" +
						"  <serialNumber>" + Unit("serial") + "</serialNumber>\n</device>\n</root>\n");
				case "/screenshot.bmp":
					string screen = Path.Combine(dataFolder, "screenshot.bmp");
					if (File.Exists(screen))
						return File.ReadAllBytes(screen);
					context.Response.StatusCode = 404;
					break;
				case "/ivs-IVSGetUnitInfo":
					return Encoding.UTF8.GetBytes("<?xml version='1.0' encoding='UTF-8'?>\n<UnitInfo isn=\"" + Unit("isn") + "\" nickname=\"" + Unit("nickname") + "\" />\n");
				case "/ivs-IVSGetFileChunk":
					// A show's file sent to another unit: up to chunksize bytes from start of
					// Video/<showid>.<ext>, between the chunk markers.
					string shown = Path.Combine(dataFolder, "Video", Path.GetFileName(context.Request.QueryString["filepath"] ?? ""));
					if (context.Request.QueryString["isn"] != Unit("isn") || !File.Exists(shown))
						return bytes.GetBytes("2001 File Not Found");
					byte[] content = File.ReadAllBytes(shown);
					long start = Math.Min(Convert.ToInt64(context.Request.QueryString["start"]), content.Length);
					int length = (int)Math.Min(content.Length - start, Convert.ToInt64(context.Request.QueryString["chunksize"]));
					return bytes.GetBytes("#####REPLAY_CHUNK_START#####4194304#####0\r\n" + bytes.GetString(content, (int)start, length) + "#####REPLAY_CHUNK_END#####\r\n");
				case "/httputils-sendciomessage":
					Codes.Add(context.Request.QueryString["cioc"]);
					reply = "0\n";
					break;
				case "/http_replay_guide-record_show":
					Records.Add(context.Request.QueryString["record_request"]);
					reply = "record_result=0x0\n";
					break;
				case "/http_replay_guide-delete_show":
					string[] show = Directory.GetFiles(Path.Combine(dataFolder, "Video"), Convert.ToInt32(context.Request.QueryString["show_id"], 16) + ".*");
					foreach (string file in show)
						File.Delete(file);
					reply = (show.Length > 0) ? "00000000\n" : reply;
					break;
				case "/httpfs-volinfo":
					if (Directory.Exists(local))
					{
						long inUse = 0;
						foreach (string file in Directory.GetFiles(local, "*", SearchOption.AllDirectories))
							inUse += new FileInfo(file).Length;
						reply = "00000000\ncap=" + new DriveInfo(Path.GetFullPath(local)).TotalSize + "\ninuse=" + inUse + "\n";
					}
					break;
				case "/httpfs-ls":
					if (Directory.Exists(local))
					{
						reply = "00000000\n";
						foreach (string entry in Directory.GetFileSystemEntries(local))
							reply += Path.GetFileName(entry) + "\n";
					}
					break;
				case "/httpfs-fstat":
					if (Directory.Exists(local))
						reply = "00000000\ntype=d\nsize=-1\n";
					else if (File.Exists(local))
						reply = "00000000\ntype=f\nsize=" + new FileInfo(local).Length + "\n";
					break;
				case "/httpfs-readfile":
					if (File.Exists(local))
					{
						byte[] data = File.ReadAllBytes(local);
						byte[] part = new byte[Math.Max(0, data.Length - pos)];
						Array.Copy(data, data.Length - part.Length, part, 0, part.Length);
						return part;
					}
					break;
				case "/httpfs-rm":
					if (Directory.Exists(local))
						Directory.Delete(local, true);
					else if (File.Exists(local))
						File.Delete(local);
					else
						break;
					reply = "00000000\n";
					break;
				case "/httpfs-mkdir":
					Directory.CreateDirectory(local);
					reply = "00000000\n";
					break;
				case "/httpfs-create":
					if (Directory.Exists(Path.GetDirectoryName(local)))
					{
						File.WriteAllBytes(local, new byte[0]);
						reply = "00000000\n";
					}
					break;
				case "/httpfs-writefile":
					if (File.Exists(local))
					{
						FileStream file = new FileStream(local, FileMode.Open);
						file.Position = pos;
						context.Request.InputStream.CopyTo(file);
						file.Close();
						reply = "00000000\n";
					}
					break;
				default:
					context.Response.StatusCode = 404;
					break;
			}
			return bytes.GetBytes(reply);
		}

		/// <summary>
		/// DvrBoxServer.exe folder port: serves the folder until stopped (Ctrl+C).
		/// </summary>
		public static void Main(string[] args)
		{
			new DvrBoxServer(args[0], Convert.ToInt32(args[1]));
			Console.WriteLine("DVR box stand-in on 127.0.0.1:" + args[1] + " serving " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
