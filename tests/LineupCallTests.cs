using System;
using System.IO;
using System.Text;
using WiRNS;
using Xunit;

namespace WiRNS.Tests
{
	/// <summary>
	/// A box's lineup, headend, next-call and syslog calls, answered from the database and the
	/// units the program holds.
	/// </summary>
	[Collection("server")]
	public class LineupCallTests
	{
		private ServerFixture server;

		public LineupCallTests(ServerFixture server)
		{
			this.server = server;
			// xUnit builds a new instance for each test, so this clearing runs before every test.
			GuideUpdateTests.Sql("DELETE FROM lineups; DELETE FROM lineupmaps; DELETE FROM stations; DELETE FROM replays");
			foreach (string flag in new string[] { "lineups.no", "skip.no" })
				File.Delete(Path.Combine(server.DataPath, flag));
		}

		/// <summary>
		/// A 124-byte lineup record: number, name, type, providers.
		/// </summary>
		private static string Record(string number, string name, char type, string providers)
		{
			// The array starts all '\0', so unused bytes stay zero. The number takes bytes 0 to 7,
			// the name 8 to 63, the type letter 64 and the providers from 68; "WIRNS01" has 7
			// chars, leaving byte 7 zero.
			char[] record = new char[124];
			number.CopyTo(0, record, 0, number.Length);
			name.CopyTo(0, record, 8, name.Length);
			record[64] = type;
			providers.CopyTo(0, record, 68, providers.Length);
			return new string(record);
		}

		private void Upstream(string path, string body)
		{
			string file = Path.Combine(Path.GetDirectoryName(server.DataPath), "upstream", path);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, body, Encoding.Default);
		}

