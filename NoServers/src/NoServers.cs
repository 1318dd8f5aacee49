using System;
using System.Net.Sockets;
using WiRNS;

//filename: noservers.cs
//description: This file initializes and configures the plugin
namespace WiRNS
{
	public class NoServers
	{
		/// <summary>
		/// Each server ends with a newline, and the list is built once per instance from the
		/// config.
		/// </summary>
		private string servers = WiRNSMain.config.production + "\n"
			+ WiRNSMain.config.production_1 + "\n"
			+ WiRNSMain.config.production_2 + "\n"
			+ WiRNSMain.config.production_backup + "\n";
		private static int CAP_HANDLES_GET = 0x02;
		private static int VERSION_HANDLES_HTTP11 = 11;

		public int GetHTTPCapabilities()
		{
			//return the capabilities of the plugin, in this case, it handles only HTTP GETS
			return CAP_HANDLES_GET;
		}

		public int GetHTTPVersion()
		{
			//return the HTTP version that this plugin supports
			return VERSION_HANDLES_HTTP11;
		}

		public string[] GetHTTPRequests()
		{
			//return the HTPP requests that this plugin handles
			string[] newstring = new string[1];
			newstring[0] = @"/cgi-bin/2.0/getservers.pl";
			return newstring;
		}

		public void SetRNSIP(string rnsip)
		{
		}

		public void SetRNSPort(int rnsport)
		{
		}

		public void SetDelimeter(string delimeter)
		{
		}

		public void SetDBDSN(string dsn)
		{
		}


		public byte[] HandleMessage(string message, byte[] data, Socket handler)
		{
			//the message string has the HTTP message from the settops.
			char[] seperators = { '\n' };
			string[] parameters = message.Split(seperators);
			string serialnumber = WiRNSMain.GetSerialNumber(parameters);
			string remoteIP = handler.RemoteEndPoint.ToString();
			// Drops the port from the "address:port" form of the endpoint.
			if (remoteIP.IndexOf(":") >= 0)
				remoteIP = remoteIP.Substring(0, remoteIP.IndexOf(":"));
			string clientIP = "";
			if (remoteIP.Length > 0)
				clientIP = " for " + remoteIP;
			string domain = WiRNSMain.config.wirnsdomain;
			string domainstring = "";
			string busyservers = servers;

			// When the configured domain already is the original one, the list goes out unchanged.
			if (domain != "replaytv.net")
			{
				// A null result means the recorder's serial is not flagged, so it keeps the
				// configured domain and the log notes it.
				if (WiRNSMain.GetExists(serialnumber, "servers.no", true) == null)
				{
					domainstring = " (domain: " + domain + ")";
				}
				else
				{
					domain = "replaytv.net";
					// Every occurrence of the configured domain in the list is rewritten, pointing
					// flagged recorders at the original service.
					busyservers = servers.Replace(WiRNSMain.config.wirnsdomain, domain);
				}
			}
			WiRNSMain.WiRNSLogger.Log("[PLUGIN] NoServers initialized" + domainstring + clientIP + ".");
			// The "r" format does not convert time zones, so the time is made UTC first.
			string message_date = string.Format("{0:r}", DateTime.Now.ToUniversalTime());
			// Content-Length counts characters, so it equals the byte count only while every
			// server name encodes to one byte.
			return System.Text.Encoding.Default.GetBytes
				(
				"HTTP/1.1 200 OK\r\nDate: " + message_date
				+ "\r\nServer: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29"
				+ "\r\nLast-Modified: Thu, 31 Oct 2002 18:08:29 GMT\r\nContent-Length: " + busyservers.Length
				+ "\r\nContent-Type: text/plain\r\n\r\n" + busyservers
				);
		}
	}
}
