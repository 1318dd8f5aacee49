// Shared by the HTTP stand-ins in stubs/ (ListingsServer, PPVSiteServer, DvrBoxServer,
// RddnsServer): a server on the port given that serves a folder of its own, each request answered
// by the stand-in's Answer. It takes any host name, so that a server name pointed at 127.0.0.1
// in the hosts file reaches it.
using System;
using System.Net;
using System.Threading;

namespace WiRNS.Stubs
{
	public abstract class HttpStandIn
	{
		protected string dataFolder;
		private HttpListener listener = new HttpListener();

		protected HttpStandIn(string dataFolder, int port)
		{
			this.dataFolder = dataFolder;
			listener.Prefixes.Add("http://*:" + port + "/");
			listener.Start();
			Thread thread = new Thread(new ThreadStart(Serve));
			thread.IsBackground = true;
			thread.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		/// <summary>
		/// The body of the reply; the status and content type are set on the context.
		/// </summary>
		protected abstract byte[] Answer(HttpListenerContext context);

		private void Serve()
		{
			try
			{
				while (true)
				{
					HttpListenerContext context = listener.GetContext();
					byte[] body = Answer(context);
					context.Response.ContentLength64 = body.Length;
					context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				}
			}
			catch (HttpListenerException) { }
			catch (ObjectDisposedException) { }
		}
	}
}
