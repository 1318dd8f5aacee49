// Stand-in for the update server, which can't be had here. On 127.0.0.1:port it serves the files
// of a folder of its own by their path under it (the manifest files3.txt and the files it names),
// each with its file time as Last-Modified: a request whose If-Modified-Since is not older than
// the file gets 304 and no body, a missing file 404. It keeps the paths it sent in full.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace WiRNS.Stubs
{
	public class UpdateServer : HttpStandIn
	{
		public ArrayList Sent = ArrayList.Synchronized(new ArrayList());

		public UpdateServer(string dataFolder, int port) : base(dataFolder, port)
		{
		}

		protected override byte[] Answer(HttpListenerContext context)
		{
			string path = context.Request.Url.AbsolutePath.TrimStart('/');
			string file = Path.Combine(dataFolder, path);
			if (path == "" || !File.Exists(file))
			{
				context.Response.StatusCode = 404;
				return new byte[0];
			}
			DateTime modified = File.GetLastWriteTimeUtc(file);
			modified = modified.AddTicks(-(modified.Ticks % TimeSpan.TicksPerSecond));
			string since = context.Request.Headers["If-Modified-Since"];
			if (since != null && DateTime.ParseExact(since, "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) >= modified)
			{
				context.Response.StatusCode = 304;
				return new byte[0];
			}
			context.Response.AddHeader("Last-Modified", modified.ToString("r", CultureInfo.InvariantCulture));
			Sent.Add(path);
			return File.ReadAllBytes(file);
		}

		public static void Main(string[] args)
		{
			new UpdateServer(args[0], Convert.ToInt32(args[1]));
			Console.WriteLine("Update server stand-in on 127.0.0.1:" + args[1] + " serving " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
