/*
 * Answers two dial-number request paths with a fixed HTTP/1.1 plain-text response that carries a
 * phone number. HandleMessage reads globalNum and localNum from the WiRNS configuration key under
 * HKLM and replaces any value that fails checkNumber with a default. It serves the global or the
 * local body depending on whether the request contains the global path. It logs each step and
 * returns the response encoded as bytes.
 */
using System;
using System.Linq;
using System.Text;

namespace WiRNS
{
	public class MyPhoneNumbers
	{
		private static int CAP_HANDLES_GET = 2;
		private static int VERSION_HANDLES_HTTP11 = 11;

		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_GET;
		}

		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_HTTP11;
		}

		/// <summary>
		/// These two paths are the requests HandleMessage answers, and HandleMessage tests only for
		/// the first one.
		/// </summary>
		public string[] GetHTTPRequests()
		{
			string[] retVals = new string[2];
			retVals[0] = "/cgi-bin/2.0/getglobaldial3.pl";
			retVals[1] = "/cgi-bin/2.0/getlocaldial2.pl";
			return retVals;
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
		public byte[] HandleMessage(string message, byte[] data, System.Net.Sockets.Socket handler)
		{
			string source = handler.RemoteEndPoint.ToString();

			if (source.IndexOf(":") >= 0)
			{
				source = source.Substring(0, source.IndexOf(":"));
			}

			string sAppendText = "";
			if (source.Length > 0)
			{
				sAppendText = " for " + source;
			}

			Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			// A missing key or value yields an empty string, which fails checkNumber and so falls
			// back to the default.
			string globalNum = regKey != null ? (string)regKey.GetValue("globalNum", "") : "";
			string localNum = regKey != null ? (string)regKey.GetValue("localNum", "") : "";

			string sDefaultGlobalNumber = "(800) 555-0100";
			string sDefaultLocalNumber = "(123) 555-0100";
			bool bInvalidGlobalNum = false;
			bool bInvalidLocalNum = false;

			// Check for valid phone numbers
			if (checkNumber(globalNum) == false)
			{
				globalNum = sDefaultGlobalNumber;
				bInvalidGlobalNum = true;
			}

			if (checkNumber(localNum) == false)
			{
				localNum = sDefaultLocalNumber;
				bInvalidLocalNum = true;
			}

			// Each body is the number, the pattern fields, a tab, a location label, a 0x1E
			// separator, the login template and a newline.
			string sGlobalResponse = globalNum + @"|1-[1,3]-[6,8]|[1,3]-[6,8]" + '\t' + @"US" + '\x1e' + @"login=:%s@replaytv.net:pap=:1:" + '\n';
			string sLocalResponse = localNum + @"|[6,8]|1-[6,8]|1-[1,3]-[6,8]|[1,3]-[6,8]" + '\t' + @"[Primary] Any Town, USA" + '\x1e' + @"login=:%s@replaytv.net:pap=:1:" + '\n';

			// Any message without the global path gets the local body.
			bool bGlobal = (message.Contains("/cgi-bin/2.0/getglobaldial3.pl"));
			string sCallType = bGlobal ? "global" : "local";

			WiRNS.Logger.FileLogger logger = WiRNS.WiRNSMain.WiRNSLogger;
			logger.Log("[PLUGIN] MyPhoneNumbers initialized (" + sCallType + ")" + sAppendText + ".");
			// The warning is logged only when the number being served is the invalid one.
			if ((bGlobal && bInvalidGlobalNum) || (!bGlobal && bInvalidLocalNum))
			{
				WiRNS.WiRNSMain.WiRNSLogger.Log("[PLUGIN] MyPhoneNumbers invalid " + sCallType + "Num configured, using default number.");
			}

			// The "r" format gives the RFC 1123 form that HTTP Date headers use.
			string sDate = string.Format("{0:r}", DateTime.Now.ToUniversalTime());
			string sResponse = "HTTP/1.1 200 OK\r\nDate: " + sDate +
						"\r\nServer: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\nContent-Length: " + (bGlobal ? sGlobalResponse.Length : sLocalResponse.Length) + "\r\nContent-Type: text/plain\r\n\r\n" + (bGlobal ? sGlobalResponse : sLocalResponse);

			WiRNS.WiRNSMain.WiRNSLogger.Log("[PLUGIN] MyPhoneNumbers (" + sCallType + ") returning configured phone number" + sAppendText + ".");
			return System.Text.Encoding.Default.GetBytes(sResponse);
		}

		/// <summary>
		/// A number passes only if it has exactly 14 characters with '(' at 0, ')' at 4, a space at
		/// 5 and '-' at 9, as in "(800) 555-0100". The other positions are not checked.
		/// </summary>
		private bool checkNumber(string number)
		{
			if (number == null)
				return false;

			char[] c = number.ToCharArray();

			if (c.Length != 14 || c[0] != '(' || c[4] != ')' || c[5] != ' ' || c[9] != '-')
				return false;

			return true;
		}
	}
}
