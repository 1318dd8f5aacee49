using System;
using System.IO;
using System.Net;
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
			return ProxyRequest(request, new byte[0], withHeaders, host, http11);
		}

		/// <summary>
		/// The same, with data sent as the request's body.
		/// </summary>
		public static byte[] ProxyRequest(string request, byte[] data, bool withHeaders, string host, bool http11)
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
			byte[] head = Encoding.Default.GetBytes(send);
			stream.Write(head, 0, head.Length);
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

		public static byte[] Get(string url)
		{
			return Get(url, -1);
		}

		/// <summary>
		/// The body of a GET of url; timeout in milliseconds, -1 for the default. Throws when the
		/// host does not answer or answers with an error.
		/// </summary>
		public static byte[] Get(string url, int timeout)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			if (timeout > 0)
				request.Timeout = request.ReadWriteTimeout = timeout;
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			MemoryStream body = new MemoryStream();
			response.GetResponseStream().CopyTo(body);
			response.Close();
			return body.ToArray();
		}

		public static string GetAsString(string url)
		{
			return GetAsString(url, -1);
		}

		public static string GetAsString(string url, int timeout)
		{
			return Encoding.Default.GetString(Get(url, timeout));
		}

		/// <summary>
		/// The body of a POST request: data when the server read it apart, else what follows
		/// the headers in message.
		/// </summary>
		public static string GetPostData(string message, byte[] data)
		{
			if (data != null && data.Length > 0)
				return Encoding.Default.GetString(data);
			int bodyStart = message.IndexOf("\r\n\r\n");
			return (bodyStart < 0) ? "" : message.Substring(bodyStart + 4);
		}

		/// <summary>
		/// True when host ("name" or "name:port", port 80 by default) takes a connection within
		/// three seconds.
		/// </summary>
		public static bool hostIsReachable(string host)
		{
			string[] hostPort = host.Split(':');
			TcpClient client = new TcpClient();
			try
			{
				IAsyncResult connect = client.BeginConnect(hostPort[0], (hostPort.Length > 1) ? Convert.ToInt32(hostPort[1]) : 80, null, null);
				bool reached = connect.AsyncWaitHandle.WaitOne(3000) && client.Connected;
				if (reached)
					client.EndConnect(connect);
				return reached;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				client.Close();
			}
		}
	}
}
