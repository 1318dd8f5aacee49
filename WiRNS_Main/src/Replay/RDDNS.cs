/*
 * Talks to an RDDNS service over HTTP. Each query string (isn=…, ip=…&port=…, or
 * isn=…&port=…&ip=…) is encrypted with ReplayCrypt and sent hex-encoded as the q parameter of a
 * GET to one of three servlet paths: gu for lookup, rl for reverse lookup, ul for update. The
 * decrypted reply is parsed into a bool or a summary string. The parse methods store the reply's
 * error type and id in static fields, which the caller reads right after to retry once when they
 * are SERVER and -1.
 */
using System;
using System.Collections;

namespace WiRNS.Replay
{
	public class RDDNS
	{

		/// <summary>
		/// Read from config when the class is first used, so config must be loaded before then.
		/// ReverseRDDNSLookup2 and RDDNSUpdate2 overwrite it with any non-empty server they are
		/// given, which changes the server for later calls here too.
		/// </summary>
		private static string rddnsServer = WiRNSMain.config.rddns_production;
		/// <summary>
		/// Set by every parse call (empty when the reply has no error) and read by the caller
		/// immediately after; all callers share the one value.
		/// </summary>
		static string erRespType;
		static string erRespId;

		public RDDNS() {
		}

        /// <summary>
        /// Returns true when the unit resolves to a valid IP or the server answers ISN not found.
        /// Any other reply, or any exception, gives false. final stops the retry after one repeat.
        /// </summary>
        public static bool RDDNSLookup(string isn, bool final) {

            bool result = false;
            try {
                string toEncrypt = "isn=" + isn;
                byte[] encryptedbytes = ReplayCrypt.RDDNSEncrypt(toEncrypt);
                string encrypted = ReplayCrypt.ByteArrayToHexString(encryptedbytes).ToLower();
                string queryUrl = String.Format("http://{0}/rd/servlet/gu?q={1}", rddnsServer, encrypted);
                byte[] response = HTTPClient.Get(queryUrl);
                result = ParseRDDNSResponse(response);

                // If we get the "SERVER" error response, try again.
                if (!final && erRespType.Equals("SERVER") && erRespId.Equals("-1")) {
                    result = RDDNSLookup(isn, true);
                }
            } catch (Exception) {
                result = false;
            }
            return result;
        }

        private static bool ParseRDDNSResponse(byte[] responseContent) {
            byte[] decryptedbytes = ReplayCrypt.RDDNSDecrypt(responseContent);
            string dr = System.Text.Encoding.Default.GetString(decryptedbytes);
            // Error replies are split on spaces; the third and fourth tokens lose a fixed 5- and
            // 3-character prefix and their quotes, leaving the type and the id.
            if (dr.IndexOf("ReplayError") >= 0) {
                string[] values = dr.Split(' ');
                string ReplayResponse = values[1].Substring(0).Trim('"');
                erRespType = values[2].Substring(5).Trim('"');
                erRespId = values[3].Substring(3).Trim('"');

            } else {
                erRespType = "";
                erRespId = "";
            }
            if (dr.IndexOf("UnitTicket") >= 0) {
                string[] values = dr.Split(' ');

                String UnitTicket = values[1].Substring(4).Trim('"');
                String UnitIPStr = values[2].Substring(3).Trim('"');
                String UnitPortStr = values[3].Substring(5).Trim('"');
                if (WiRNSMain.IsValidIP(UnitIPStr)) {
                    return true;
                } else {
                    return false;
                }
            } else if (dr.IndexOf("ISN not found") >= 0) {
                // Returns true here because the server did reply, even though the unit is unknown.
                return true;
            }
            return false;
        }

        public static string RDDNSLookup2(string isn, string server) {

            return RDDNSLookup2(isn, server, -1);
        }

        /// <summary>
        /// final only decides whether an empty server is replaced by config.wirnsip. Both branches
        /// then start a lookup with final reset, so that lookup may still retry once.
        /// </summary>
        public static string RDDNSLookup2(string isn, bool final, string server, int timeout) {

            string result = "";
            if(!final) {
                if(server.Length == 0)
                    server = WiRNSMain.config.wirnsip;
                result = RDDNSLookup2(isn, server, timeout);
            } else {
                result = RDDNSLookup2(isn, server, timeout);
            }
            return result;
        }

        public static string RDDNSLookup2(string isn, bool final, string server) {

            string result = "";
            if(!final) {
                if(server == null || server.Length == 0)
                    server = WiRNSMain.config.wirnsip;
                result = RDDNSLookup2(isn, server, -1);
            } else {
                result = RDDNSLookup2(isn, server, -1);
            }
            return result;
        }

