// Stand-in for the unit directory (RDDNS), which can't be had here. On 127.0.0.1:port it keeps
// the ISN -> address and port entries it is sent (/rd/servlet/ul?q=, "isn=..&port=..[&ip=..]";
// without ip, the sender's address) and answers lookups from them: /rd/servlet/gu?q= ("isn=..")
// with the unit's ticket, /rd/servlet/rl?q= ("ip=..[&port=..]") with the ISNs at that address.
// Queries come as hex of ReplayCrypt.RDDNSEncrypt, replies go as ReplayCrypt.RDDNSEncrypt bytes.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using WiRNS.Replay;

namespace WiRNS.Stubs
{
	public class RddnsServer : HttpStandIn
	{
		/// <summary>
		/// ISN -> string[] { ip, port }.
		/// </summary>
		private Hashtable units = Hashtable.Synchronized(new Hashtable());
		private int port;

		public RddnsServer(int port) : base(null, port)
		{
			this.port = port;
		}

		public int Port
		{
			get { return port; }
		}

		protected override byte[] Answer(HttpListenerContext context)
		{
			string reply = "<ReplayError code=\"1\" type=\"SERVER\" id=\"-1\" msg=\"Bad request\" />";
			NameValueCollection query = null;
			try
			{
				query = HttpUtility.ParseQueryString(Encoding.Default.GetString(ReplayCrypt.RDDNSDecrypt(ReplayCrypt.HexStringToByteArray(context.Request.QueryString["q"]))));
			}
			catch (Exception) { }
			string notFound = "<ReplayError code=\"2\" type=\"UNIT\" id=\"1\" msg=\"ISN not found\" />";
			switch ((query == null) ? "" : context.Request.Url.AbsolutePath)
			{
				case "/rd/servlet/ul":
					if (query["isn"] == null)
						break;
					units[query["isn"]] = new string[] { query["ip"] ?? context.Request.RemoteEndPoint.Address.ToString(), query["port"] };
					reply = "1000 OK";
					break;
				case "/rd/servlet/gu":
					string[] unit = (string[])units[query["isn"] ?? ""];
					reply = (unit == null) ? notFound : "<UnitTicket isn=\"" + query["isn"] + "\" ip=\"" + unit[0] + "\" port=\"" + unit[1] + "\" />";
					break;
				case "/rd/servlet/rl":
					string isns = "";
					foreach (DictionaryEntry entry in units)
					{
						string[] at = (string[])entry.Value;
						if (at[0] == query["ip"] && (query["port"] == null || at[1] == query["port"]))
							isns += ((isns.Length > 0) ? "," : "") + entry.Key;
					}
					reply = (isns.Length == 0) ? notFound : "<ReverseLookup isnlist=\"" + isns + "\" />";
					break;
			}
			return ReplayCrypt.RDDNSEncrypt(reply);
		}

		/// <summary>
		/// RddnsServer.exe port: serves until stopped (Ctrl+C).
		/// </summary>
		public static void Main(string[] args)
		{
			new RddnsServer(Convert.ToInt32(args[0]));
			Console.WriteLine("Unit directory stand-in on 127.0.0.1:" + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
