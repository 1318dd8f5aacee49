using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace WiRNS.Replay
{
	/// <summary>
	/// The server's own HTTP calls: requests passed on to the upstream service or to a box.
	/// </summary>
	public class HTTPClient
	{
		/// <summary>
		/// Passes a box's request to the upstream service (config.production).
		/// </summary>
		public static byte[] ProxyRequest(string request, bool withHeaders)
		{
			return ProxyRequest(request, withHeaders, WiRNSMain.config.production, false);
		}

		/// <summary>
		/// Sends the request as it came to host ("name" or "name:port", port 80 by default) and
		/// returns the whole reply, or only its body when withHeaders is false. Unless http11,
		/// it goes as HTTP/1.0; either way the connection closes after the reply.
		/// </summary>
		public static byte[] ProxyRequest(string request, bool withHeaders, string host, bool http11)
		{
			string[] hostPort = host.Split(':');
			int port = (hostPort.Length > 1) ? Convert.ToInt32(hostPort[1]) : 80;
			string[] lines = request.Replace("\r", "").Split('\n');
			string send = http11 ? lines[0] : lines[0].Replace(" HTTP/1.1", " HTTP/1.0");
			for (int i = 1; i < lines.Length && lines[i].Length > 0; i++)
			{
				string name = lines[i].ToLower();
				if (!name.StartsWith("connection:") && !name.StartsWith("keep-alive:"))
					send += "\r\n" + lines[i];
			}
			send += "\r\nConnection: close\r\n\r\n";

			TcpClient client = new TcpClient(hostPort[0], port);
			NetworkStream stream = client.GetStream();
			byte[] data = Encoding.Default.GetBytes(send);
			stream.Write(data, 0, data.Length);
			MemoryStream reply = new MemoryStream();
			stream.CopyTo(reply);
			client.Close();
			byte[] response = reply.ToArray();
			if (withHeaders)
				return response;
			int bodyStart = Encoding.Default.GetString(response).IndexOf("\r\n\r\n");
			byte[] body = new byte[(bodyStart < 0) ? 0 : response.Length - bodyStart - 4];
			Array.Copy(response, response.Length - body.Length, body, 0, body.Length);
			return body;
		}
	}
}
