// Shared by the plain TCP stand-ins in stubs/ (UpstreamServer, MailServer): a server on
// 127.0.0.1 that serves a folder of its own, each connection answered by the stand-in's Answer.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WiRNS.Stubs
{
	public abstract class TcpStandIn
	{
		protected string dataFolder;
		private TcpListener listener;

		protected TcpStandIn(string dataFolder, int port)
		{
			this.dataFolder = dataFolder;
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Thread thread = new Thread(new ThreadStart(Serve));
			thread.IsBackground = true;
			thread.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public void Stop()
		{
			listener.Stop();
		}

		private void Serve()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					try
					{
						Answer(client.GetStream());
					}
					catch (IOException) { }
					client.Close();
				}
			}
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
		}

		/// <summary>
		/// Answers one connection; it is closed afterwards.
		/// </summary>
		protected abstract void Answer(Stream stream);
	}
}