        /// <summary>
        /// Entry point for every lookup overload; always starts with retry allowed.
        /// </summary>
        public static string RDDNSLookup2(string isn, string server, int timeout) {

            return RDDNSLookup2(isn, server, timeout, false);
        }

        /// <summary>
        /// final: this is already the one retry after a "SERVER" error.
        /// </summary>
        private static string RDDNSLookup2(string isn, string server, int timeout, bool final) {

            string ret = null;
            // Queries only when the target is not the local wirnsip, or when the local server
            // object exists and IVS is loaded. Otherwise it returns null without a request, which
            // GetRemoteIpPort treats like not found before moving to the next server.
            if (server != WiRNSMain.config.wirnsip || (WiRNSMain.wirnsServer != null && WiRNSMain.IsIVSLoaded)) {
                try {
                    if (WiRNSMain.debugMode)
                        WiRNSMain.DebugLogger.Log("Checking " + rddnsServer + " for ISN: " + isn);

                    string toEncrypt = "isn=" + isn;
                    byte[] encryptedbytes = ReplayCrypt.RDDNSEncrypt(toEncrypt);
                    string encrypted = ReplayCrypt.ByteArrayToHexString(encryptedbytes).ToLower();
                    string queryUrl = String.Format("http://{0}/rd/servlet/gu?q={1}", server, encrypted);
                    byte[] response = HTTPClient.Get(queryUrl, timeout);
                    ret = ParseRDDNSResponse2(response);

                    // If we get the "SERVER" error response, try again.
                    if (!final && erRespType.Equals("SERVER") && erRespId.Equals("-1")) {
                        WiRNSMain.DebugLogger.Log("Clock off, trying again.");
                        // The retry passes timeout -1 instead of the caller's timeout.
                        ret = RDDNSLookup2(isn, server, -1, true);
                    }
                } catch (Exception) {
                    ret = null;
                }
            }
            return ret;
        }

        public static string ReverseRDDNSLookup2(string tmpipPort, bool final, string server) {

            // Delegates using the current static rddnsServer and timeout -1.
            return ReverseRDDNSLookup2(tmpipPort, final, rddnsServer, -1);
        }

        public static string ReverseRDDNSLookup2(string tmpipPort, bool final, string server, int timeout) {
            string result = "";
            // Accepts "ip" or "ip:port". Without a colon, only ip= is sent.
            string[] values = tmpipPort.Split(':');
            if (server.Length > 0) {
                rddnsServer = server;
            }
            try {
                string toEncrypt = "ip=" + values[0];
                if (values.Length > 1) {
                    toEncrypt += "&port=" + values[1];
                }
                byte[] encryptedbytes = ReplayCrypt.RDDNSEncrypt(toEncrypt);
                // Unlike the forward lookup, the hex is sent without lowercasing.
                string encrypted = ReplayCrypt.ByteArrayToHexString(encryptedbytes);
                string queryUrl = String.Format("http://{0}/rd/servlet/rl?q={1}", rddnsServer, encrypted);
                byte[] response = HTTPClient.Get(queryUrl, timeout);
                result = ParseRDDNSResponse2(response);

                // If we get the "SERVER" error response, try again.
                if (!final && erRespType.Equals("SERVER") && erRespId.Equals("-1")) {
                    // The retry goes through the three-argument overload, so it uses the stored
                    // server and drops the timeout.
                    result = ReverseRDDNSLookup2(tmpipPort, true, rddnsServer);
                }
            } catch (Exception) {
                result = null;
            }
            return result;
        }

        public static string RDDNSUpdate2(string tmpipPort, bool final, string server) {

            return RDDNSUpdate2(tmpipPort, final, server, -1);
        }

        public static string RDDNSUpdate2(string tmpipPort, bool final, string server, int timeout) {

            string result = "";
            // Expects "isn|port|ip". Fewer than three parts throws IndexOutOfRangeException, which
            // the catch turns into null.
            string[] values = tmpipPort.Split('|');
            if (server.Length > 0) {
                rddnsServer = server;
            }
            try {
                string toEncrypt = "isn=" + values[0] + "&port=" + values[1] + "&ip=" + values[2];

                byte[] encryptedbytes = ReplayCrypt.RDDNSEncrypt(toEncrypt);
                string encrypted = ReplayCrypt.ByteArrayToHexString(encryptedbytes);
                string queryUrl = String.Format("http://{0}/rd/servlet/ul?q={1}", rddnsServer, encrypted);
                byte[] response = HTTPClient.Get(queryUrl, timeout);
                result = ParseRDDNSResponse2(response);

                // If we get the "SERVER" error response, try again.
                if (!final && erRespType.Equals("SERVER") && erRespId.Equals("-1")) {
                    result = RDDNSUpdate2(tmpipPort, true, server, timeout);
                }
            } catch (Exception) {
                result = null;
            }
            return result;
        }

