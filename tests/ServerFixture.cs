using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using WiRNS;
using WiRNS.Stubs;
using Xunit;

namespace WiRNS.Tests
{
	/// <summary>
	/// The program as WiRNS.exe starts it, once for all tests: a data folder and registry of its
	/// own, configured for a free port on 127.0.0.1, with the upstream stand-in in place of
	/// config.production.
	/// </summary>
	public class ServerFixture : IDisposable
	{
		public string DataPath;
		public UpstreamServer Upstream;

		public ServerFixture()
		{
			// The stand-ins answer in this process, on its thread pool: enough threads that a
			// box's reply is not held up behind the server's waiting timers.
			System.Threading.ThreadPool.SetMinThreads(64, 64);
			string root = Path.Combine(Path.GetTempPath(), "wirns-test-" + Guid.NewGuid().ToString("N"));
			if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
			DataPath = Path.Combine(root, "data");
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration");
			key.SetValue("configured", "true");
			key.SetValue("wirnsip", "127.0.0.1");
			key.SetValue("wirnsport", FreePort().ToString());
			key.Close();
			Directory.CreateDirectory(Path.Combine(root, "upstream"));
			Upstream = new UpstreamServer(Path.Combine(root, "upstream"), 0);
			Start();
		}

		public void Start()
		{
			WiRNSMain.Start(DataPath);
			WiRNSMain.config.production = "127.0.0.1:" + Upstream.Port;
		}

		public void Restart()
		{
			WiRNSMain.Stop();
			Start();
		}

		public static string Body(string reply)
		{
			return reply.Substring(reply.IndexOf("\r\n\r\n") + 4);
		}

		public void Dispose()
		{
			WiRNSMain.Stop();
			Upstream.Stop();
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static void SetConfig(string name, string value)
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration");
			key.SetValue(name, value);
			key.Close();
		}

		public string Log(string name)
		{
			using (FileStream file = new FileStream(Path.Combine(DataPath, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				return new StreamReader(file, Encoding.Default).ReadToEnd();
		}

		/// <summary>
		/// Sends a request to the main server as a box sends it; returns the whole reply.
		/// </summary>
		public static string Get(string path)
		{
			return Send(WiRNSMain.config.wirnsportnum, "GET " + path + " HTTP/1.1\r\nHost: production.replaytv.net\r\n\r\n");
		}

		/// <summary>
		/// Posts a form to the main server as a browser posts it; returns the whole reply.
		/// </summary>
		public static string Post(string path, string form)
		{
			return Send(WiRNSMain.config.wirnsportnum, "POST " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + form.Length + "\r\n\r\n" + form);
		}

		public static string Send(int port, string request)
		{
			// The server opens its port on a thread of its own once it has started: a refused
			// connection is tried again for a while.
			TcpClient client = null;
			for (int i = 0; client == null; i++)
			{
				try
				{
					client = new TcpClient("127.0.0.1", port);
				}
				catch (SocketException)
				{
					if (i == 50)
						throw;
					System.Threading.Thread.Sleep(200);
				}
			}
			client.ReceiveTimeout = 10000;
			NetworkStream stream = client.GetStream();
			byte[] data = Encoding.Default.GetBytes(request);
			stream.Write(data, 0, data.Length);
			MemoryStream reply = new MemoryStream();
			byte[] buffer = new byte[65536];
			int length = -1;
			int read;
			while ((length < 0 || reply.Length < length) && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				reply.Write(buffer, 0, read);
				string text = Encoding.Default.GetString(reply.ToArray());
				int end = text.IndexOf("\r\n\r\n");
				int at = text.IndexOf("Content-Length: ");
				if (end > 0 && at > 0 && at < end)
					length = end + 4 + Convert.ToInt32(text.Substring(at + 16, text.IndexOf("\r\n", at) - at - 16));
			}
			client.Close();
			return Encoding.Default.GetString(reply.ToArray());
		}
	}

	[CollectionDefinition("server")]
	public class ServerCollection : ICollectionFixture<ServerFixture>
	{
	}
}
