/*
 * Answers HTTP GET requests for one CGI path with an empty 304 Not Modified reply. The host reads
 * the capability, version and path getters, then passes the raw request text and client socket to
 * HandleMessage. It logs the client address and any name query value, then returns the fixed
 * response bytes.
 */
using System;
using System.Text;
using System.Timers;
using System.Net.Sockets;
using WiRNS;
using WiRNS.Logger;

namespace WiRNS
{
    public class NoReplayZones

    {
		private const int CAP_HANDLES_GET = 1 << 1;
		private const int VERSION_HANDLES_HTTP11 = 11;
		
		// Called to determine features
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
			string[] temp = new string[1];
			temp[0] = @"/cgi-bin/2.0/getmirror2.pl";
			return temp;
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

        // parse the request values
        string requestHeader = message;
        string[] requestHeaders = requestHeader.Split('\n');
        // The first request line splits on spaces, so index 1 is the target: "GET
        // /cgi-bin/2.0/getmirror2.pl?name=box HTTP/1.1" gives
        // "/cgi-bin/2.0/getmirror2.pl?name=box", and splitting on '?' leaves the query at index 1.
        string[] requestMessage = requestHeaders[0].Split(' ');
        string requestType = requestMessage[1];
        string[] requestValues = requestType.Split('?');
        // get the tranced device ip
        string remoteIp = handler.RemoteEndPoint.ToString();
        if (remoteIp.IndexOf(":") >= 0) { remoteIp = remoteIp.Substring(0, remoteIp.IndexOf(":")); }
        // write logs
        string log = "";
        if (remoteIp.Length > 0) { log = " for " + remoteIp; }
        string name = requestValues.Length > 1 ? getName(requestValues[1]) : "";
        WiRNSMain.WiRNSLogger.Log("[PLUGIN] NoReplayZones initialized (" + name + ")" + log + ".");

		// The "r" format gives the RFC 1123 pattern that the HTTP Date header uses.
		string modDate = string.Format("{0:r}", DateTime.Now.ToUniversalTime());
		string body = @"HTTP/1.1 304 Not Modified" + "\r\n" +
        @"Date: " + modDate + "\r\n" +
		@"Server: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29" + "\r\n" +
	    @"Content-Length: 0" + "\r\n" +
		@"Content-Type: text/plain" + "\r\n" +
	    @"" + "\r\n";

			return Encoding.Default.GetBytes(body);
		}
    private static string getName( string requestValues)
    {
        // Returns the first "name" value: "a=1&name=box" gives "box". A pair with no '=' is
        // skipped, and no match gives "".
        string[] values = requestValues.Split('&');
        foreach (string y in values)
        {
            string[] s = y.Split('=');
            if (s[0] == "name" && s.Length > 1)
                return s[1];
        }
        return "";
    }
    }
}