        private static string ParseRDDNSResponse2(byte[] responseContent) {
            byte[] decryptedbytes = ReplayCrypt.RDDNSDecrypt(responseContent);
            string dr = System.Text.Encoding.Default.GetString(decryptedbytes);
            // A reply containing isnlist never sets the error fields, even if it also contains
            // ReplayError.
            if (dr.IndexOf("ReplayError") >= 0 && dr.IndexOf("isnlist") < 0) {
                string[] values = dr.Split(' ');
                string ReplayResponse = values[1].Substring(0).Trim('"');
                erRespType = values[2].Substring(5).Trim('"');
                erRespId = values[3].Substring(3).Trim('"');
            } else {
                erRespType = "";
                erRespId = "";
            }
            if (dr.IndexOf("UnitTicket") >= 0) {
                string[] values = dr.Split(' ');

                String UnitTicket = values[1].Substring(4).Trim('"');
                String UnitIPStr = values[2].Substring(3).Trim('"');
                String UnitPortStr = values[3].Substring(5).Trim('"');
                if (WiRNSMain.IsValidIP(UnitIPStr)) {
                    // Yields "ISN: T IP: A Port: P", which GetRemoteIpPort later splits on spaces.
                    return "ISN: " + UnitTicket + " IP: " + UnitIPStr + " Port: " + UnitPortStr;
                } else {
                    return null;
                }
            } else if (dr.IndexOf("1000 OK") >= 0) {
                return "1000 OK";
            } else if (dr.IndexOf("isnlist") >= 0) {
                // Starts 9 characters after the start of isnlist= (its 8 characters plus the
                // opening quote) and stops at the first closing quote before />. For example,
                // isnlist="A,B" /> gives A,B.
                int isnlen = dr.IndexOf("\" />") - (dr.IndexOf("isnlist=") + 9);
                string results = dr.Substring(dr.IndexOf("isnlist=") + 9, isnlen);
                return "RDDNS Reverse lookup found ISN(s): " + results;
            } else if (dr.IndexOf("ISN not found") >= 0) {
                return "RDDNS Server up; ISN not found";
            }
            return null;
        }

        /// <summary>
        /// Tries servers in turn, moving on when a lookup returns null or ISN not found. The order
        /// is wirnsip, then an empty server (which the overload replaces with wirnsip), then
        /// rddns_rns and rddns_production with a 5000 timeout. From "ISN: T IP: A Port: P" it takes
        /// tokens 3 and 5 to return "A:P", or an empty string if no server succeeds.
        /// </summary>
        public static string GetRemoteIpPort(string recipientISN) {
            string ipstr = "";
            string result = "";
            result = RDDNS.RDDNSLookup2(recipientISN, false, WiRNSMain.config.wirnsip);
            if (result == null || result.IndexOf("ISN not found") >= 0) {
                // Check the old one
                result = RDDNS.RDDNSLookup2(recipientISN, false, "");
                if (result == null || result.IndexOf("ISN not found") >= 0) {
                    // check the backup
                    result = RDDNS.RDDNSLookup2(recipientISN, false, WiRNSMain.config.rddns_rns, 5000);
                    if (result == null || result.IndexOf("ISN not found") >= 0) {
                        // check the direct server
                        result = RDDNS.RDDNSLookup2(recipientISN, false, WiRNSMain.config.rddns_production, 5000);
                    }
                }
            }
            if (result != null && result.IndexOf("ISN not found") < 0) {
                string[] values = result.Split(' ');
                ipstr = values[3] + ":" + values[5];
            }
            return ipstr;
        }
        /// <summary>
        /// Splits on spaces, then splits each piece on '='. A piece without '=' throws
        /// IndexOutOfRangeException, and a repeated key makes Hashtable.Add throw
        /// ArgumentException.
        /// </summary>
        static Hashtable parseQuery(string query) {
            Hashtable res = new Hashtable();
            foreach (string param in query.Split(' ')) {
                string[] keyvaluepair = param.Split('=');
                res.Add(keyvaluepair[0], keyvaluepair[1]);
            }
            return res;
        }
    }
}