		[Fact]
		public void ZipCodeGetsTheUpstreamLineupsAndTheIncludedLocalOnes()
		{
			string upstream = Record("NY31234", "DirecTV Satellite Service", 'S', "DTV Providers");
			Upstream("cgi-bin/2.0/getzipcode2.pl", upstream);
			GuideUpdateTests.Sql("INSERT INTO lineups (name, type, included) VALUES ('Comcast Digital', 'Cable', 'true'), ('DirecTV Satellite', 'Satellite', 'true'), ('Unused', 'Cable', 'false')");
			string reply = ServerFixture.Get("/cgi-bin/2.0/getzipcode2.pl?serial=1111&zip=10001");
			Assert.Contains("Content-Type: application/vnd.replay.zipcode", reply);
			// Included local lineups follow the upstream records, numbered WIRNS01 and WIRNS02 in
			// insertion order, named with a "WiRNS:" prefix and typed by a letter ('C' for Cable,
			// 'S' for Satellite); the excluded one adds no record.
			Assert.Equal(upstream + Record("WIRNS01", "WiRNS:Comcast Digital", 'C', "") + Record("WIRNS02", "WiRNS:DirecTV Satellite", 'S', "DTV Providers"), ServerFixture.Body(reply));

			File.WriteAllText(Path.Combine(server.DataPath, "lineups.no"), "1111\n");
			// With the serial listed in lineups.no, only the upstream records come back.
			Assert.Equal(upstream, ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getzipcode2.pl?serial=1111&zip=10001")));
		}

		[Fact]
		public void ALongSatelliteNameUnderSerialControlKeepsToItsPlaceInTheRecord()
		{
			string upstream = Record("NY31234", "DirecTV Satellite Service", 'S', "DTV Providers");
			Upstream("cgi-bin/2.0/getzipcode2.pl", upstream);
			string name = "Sky Satellite Television Service Of The Region";
			GuideUpdateTests.Sql("INSERT INTO lineups (name, type, included) VALUES (?, 'Satellite', 'true')", name);
			ServerFixture.SetConfig("SerialControl", "true");
			try
			{
				// Under SerialControl the prefix is "WiRNS_DirecTV:", 14 chars, and the name is
				// cut to 42, so the two fill the 56 name bytes from 8 to 63 and the type letter
				// keeps byte 64.
				Assert.Equal(upstream + Record("WIRNS01", "WiRNS_DirecTV:" + name.Substring(0, 42), 'S', ""),
					ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getzipcode2.pl?serial=1111&zip=10001")));
			}
			finally
			{
				ServerFixture.SetConfig("SerialControl", "false");
			}
		}

		[Fact]
		public void ZipCodeAnswers500WhenALineupCannotBeTyped()
		{
			ServerFixture.SetConfig("FlagAntenna", "");
			try
			{
				GuideUpdateTests.Sql("INSERT INTO lineups (name, type, included) VALUES ('Local Broadcast', 'Antenna', 'true')");
				// With FlagAntenna empty, the Antenna lineup gets no type and the whole call fails
				// with a bare 500.
				Assert.Equal("HTTP/1.1 500 ERROR\r\n\r\n", ServerFixture.Get("/cgi-bin/2.0/getzipcode2.pl?serial=1111&zip=10001"));
			}
			finally
			{
				ServerFixture.SetConfig("FlagAntenna", "satellite");
				// The failed request leaves its reader open: let the collector close it.
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
		}

		[Fact]
		public void HeadendOfALocalLineupListsItsChannelsInOrder()
		{
			GuideUpdateTests.Sql("INSERT INTO lineups (name, device, type, irb_data, included) VALUES ('Other', '', 'Cable', '', 'false'), ('Comcast Digital', 'Rebuild', 'Cable', '', 'true');" +
				"INSERT INTO stations (id, callSign, name) VALUES (10022, 'WNBC', 'WNBC New York'), (10033, 'WABC', 'WABC New York');" +
				"INSERT INTO lineupmaps (name, station, channel, Included) VALUES ('Comcast Digital', 10033, 7, 'true'), ('Comcast Digital', 10022, 4, 'true')");
			server.Restart();
			string body = ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getheadend.pl?serial=1111&headend=WIRNS01"));
			byte[] headend = Encoding.Default.GetBytes(body);
			// The reply is a 36-byte header, then 56 bytes for each of the two included channels:
			// 148 in all.
			Assert.Equal(36 + 2 * 56, headend.Length);
			// The lineup's device "Rebuild" is band 0: bit 0 of the mask and a marker in slot 0.
			Assert.Equal(new byte[] { 0, 0, 0, 1, 5 }, new byte[] { headend[0], headend[1], headend[2], headend[3], headend[4] });
			// Channels come in channel order even though channel 7 was inserted first. The first
			// record is WNBC, with station 10022 as bytes 0x27 0x26 at offsets 2 and 3, channel 4
			// at offset 5, and the call sign from offset 8.
			Assert.Equal(new byte[] { 0, 0, 0x27, 0x26, 0, 4, 64 }, new byte[] { headend[36], headend[37], headend[38], headend[39], headend[40], headend[41], headend[42] });
			Assert.Equal("WNBC", body.Substring(36 + 8, 4));
			Assert.Equal(7, headend[36 + 56 + 5]);
		}

		[Fact]
		public void HeadendOfAnyOtherLineupGoesUpstreamExceptForASkippedUnit()
		{
			Upstream("cgi-bin/2.0/getheadend.pl", "upstream headend");
			Assert.Equal("upstream headend", ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getheadend.pl?serial=1111&headend=NY31234")));
			File.WriteAllText(Path.Combine(server.DataPath, "skip.no"), "1111\n");
			// Once the serial is in skip.no, the headend call is not forwarded and fails with 500.
			Assert.StartsWith("HTTP/1.1 500 ERROR", ServerFixture.Get("/cgi-bin/2.0/getheadend.pl?serial=1111&headend=NY31234"));
		}

		[Fact]
		public void NextCallIsStaggeredByTheUnitsBeforeAndCanBeForced()
		{
			ServerFixture.SetConfig("GuideTimer", "2030-01-01 02:00:00");
			ServerFixture.SetConfig("NextCallStartTime", "45");
			ServerFixture.SetConfig("GetNextCall", "03:30");
			GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, port, enabled) VALUES ('Den', 'RTV5000DEN', '127.0.0.1', 5000, '1', 'true'), ('Loft', 'RTV2000LOFT', '127.0.0.1', 2000, '1', 'true'), ('Porch', 'RTV4000PORCH', '127.0.0.1', 4000, '1', 'true')");
			server.Restart();
			// 02:00 plus 45 minutes is 9900 s; Den (network) adds 8 minutes, Loft (dial-up) 16.
			Assert.Equal("time=9900,720\r\nwtime=180,55;180,35;180,6;180,4\r\n", ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getnextcall.pl?serial=RTV5000DEN")));
			// Each unit's offset adds to the one before: Loft comes 480 s after Den at 10380, and
			// Porch 960 s after Loft at 11340. Only the time line is compared, with the body cut
			// at the first 'w'.
			Assert.Equal("time=10380,720\r\n", ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getnextcall.pl?serial=RTV2000LOFT")).Split('w')[0]);
			Assert.Equal("time=11340,720\r\n", ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getnextcall.pl?serial=RTV4000PORCH")).Split('w')[0]);
			// A unit not yet known comes after all of them, with ten minutes a unit.
			Assert.Equal("time=12300,1800\r\n", ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getnextcall.pl?serial=NEW")).Split('w')[0]);

			// forceGNC is a static setting that moves Loft from 10380 to 13080; it is switched
			// back so later tests see the normal times.
			WiRNSMain.config.forceGNC = true;
			Assert.Equal("time=13080,720\r\n", ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getnextcall.pl?serial=RTV2000LOFT")).Split('w')[0]);
			WiRNSMain.config.forceGNC = false;
		}

		/// <summary>
		/// A syslog entry: code, time, fraction (1/64000 s), text length, text padded to 4 bytes.
		/// </summary>
		private static string Entry(int code, int time, int fraction, string text)
		{
			// Code and time take four bytes each, most significant first, and the fraction and
			// text length take two. The text is padded with '\0' to a multiple of four, so "disk
			// ok" (7 chars) gets one pad byte and "" gets none.
			string entry = new string(new char[] { (char)(code >> 24), (char)((code >> 16) & 255), (char)((code >> 8) & 255), (char)(code & 255),
				(char)(time >> 24), (char)((time >> 16) & 255), (char)((time >> 8) & 255), (char)(time & 255),
				(char)(fraction >> 8), (char)(fraction & 255), (char)(text.Length >> 8), (char)(text.Length & 255) });
			return entry + text + new string('\0', (4 - text.Length % 4) % 4);
		}

		[Fact]
		public void SyslogIsStoredAndDecodedOnlyInDebugMode()
		{
			GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, port, enabled) VALUES ('Den', '0123456789ABCDEF', '127.0.0.1', 5000, '1', 'true')");
			server.Restart();
			// The first entry's time 5 shows as the version in the decoded header, and a fraction
			// of 32000 out of 64000 is the .500 second on the second entry's line.
			string syslog = Entry(0, 5, 0, "") + Entry(0x1234, 1700000000, 32000, "disk ok");
			string post = "POST /cgi-bin/2.0/putsyslog.pl HTTP/1.1\r\nHost: production.replaytv.net\r\nContent-Length: " + syslog.Length + "\r\n\r\n" + syslog;
			string folder = Path.Combine(server.DataPath, "Syslogs");

			Assert.Equal("", ServerFixture.Body(ServerFixture.Send(WiRNSMain.config.wirnsportnum, post)));
			Assert.False(Directory.Exists(folder));

			WiRNSMain.debugMode = true;
			try
			{
				Assert.StartsWith("HTTP/1.1 200 OK", ServerFixture.Send(WiRNSMain.config.wirnsportnum, post));
			}
			finally
			{
				WiRNSMain.debugMode = false;
			}
			// Debug mode writes a decoded .txt and a raw .dat, both named after the unit's serial.
			string[] files = Directory.GetFiles(folder, "0123456789ABCDEF_*.txt");
			Assert.Single(files);
			string[] lines = File.ReadAllLines(files[0]);
			Assert.Equal("--- 0123456789ABCDEF at Version: 5", lines[1]);
			Assert.EndsWith(".500PM]\t[1234]\t[disk ok]", lines[2]);
			Assert.Equal(syslog, File.ReadAllText(files[0].Replace(".txt", ".dat"), Encoding.Default));
		}
	}
}
