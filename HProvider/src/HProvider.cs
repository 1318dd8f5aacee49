/*
 * Answers headend requests in one of two ways: a "headend" argument starting with WIRNS is
 * answered locally, and anything else is proxied or refused. For a local answer, the number after
 * the prefix picks an included lineup row by position. The code reads that lineup's channel map
 * from SQLite and packs it into a binary body: a 36-byte header followed by one 56-byte record per
 * station. Any exception inside HandleMessage is caught and turned into a 500 reply.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Net.Sockets;

using Microsoft.Win32;

using Finisar.SQLite;

using WiRNS.Logger;
using WiRNS.Replay;

namespace WiRNS
{
	public class HProvider
	{ 

		private static int CAP_HANDLES_GET = 2;
		private static int VERSION_HANDLES_HTTP11 = 11;

		/// <summary>
		/// Returns the adapter's REST capabilities
		/// </summary>
		/// <returns>The adapter's REST capabilities</returns>
		public int GetHTTPCapabilities() { return CAP_HANDLES_GET; }

		/// <summary>
		/// Returns the HTTP version this adapter is capable of handling
		/// </summary>
		/// <returns>The handled HTTP version</returns>
		public int GetHTTPVersion() { return VERSION_HANDLES_HTTP11; }

		/// <summary>
		/// Returns all the possible HTTP requests this adapter is capable of handling
		/// </summary>
		/// <returns>The HTTP requests this adapter can handle</returns>
		public string[] GetHTTPRequests() { 
			return new string[] {"/cgi-bin/2.0/getheadend.pl"};
		}

		/// <summary>
		/// Sets the RNS server's IP address
		/// </summary>
		/// <param name="rnsip">The RNS server's IP address</param>
		public void SetRNSIP(string rnsip) { }

		/// <summary>
		/// Sets the RNS server's port
		/// </summary>
		/// <param name="rnsport">The RNS server's port</param>
		public void SetRNSPort(int rnsport) { }

		/// <summary>
		/// Sets the delimeter used to seperate commands from data
		/// </summary>
		/// <param name="delimeter">The delimeter that seperates commands from arguments</param>
		public void SetDelimeter(string delimeter) { }

		/// <summary>
		/// Handles all requests to the headend provider
		/// </summary>
		/// <param name="request">The HTTP request</param>
		/// <param name="data">The request's body</param>
		/// <returns>The provider's response</returns>
		public byte[] HandleMessage(string request, byte[] data, Socket handler) {
 			// Every failure inside the try returns the same 500 reply. This includes a missing
 			// registry key, a request line without a '?', a "headend" argument without '=', and a
 			// non-numeric lineup suffix.
 			try {
				RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");

				bool broadcastMode = Convert.ToBoolean((string)key.GetValue("FlagLocalBroadcast", "false"));
				string antennaOrSatellite = (string)key.GetValue("FlagAntenna", broadcastMode == true ? "antenna" : "satellite");

				string[] lines = request.Split('\n');
				string type = "";
				string[] command = lines[0].Split(' ');
				string[] questionSplit = command[1].Split('?');
				string[] arguments = questionSplit[1].Split('&');

				string serial = WiRNSMain.GetSerialNumber(lines);
				string ip = handler.RemoteEndPoint.ToString();
				// Drops the port from the remote endpoint text so the log shows only the host
				// part.
				if (ip.IndexOf(":") >= 0) {
					ip = ip.Substring(0, ip.IndexOf(":"));
				}
				string ipDescr = "";
				if (ip.Length > 0) {
					ipDescr = " from " + ip;
				}

				// Only the "headend" argument is read, and a later duplicate overwrites an earlier
				// one.
				for(int i=0; i<arguments.Length; i++) {
					string[] pair = arguments[i].Split('=');
					switch(pair[0]) {
						case "headend": {
							type = pair[1];
							break;
										}
					}
				}

				byte[] toRet = new byte[0];
				byte[] headends = new byte[36];
				if (type.ToUpper().StartsWith("WIRNS")) {
					// The part after the five-letter prefix is a 1-based position, so "WIRNS3"
					// selects the third row the query returns.
					int index = int.Parse(type.Substring(5));
					int count = 0;
					string name = "";
					byte lineup = 0x00;

					SQLiteConnection conn = WiRNSMain.OpenDatabase();
					SQLiteCommand cmd = conn.CreateCommand();
					cmd.CommandText = "SELECT name,device,type,irb_data from lineups WHERE included = 'true'";
					IDataReader reader = cmd.ExecuteReader();
					while (reader.Read()) {
						count ++;

						// If the index is past the last row, name stays empty and lineup stays 0.
						// Band 0 is then used, and the map query matches only lineups with an
						// empty name.
						if (count == index) {
							name = reader.GetString(0);
							string irbData = "";
							if (!reader.IsDBNull(3)) {
								irbData = reader.GetString(3);
							}

							string lineupType = "";
							if (!reader.IsDBNull(2)) {
								lineupType = reader.GetString(2).ToLower();
								if (lineupType.StartsWith("antenna") || lineupType.Contains("broadcast")) {
									// An antenna or broadcast lineup is handled as digital cable
									// when the registry flag starts with 'd'.
									if (antennaOrSatellite.ToLower()[0] == 'd') {
										lineupType = "cabledigital";
									}
								}
							}

							if (lineupType.StartsWith("cable")) {
								string device = "";
								if (!reader.IsDBNull(1)) {
									device = reader.GetString(1);
								}
								// A digital cable lineup with no device falls back to the device
								// name "Digital".
								if (lineupType.Contains("digital") && device.Length == 0) {
									device = "Digital";
								}

								if (device.Length > 0) {
									for (int k = 0; k < WiRNSMain.deviceNames.Length; k++) {
										if (WiRNSMain.deviceNames[k] != null && WiRNSMain.deviceNames[k] == device) {
											// The lineup byte is the matching deviceNames index
											// plus 64. If no device matches, it stays 0.
											lineup = (byte) (k + 64);
											break;
										}
									}
								}
							}
						}
					}
					reader.Close();

					cmd.CommandText = "SELECT a.station, a.channel, b.callSign, b.name FROM lineupmaps a, stations b WHERE a.name='" + name.Replace("'", "''") + "' AND a.Included = 'true' AND b.id = a.station";
					reader = cmd.ExecuteReader();
					SortedList stations = new SortedList();

					// The list is keyed by channel number and kept sorted. A duplicate channel, or
					// a null call sign or name, makes Add or GetString throw, so that row is
					// skipped and the first entry for a channel is kept.
					while (reader.Read()) {
						try {
							stations.Add(reader.GetInt32(1), reader.GetInt32(0) + "|" + reader.GetString(2) + "|" + reader.GetString(3));
						} catch (Exception) {}
					}
					reader.Close();

					string lastMod = String.Format("{0:r}", DateTime.Now.ToUniversalTime());
					conn.Close();

					int band = 0;
					if (lineup != 0x00) {
						// Subtracting 64 turns the lineup byte back into the device index. For
						// example, 74 gives band 10.
						band = lineup - 64;
					}

					// Band 10 sets bit 2 of headends[2] and puts 0x05 in headends[14]. This layout
					// fits bands 0 to 31. A higher band indexes outside the 36 bytes and ends in
					// the catch.
					headends[3 - (band / 8)] = (byte) (1 << (band % 8));
					headends[4 + band] = 0x05;

					int num = 0;
					IList list = stations.GetKeyList();
					for(int i=0; i<list.Count; i++) {
						HeadendEntry he = new HeadendEntry();
						string ent = stations.GetByIndex(i).ToString();
						string[] vals = ent.Split('|');
						he.UID = Int32.Parse(vals[0]);
						he.Number = Int32.Parse(list[i].ToString());
						he.Lineup = lineup;
						he.Desc = vals[1];
						// The call sign is stored as both Desc and Name, and the station name in
						// vals[2] is not used.
						he.Name = vals[1];
						int offset = headends.Length;
						// Each station adds 56 bytes after the header, so three stations give a
						// 204-byte body.
						headends = GrowArray(headends, 56);
						Array.Copy(he.ToBytes(), 0, headends, offset, 56);
						num++;
					}

					WiRNSMain.WiRNSLogger.Log("Hijacking headend request for WiRNS lineup " + index + ipDescr + ", because we serve it locally with " + num.ToString() + (num==1?" channel.":" channels."));

					// Content-Length is taken from the finished body, and the body is then
					// appended after the header text.
					toRet = Encoding.Default.GetBytes(
						"HTTP/1.1 200 OK\r\nContent-Length: " + headends.Length + "\r\nContent-Type: application/vnd.replay.headend\r\nDate: " +
						lastMod + "\r\nLast-Modified: " + lastMod + "\r\nServer: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\n\r\n");
					toRet = GrowArray(toRet, headends.Length);
					Array.Copy(headends, 0, toRet, toRet.Length-headends.Length, headends.Length);
				} else {
					// Requests that are not WiRNS are forwarded upstream unless CheckSkip is true
					// for this serial. In that case the caller gets a 500 reply.
					if (!WiRNSMain.CheckSkip(serial)) {
						toRet = HTTPClient.ProxyRequest(request, true);
					} else {
						toRet = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\nConnection: close\r\n\r\n");
					}
				}

				return toRet;
			}
			catch (Exception ex) {
				WiRNSMain.DebugLogger.Log("HeadendException: " + ex.Message + "\n" + ex.StackTrace);
				return Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\nConnection: close\r\n\r\n");
			}
		}

		/// <summary>
		/// Returns a new array with size zero bytes added after a copy of the input. Callers then
		/// write into that tail, starting at the old length.
		/// </summary>
		protected byte[] GrowArray(byte[] array, int size) {
			byte[] retBytes = new byte[array.Length + size];
			Array.Copy(array, retBytes, array.Length);
							
			return retBytes;
		}
	}
}
