/*
 * Answers one HTTP GET path with a body made of fixed 124-byte lineup records and wraps that body
 * in HTTP headers. HandleMessage may first proxy the request upstream, returning a bare 401 if the
 * reply asks for authorization. It then appends one record for each included row of the local
 * lineups table. CopyProviders reads the satellite field back out of records already in the
 * buffer, and GrowArray extends buffers with zero bytes that end each fixed-width field. Any
 * exception during this work produces a 500 reply.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Data;
using Microsoft.Win32;
using Finisar.SQLite;
using WiRNS;
using WiRNS.Replay;

namespace WiRNS
{
	public class ZProvider
	  {
		#region WiRNS Plugin


		// HTTP support
		static int CAP_HANDLES_GET = 2;

		static int VERSION_HANDLES_HTTP11 = 11;


		// WiRNS Plugin code
		public int GetHTTPCapabilities()
		  {
			// The host reads these numbers to learn which HTTP methods and which HTTP version the
			// plugin handles.
			return ZProvider.CAP_HANDLES_GET;
		  }

		public int GetHTTPVersion()
		  {
			return ZProvider.VERSION_HANDLES_HTTP11;
		  }

		/// <summary>
		/// The single path listed here is the only request this plugin is mapped to.
		/// </summary>
		public string[] GetHTTPRequests()
		  {
			string[] mapping = new string[1];

			mapping[0] = "/cgi-bin/2.0/getzipcode2.pl";

			return mapping;
		  }

		public void SetRNSIP(string rnsip)
		  {
			// The value is discarded; the same holds for the port and delimiter setters below.
			return;
		  }

		public void SetRNSPort(int rnsport)
		  {
			return;
		  }

		public void SetDelimeter(string delimeter)
		  {
			return;
		  }

		public byte[] HandleMessage(string request, byte[] data, Socket handler)
		  {
			// The request is split into header lines so each line can be searched for markers
			// independently.
			string[] sa = request.Split('\n');

			string SerialNumber = WiRNSMain.GetSerialNumber(sa);

			// Headers
			bool if_modified_since = false;
			for (int j = 0; j < sa.Length; j++)
			  {
				if (sa[j].IndexOf("If-Modified-Since") >= 0)
				  {
					if_modified_since = true;
				  }
			  }

			string clientIP = handler.RemoteEndPoint.ToString();

			// Keeps only the text before the first colon, dropping the port from the endpoint
			// string for the log message.
			if (clientIP.IndexOf(":") >= 0) clientIP = clientIP.Substring(0, clientIP.IndexOf(":"));

			string peerName = "";
			if (clientIP.Length > 0) peerName = " for " + clientIP;

			// The "r" format gives an RFC 1123 date, applied to UTC time as HTTP headers expect.
			String httptime = String.Format("{0:r}", DateTime.Now.ToUniversalTime());

			try
			  {
				RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");

				bool FlagLocalBroadcast = Convert.ToBoolean((string)registryKey.GetValue("FlagLocalBroadcast", "false"));

				// When FlagAntenna is not set, its default follows FlagLocalBroadcast, so a
				// local-broadcast setup counts as "antenna".
				string FlagAntenna = (string)registryKey.GetValue("FlagAntenna", FlagLocalBroadcast ? "antenna" : "satellite");

				bool OnlyWiRNSforDVA = Convert.ToBoolean((string)registryKey.GetValue("OnlyWiRNSforDVA", "false"));

				byte[] headerBA = new byte[0];
				string zipcode_number = "";
				string zipcode_name = "";
				string zipcode_type = "";
				string zipcode_satprogs = "";
				string replay_server = WiRNSMain.config.production;

				int zipcode_num = 0;

				byte[] zipcodeResponse = new byte[0];

				bool isDVA = false;
				if (OnlyWiRNSforDVA)
				  {
					for (int i = 0; i < sa.Length; i++)
					  {
						// A marker at index 0 of a line does not set the flag, because the test is
						// greater than zero.
						if (sa[i].IndexOf("DVArchive") > 0)
						  {
							isDVA = true;
						  }
					  }
				  }

				// Proxy request for decision making
				if (!WiRNSMain.CheckSkip(SerialNumber) && HTTPClient.hostIsReachable(replay_server) && !isDVA)
				  {
					WiRNSMain.WiRNSLogger.Log("[PLUGIN] ZipcodeProvider: Proxying request" + peerName + ".");
					zipcodeResponse = HTTPClient.ProxyRequest(request, false);
				  }

				// The proxied body is searched as text, so an upstream login page ends the request
				// before any local records are added.
				if (Encoding.Default.GetString(zipcodeResponse).IndexOf("401 Authorization Required") >= 0)
				  {
					byte[] response401 = Encoding.Default.GetBytes("HTTP/1.1 401 Authorization Required\r\nDate: " +
					  DateTime.Now.ToUniversalTime() +
					  "\r\nServer: Apache/1.3.20 (Unix) mod_perl/1.26\r\nWWW-Authenticate: Basic realm=\"Replay Data\"\r\nTransfer-Encoding: chunked\r\nContent-Type: text/html; charset=iso-8859-1\r\nConnection: Close\r\n\r\n");

					return response401;
				  }

				// Append local lineups
				if (WiRNSMain.GetExists(SerialNumber, "lineups.no", true) == null)
				  {
					IDbConnection connection = WiRNSMain.OpenDatabase();

					SQLiteCommand myCommand = ((SQLiteConnection)connection).CreateCommand();
					myCommand.CommandText = "SELECT name,type,device,irb_data from lineups WHERE included = 'true'";
					IDataReader myReader = myCommand.ExecuteReader();

					while (myReader.Read())
					  {
						zipcode_num++;

						// Each row adds a 124-byte zeroed record laid out as number at 0, name at
						// 8, type at 64 and providers at 68. All writes below use offsets from the
						// record's start.
						zipcodeResponse = GrowArray(zipcodeResponse, 124);

						// Numbers count from 1 for each request, so the first row becomes WIRNS01.
						zipcode_number = string.Format("WIRNS{0:00}", zipcode_num);

						zipcode_name = "";
						zipcode_type = "";
						zipcode_satprogs = myReader.IsDBNull(3) ? "" : myReader.GetString(3);

						if (!myReader.IsDBNull(1)) zipcode_type = myReader.GetString(1);

						if (zipcode_type.StartsWith("Cable"))
						  {
							zipcode_type = "C";
						  }
						else if (zipcode_type.StartsWith("Antenna") || zipcode_type.ToLower().IndexOf("broadcast") >= 0)
						  {
							// Only the first letter of FlagAntenna matters: 'a' gives A, 'c' or
							// 'd' gives C, and anything else gives S.
							if (FlagAntenna.ToLower()[0] == 'a')
							  {
								zipcode_type = "A";
							  }
							else if (FlagAntenna.ToLower()[0] == 'c' || FlagAntenna.ToLower()[0] == 'd')
							  {
								zipcode_type = "C";
							  }
							else
							  {
								zipcode_type = "S";
							  }
						  }
						else
						  {
							zipcode_type = "S";
							// The current record is still zeroed here, so the match can only come
							// from proxied records or from earlier local ones.
							zipcode_satprogs = CopyProviders(zipcodeResponse, myReader.GetString(0));
						  }

						// This works out to 56, the width of the name field from offset 8 up to
						// the type byte at 64.
						int zipcodeHeader = 124 - 11 - 5 - 2 - 20 - 30;

						if (!myReader.IsDBNull(0))
						  {
							string tmp = WiRNSMain.sqlUnEscape(myReader.GetString(0));

							int length = tmp.Length;

							if (length > zipcodeHeader) length = zipcodeHeader;

							// The limit leaves room for the 6-character prefix. A 60-character
							// name is first cut to 56 and then to 50.
							if (length + "WIRNS:".Length > zipcodeHeader) length = length - (length + "WIRNS:".Length - zipcodeHeader);

							int directv = tmp.ToLower().IndexOf("directv");

							if (directv >= 0)
							  {
								// Preserve original case in remainder of string
								tmp = tmp.Remove(directv, "directv".Length);
								tmp = tmp.Insert(directv, "DirecTV");
							  }

							if (zipcode_type == "S" && ((string)registryKey.GetValue("SerialControl", "false")) == "true" && directv < 0)
							  {
								// The longer 14-character prefix lowers the limit to 42 characters
								// of the name.
								if (length + "WiRNS_DirecTV:".Length > zipcodeHeader) length = length - (length + "WiRNS_DirecTV:".Length - zipcodeHeader);

								zipcode_name = "WiRNS_DirecTV:" + tmp.Substring(0, length);
							  }
							else
							  {
								zipcode_name = "WiRNS:" + tmp.Substring(0, length);
							  }
						  }

						Array.Copy(Encoding.Default.GetBytes(zipcode_number), 0, zipcodeResponse, zipcodeResponse.Length - 124, zipcode_number.Length);
						Array.Copy(Encoding.Default.GetBytes(zipcode_name), 0, zipcodeResponse, zipcodeResponse.Length - 124 + 8, zipcode_name.Length);
						Array.Copy(Encoding.Default.GetBytes(zipcode_type), 0, zipcodeResponse, zipcodeResponse.Length - 124 + 64, zipcode_type.Length);
						Array.Copy(Encoding.Default.GetBytes(zipcode_satprogs), 0, zipcodeResponse, zipcodeResponse.Length - 124 + 68, zipcode_satprogs.Length);
					  }
					myReader.Close();
					connection.Close();

					WiRNSMain.WiRNSLogger.Log("[PLUGIN] ZipcodeProvider: Added " + zipcode_num + (zipcode_num == 1 ? " lineup" : " lineups") + peerName + ".");
				  }
				// Return 304 messages if necessary
				else if (zipcodeResponse.Length == 0 && !isDVA)
				  {
					if (if_modified_since)
					  {
						return Encoding.Default.GetBytes("HTTP/1.1 304 Not Modified\r\nDate: " +
							httptime + "\r\n" +
							"Server: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\n" +
							"Content-Length: 0\r\n" +
							"Content-Type: text/plain\r\n\r\n");
					  }
				  }

				// Construct HTTP headers
				headerBA = Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nDate: " + httptime + "\r\n" +
				  "Server: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\n" +
				  "Last-Modified: " + httptime + "\r\n" +
				  "Content-Length: " + zipcodeResponse.Length + "\r\n" +
				  "Content-Type: application/vnd.replay.zipcode\r\n\r\n");

				// The headers sit at the front of the grown buffer and the body is copied in after
				// them. This is why Content-Length uses only the body length.
				byte[] response = GrowArray(headerBA, zipcodeResponse.Length);
				Array.Copy(zipcodeResponse, 0, response, response.Length - zipcodeResponse.Length, zipcodeResponse.Length);

				return (response);
			  }
			catch (Exception e)
			  {
				WiRNSMain.DebugLogger.Log("ZipCodeProvider(): " + e);
			  }

			return Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
		  }

		protected byte[] GrowArray(byte[] array, int size)
		  {
			// Bytes past the copied data stay zero. Those zeros end each text field that
			// CopyProviders reads.
			byte[] newarray = new byte[array.Length + size];

			Array.Copy(array, newarray, array.Length);

			return newarray;
		  }

		private string CopyProviders(byte[] zipcodeResponse, string name)
		  {
			string providers = "";

			try
			  {
				// Only the first comma is removed before the name is split into lowercase words on
				// spaces.
				if (name.IndexOf(',') > 0) name = name.Remove(name.IndexOf(","), 1);
				string[] names = name.ToLower().Split(' ');

				// Any trailing partial record is ignored by the integer division.
				for (int i = 0; i < zipcodeResponse.Length / 124; i++)
				  {
					int offset = i * 124;
					int len = 0;
					for (len = 0; len < 8; len++)
						if (zipcodeResponse[offset + len] == 0) break;
					string number = Encoding.Default.GetString(zipcodeResponse, offset, len);

					for (len = 0; len < 56; len++)
						if (zipcodeResponse[offset + 8 + len] == 0) break;
					string short_name = Encoding.Default.GetString(zipcodeResponse, offset + 8, len);
					string inc = Encoding.Default.GetString(zipcodeResponse, offset + 64, 1);

					for (len = 0; len < 56; len++)
						if (zipcodeResponse[offset + 68 + len] == 0) break;
					string satellite = Encoding.Default.GetString(zipcodeResponse, offset + 68, len);

					// An HTML fragment in a name field means the buffer holds a page rather than
					// records, so scanning stops.
					if (short_name.IndexOf("BODY>") >= 0)
					  {
						WiRNSMain.SQLLogger.Log("ZipCode: login required");
						break;
					  }

					bool found = false;
					for (int j = 0; j < names.Length; j++)
					  {
						// A record matches only if every word of the name appears in its name. A
						// later match replaces an earlier one, so the last matching record's
						// providers are returned.
						if (short_name.ToLower().IndexOf(names[j]) >= 0) found = true;
						else
						  {
							found = false;
							break;
						  }

					  }

					if (found)
					  {
						providers = satellite;
					  }
				  }
			  }
			catch (Exception)
			  {
			  }

			return (providers);
		  }

		#endregion
	  }
}
