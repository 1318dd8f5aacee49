/*
 * Answers the one request path it lists with an empty HTTP 304 Not Modified reply, whatever the
 * message or data; its setters accept configuration but store nothing.
 */
using System;
using System.Text;

namespace WiRNS
{
	public class NoPhoneNumbers
	{
		private static int CAP_HANDLES_GET                = 0x00000002;
		private static int VERSION_HANDLES_HTTP11         = 11;

		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_GET;
		}

		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_HTTP11;
		}

		public string[] GetHTTPRequests()
		{
			string[] httpRequests = new string[1];

			// This single path is the only request this handler reports.
			httpRequests[0]="/cgi-bin/2.0/getglobaldial3.pl";
			
			return httpRequests;
		}

		/// <summary>
		/// Each setter discards its argument, so no state carries between calls.
		/// </summary>
		public void SetRNSIP(string rnsip) { return ; }

		public void SetRNSPort(int rnsport) { return ; }

		public void SetDelimeter(string delimeter) { return ; }

		public void SetDBDSN(string dsn) { return ; }

		public byte[] HandleMessage(string message, byte[] data)
		{
			string[] parsedMessage = message.Split('\n');

			WiRNSMain.WiRNSLogger.Log("[PLUGIN] NoPhoneNumbers initialized.");

			// Setup response header.

			string dateTime = String.Format("{0:r}",DateTime.Now.ToUniversalTime());

			// The blank line after Content-Length 0 ends the headers, so no body follows.
			String reply  = "HTTP/1.1 304 Not Modified\r\n";
				reply += "Date: " + dateTime +"\r\n";
				reply += "Server: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\n";
				reply += "Content-Length: 0\r\n";
				reply += "Content-Type: text/plain\r\n\r\n";

			return System.Text.Encoding.Default.GetBytes(reply);

		}

		public NoPhoneNumbers()
		{	}
	}
}
