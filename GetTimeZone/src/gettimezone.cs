/*
 * Answers a time-zone HTTP request as a plugin: it reports GET capability, HTTP/1.1 and a single
 * request path, and HandleMessage builds the reply. HandleMessage parses the header lines of the
 * raw request and reads the time-zone settings from the registry. It then returns either a
 * plain-text body holding the configured zone or an empty 200 response, logging the choice with
 * the client address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WiRNS
{
	public class GetTimeZone
	{

		/// <summary>
		/// Returned as the capability flag; no other flags are combined with it.
		/// </summary>
		static int CAP_HANDLES_GET = 0x02;
		static int VERSION_HANDLES_HTTP11 = 11;

		public int GetHTTPCapabilities(){
			return CAP_HANDLES_GET;
		}

		public int GetHTTPVersion(){
			return VERSION_HANDLES_HTTP11;
		}

		public string[] GetHTTPRequests(){

			string[] ret_string_array = new string[1];
			ret_string_array[0] = "/cgi-bin/2.0/gettimezone.pl";

			return ret_string_array;

		}

		public void SetRNSIP(string rnsip){

		}

		public void SetRNSPort(int rnsport){

		}

		public void SetDelimeter(string delimeter){

		}

		public void SetDBDSN(string  dsn){

		}

		public byte[] HandleMessage(string message, byte[] data, Socket handler){

			byte[] ret_bytes = new byte[0];

			string time = String.Format("{0:r}", DateTime.Now.ToUniversalTime());
			WiRNSMain.MakeTime(DateTime.Now);

			string[] splitmessage = message.Split('\n');

			WebHeaderCollection webheaders = new WebHeaderCollection();

			// Header lines start after the request line at index 0 and end at the lone "\r" that
			// remains when the blank "\r\n" line is split on '\n'.
			for(int i = 1; i < splitmessage.Length; i++){

				if(splitmessage[i].Equals("\r")){
					break;
				}

				if ( splitmessage[i].IndexOf(":") > 0 ){
					
					string name = splitmessage[i].Substring( 0, splitmessage[i].IndexOf(":"));
					// Skips ": " and drops the trailing "\r"; for "Host: abc\r" (length 10, colon
					// at 4) the value starts at 6 with length 10-4-3 = 3, giving "abc".
					string value = splitmessage[i].Substring( splitmessage[i].IndexOf(":")+2, splitmessage[i].Length - splitmessage[i].IndexOf(":")-3);

					webheaders.Add(name,value);
				}

			}

			string host = webheaders.Get( "Host" );

			if ( host == null ){
				host = "production.replaytv.net";
			}

			//Read from Windows Registry
			Microsoft.Win32.RegistryKey rk;
			rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
			// Falls back to the zone from GetUnixTimeZone when no UserTimeZone value exists.
			string defaultusertz = (string) rk.GetValue("UserTimeZone", WiRNSMain.GetUnixTimeZone());
			// Convert.ToBoolean accepts "true" or "false" in any case; a missing value counts as
			// false.
			bool defaultdousertz = System.Convert.ToBoolean((string)rk.GetValue("doUserTimeZone","false".ToLower()));

			// Content-Length adds one for the newline appended after the zone.
			string packetResult = "HTTP/1.1 200 OK\r\nDate: "+time+"\r\nServer: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\nLast-Modified: "+time+"\r\nContent-Length: "+(defaultusertz.Length+1)+"\r\nContent-Type: text/plain\r\n\r\n"+defaultusertz+"\n";
			string emptyResult = "HTTP/1.1 200 OK\r\n\r\n";

			string requestline = splitmessage[0];

			string[] splitrequest = requestline.Split(' ');

			string tmp = splitrequest[1];

			string[] postvariables = tmp.Split('?');

			string SerialNumber = WiRNSMain.GetSerialNumber(splitmessage);

			string clientip = handler.RemoteEndPoint.ToString();

			if(clientip.IndexOf(":")>=0){
				clientip = clientip.Substring(0,clientip.IndexOf(":"));
			}

			string extensioninfo = "";
			
			if (clientip.Length > 0)  extensioninfo = " for " + clientip;
	
			try{

				// The zone is sent only when the flag is set; otherwise the client gets a 200
				// reply with no body.
				if(defaultdousertz == true) {
					WiRNSMain.WiRNSLogger.Log("[PLUGIN] GetTimeZone Returning User Time Zone: " + defaultusertz + extensioninfo);
					ret_bytes = new ASCIIEncoding().GetBytes(packetResult);
				}else{
					WiRNSMain.WiRNSLogger.Log("[PLUGIN] GetTimeZone Skipping User Time Zone" + extensioninfo);
					ret_bytes = new ASCIIEncoding().GetBytes(emptyResult);
				}
			}catch (Exception e){
				// On an exception the empty array created at the start is returned.
				WiRNSMain.DebugLogger.Log("GetTimeZoneException: " + e.Message + "\n" + e.StackTrace);
			}

			return ret_bytes;
		}
	}
}
