// Stand-in for the upstream DVR service (config.production), which can't be had here.
// It answers each request on 127.0.0.1 from the files of a folder of its own: the file named by
// the request's path and query (e.g. cgi-bin/2.0/getzipcode2.pl?zip=10001), else by its path
// alone, as a 200 reply; else 404. It keeps the request lines it was sent.
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;

namespace WiRNS.Stubs
{
	public class UpstreamServer : TcpStandIn
	{
		public ArrayList Requests = ArrayList.Synchronized(new ArrayList());

		public UpstreamServer(string dataFolder, int port) : base(dataFolder, port)
		{
		}

		protected override void Answer(Stream stream)
		{
			string head = "";
			while (!head.EndsWith("\r\n\r\n"))
			{
				int b = stream.ReadByte();
				if (b < 0)
					return;
				head += (char)b;
			}
			string requestLine = head.Substring(0, head.IndexOf("\r\n"));
			int at = head.ToLower().IndexOf("\r\ncontent-length: ");
			int length = (at < 0) ? 0 : Convert.ToInt32(head.Substring(at + 18, head.IndexOf("\r\n", at + 2) - at - 18));
			string content = "";
			while (content.Length < length)
				content += (char)stream.ReadByte();
			Requests.Add((content.Length > 0) ? requestLine + "\r\n\r\n" + content : requestLine);
			string target = requestLine.Split(' ')[1];
			string file = Path.Combine(dataFolder, target.TrimStart('/'));
			if (!File.Exists(file) && target.IndexOf('?') >= 0)
				file = Path.Combine(dataFolder, target.Substring(0, target.IndexOf('?')).TrimStart('/'));
			byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
			string status = File.Exists(file) ? "200 OK" : "404 Not Found";
			byte[] reply = Encoding.GetEncoding(28591).GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
			stream.Write(reply, 0, reply.Length);
			stream.Write(body, 0, body.Length);
		}

		/// <summary>
		/// UpstreamServer.exe folder port: serves the folder until stopped (Ctrl+C).
		/// </summary>
		public static void Main(string[] args)
		{
			UpstreamServer server = new UpstreamServer(args[0], Convert.ToInt32(args[1]));
			Console.WriteLine("Upstream stand-in on 127.0.0.1:" + server.Port + " serving " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
