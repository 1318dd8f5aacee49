/*
 * Tests the guide update, which fills the station, lineup, lineupmap, schedule, program, crew and
 * genre tables from four sources: a listings service (ListingsServer, serving xtvd.xml and
 * users.txt from a folder), an xmltv command, remap files in the data folder, and a PPV site
 * (PPVSiteServer). Sql, Rows and Setting are helpers that other test classes call as well: Sql and
 * Rows bind their values to the '?' marks in order and close the connection, and Setting reads a
 * string value under Software\WiRNS in HKLM. Update restarts the server, removes the GuideUpdated
 * stamp, starts the manual update and polls until it ends. A test can therefore check the tables
 * after a complete run and tell from the stamp whether that run set it.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Threading;
using Finisar.SQLite;
using Microsoft.Win32;
using WiRNS;
using WiRNS.Stubs;
using Xunit;

namespace WiRNS.Tests
{
	/// <summary>
	/// The guide update (WiRNSMain.UpdateGuideManual, as /manage/GuideUpdate starts it) fills the
	/// listings tables from the listings service stand-in.
	/// </summary>
	[Collection("server")]
	public class GuideUpdateTests
	{
		private ServerFixture server;
		private string folder;

		public GuideUpdateTests(ServerFixture server)
		{
			this.server = server;
			// The listings folder sits beside the data folder; Service writes the listings files
			// into it.
			folder = Path.Combine(Path.GetDirectoryName(server.DataPath), "listings");
			Directory.CreateDirectory(folder);
			// Every table an update writes is emptied, along with the units, so each test counts
			// only its own rows.
			Sql("DELETE FROM stations; DELETE FROM lineups; DELETE FROM lineupmaps; DELETE FROM schedules; DELETE FROM programs; DELETE FROM productionCrew; DELETE FROM programGenre; DELETE FROM replays; DELETE FROM ppv");
			// Other tests leave remap files behind, and the update would apply them.
			foreach (string file in new string[] { "addchannels.csv", "remapchan.csv", "remapProvider.txt" })
				File.Delete(Path.Combine(server.DataPath, file));
			// The defaults: no zip code, no xmltv command, and two days of listings.
			ServerFixture.SetConfig("ZipCode", "");
			ServerFixture.SetConfig("xmlTVpath", "");
			ServerFixture.SetConfig("datadirectdays", "2");
		}

		internal static void Sql(string sql, params object[] values)
		{
			// Opens the main database; the overload closes it.
			Sql(WiRNSMain.OpenDatabase(), sql, values);
		}

		/// <summary>
		/// Runs sql on conn with values for its '?', then closes conn.
		/// </summary>
		internal static void Sql(SQLiteConnection conn, string sql, params object[] values)
		{
			Command(conn, sql, values).ExecuteNonQuery();
			conn.Close();
		}

		private static IDbCommand Command(SQLiteConnection conn, string sql, object[] values)
		{
			// Parameters are unnamed and added in order, so the nth value binds to the nth '?'.
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = sql;
			foreach (object value in values)
			{
				IDbDataParameter parameter = cmd.CreateParameter();
				parameter.Value = value;
				cmd.Parameters.Add(parameter);
			}
			return cmd;
		}

		/// <summary>
		/// Each row's columns joined by '|'.
		/// </summary>
		internal static string[] Rows(string sql, params object[] values)
		{
			return Rows(WiRNSMain.OpenDatabase(), sql, values);
		}

		/// <summary>
		/// Each row's columns joined by '|', from the database of conn, which it closes.
		/// </summary>
		internal static string[] Rows(SQLiteConnection conn, string sql, params object[] values)
		{
			IDataReader reader = Command(conn, sql, values).ExecuteReader();
			ArrayList rows = new ArrayList();
			while (reader.Read())
			{
				string[] columns = new string[reader.FieldCount];
				for (int i = 0; i < columns.Length; i++)
					columns[i] = reader.IsDBNull(i) ? "" : reader.GetString(i);
				rows.Add(String.Join("|", columns));
			}
			reader.Close();
			conn.Close();
			// An empty array when the query finds no rows.
			return (string[])rows.ToArray(typeof(string));
		}

		/// <summary>
		/// Restarts the program, so that it reads the settings, and runs the update to its end.
		/// </summary>
		internal static void Update(ServerFixture server)
		{
			server.Restart();
			// Deleting the stamp first (without error if it is absent) means a stamp after the run
			// was set by that run.
			Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration").DeleteValue("GuideUpdated", false);
			WiRNSMain.UpdateGuideManual();
			// Waits at most 600 × 100 ms, one minute, for the update to finish.
			for (int i = 0; i < 600 && WiRNSMain.IsGuideUpdating(); i++)
				Thread.Sleep(100);
		}

		internal static string Setting(string name, string keyName = "configuration")
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\" + keyName);
			// GetValue gives null for a missing value, which tests rely on in Assert.Null.
			string value = (string)key.GetValue(name);
			key.Close();
			return value;
		}

		private static string Time(int day, int hour)
		{
			// A UTC hour on a day counted from today, e.g. day 1, hour 13 gives tomorrow's date
			// followed by T13:00:00Z.
			return String.Format("{0:yyyy-MM-dd}T{1:00}:00:00Z", DateTime.UtcNow.Date.AddDays(day), hour);
		}

		/// <summary>
		/// The service's data: lineup "Cable A" in 10001 with WAAA on 2 and WBBB on 4, a program
		/// on each on days 0 and 1 and one more on day 2; login user / secret.
		/// </summary>
		private ListingsServer Service()
		{
			// The service accepts user with password secret.
			File.WriteAllText(Path.Combine(folder, "users.txt"), "user secret\n");
			string schedules = "";
			// EP1 at 13:00 on days 0 to 2 and MV2 at 20:00 on days 0 and 1: five schedules, of
			// which the two fetched days hold four.
			for (int day = 0; day < 3; day++)
				schedules += "<schedule program='EP1' station='10001' time='" + Time(day, 13) + "' duration='PT00H30M' stereo='true'/>" +
					(day < 2 ? "<schedule program='MV2' station='10002' time='" + Time(day, 20) + "' duration='PT02H00M' partNumber='1' partTotal='2'/>" : "");
			// Lineup CA001 has postal code 90210, outside zip 10001, so neither it nor WCCC
			// (mapped only there) reaches the tables.
			File.WriteAllText(Path.Combine(folder, "xtvd.xml"), "<xtvd><stations>" +
				"<station id='10001'><callSign>WAAA</callSign><name>WAAA Channel</name><affiliate>ABC Affiliate</affiliate><fccChannelNumber>2</fccChannelNumber></station>" +
				"<station id='10002'><callSign>WBBB</callSign><name>WBBB Channel</name></station><station id='10003'><callSign>WCCC</callSign></station></stations>" +
				"<lineups><lineup id='NY001:X' name='Cable A' type='Cable' device='X' postalCode='10001'/><lineup id='CA001' name='Far' postalCode='90210'/></lineups>" +
				"<lineupmaps><map lineup='NY001:X' station='10001' channel='2' from='2005-01-01'/><map lineup='NY001:X' station='10002' channel='4'/><map lineup='CA001' station='10003' channel='5'/></lineupmaps>" +
				"<schedules>" + schedules + "</schedules><programs><program id='EP1'><series>SH1</series><title>News</title><description>Today's news</description></program>" +
				"<program id='MV2'><title>Movie</title><year>1999</year></program></programs>" +
				"<productionCrew><member program='MV2' role='Actor' fullname='Ann Lee'/></productionCrew><genres><genre program='MV2' class='Drama' relevance='0'/></genres></xtvd>");
			int port = ServerFixture.FreePort();
			// Points the update at the local service's port.
			ServerFixture.SetConfig("datadirectURL", "http://127.0.0.1:" + port + "/");
			ServerFixture.SetConfig("datadirectlogin", "user");
			ServerFixture.SetConfig("datadirectpassword", "secret");
			ServerFixture.SetConfig("ZipCode", "10001");
			// Den uses lineup Cable A, which is marked included.
			Sql("INSERT INTO replays (name, serialnumber, lineup1) VALUES ('Den', 'RTV5000', 'Cable A'); INSERT INTO lineups (name, included) VALUES ('Cable A', 'true')");
			return new ListingsServer(folder, port);
		}

		[Fact]
		public void GuideUpdateFillsTheListingsFromTheListingsService()
		{
			ListingsServer service = Service();
			try
			{
				Update(server);
				Assert.Equal(new string[] { "Cable A|X|Cable|10001|NY001:X|true" }, Rows("SELECT name, device, type, postalCode, headendid, included FROM lineups"));
				Assert.Equal(new string[] { "Cable A|10001|2|2005-01-01|true|2", "Cable A|10002|4||true|4" }, Rows("SELECT name, station, channel, datefrom, Included, originalChannel FROM lineupmaps ORDER BY station"));
				Assert.Equal(new string[] { "10001|WAAA|WAAA Channel|ABC Affiliate|2|WAAA", "10002|WBBB|WBBB Channel|||WBBB" }, Rows("SELECT * FROM stations ORDER BY id"));
				string[] schedules = new string[4];
				for (int day = 0; day < 2; day++)
				{
					// Durations convert to seconds: PT00H30M is 1800 and PT02H00M is 7200; EP1 has
					// stereo true and parts 0|0, and MV2 has parts 1|2.
					schedules[2 * day] = "EP1|10001|" + WiRNSMain.UnixTime(DateTime.UtcNow.Date.AddDays(day).AddHours(13)) + "|" + Time(day, 13) + "|1800|PT00H30M|true|0|0";
					schedules[2 * day + 1] = "MV2|10002|" + WiRNSMain.UnixTime(DateTime.UtcNow.Date.AddDays(day).AddHours(20)) + "|" + Time(day, 20) + "|7200|PT02H00M||1|2";
				}
				Assert.Equal(schedules, Rows("SELECT program, station, unixtime, time, unixduration, duration, stereo, partNumber, partTotal FROM schedules ORDER BY unixtime"));
				Assert.Equal(new string[] { "EP1|SH1|News|Today's news|", "MV2||Movie||1999" }, Rows("SELECT id, series, title, description, year FROM programs ORDER BY id"));
				Assert.Equal(new string[] { "MV2|Actor|Ann Lee" }, Rows("SELECT id, role, fullname FROM productionCrew"));
				Assert.Equal(new string[] { "MV2|Drama|0" }, Rows("SELECT id, class, relevance FROM programGenre"));
				// The stamp is written by this run, within the last minute.
				Assert.True(Convert.ToDateTime(Setting("GuideUpdated")) > DateTime.Now.AddMinutes(-1));
				Assert.Equal("IDLE", WiRNSMain.wirnsStatus);

				// The next update refreshes the days it fetched: no schedule twice.
				Update(server);
				// Still four rows after a second run.
				Assert.Equal(4, Rows("SELECT * FROM schedules").Length);
			}
			finally
			{
				service.Stop();
			}
		}

		[Fact]
		public void GuideUpdateFetchesAnUnresolvedListingsHostThroughTheProxySetOnTheProxyPage()
		{
			ListingsServer service = Service();
			try
			{
				// The listings stand-in is also the proxy: it answers a proxied request's absolute URL.
				string port = new Uri(Setting("datadirectURL")).Port.ToString();
				ServerFixture.SetConfig("datadirectURL", "http://listings.invalid/");
				Update(server);
				// Without a proxy no request reaches the service.
				Assert.Empty(service.Requests);

				// The proxy points at the service's port; the service answers the absolute URL
				// that a proxied request carries.
				ServerFixture.Post("/manage/ConfigureProxy", "UseProxy=TRUE&ProxyHost=127.0.0.1&ProxyPort=" + port + "&ProxyUser=&ProxyPassword=&ProxyDomain=");
				// The page starts the update on a thread of its own: wait for the update's stamp.
				Assert.Null(Setting("GuideUpdated"));
				ServerFixture.Get("/manage/GuideUpdate");
				// Waits at most one minute for the stamp and for the update to end.
				for (int i = 0; i < 600 && (Setting("GuideUpdated") == null || WiRNSMain.IsGuideUpdating()); i++)
					Thread.Sleep(100);
				Assert.Equal(new string[] { "Cable A|10001|2", "Cable A|10002|4" }, Rows("SELECT name, station, channel FROM lineupmaps ORDER BY station"));
				Assert.Equal(2, Rows("SELECT * FROM schedules WHERE station = '10001'").Length);

				// A proxy saved without its port is logged at the next start, which goes on without it;
				// the page still shows, and the values are saved as they were typed.
				ServerFixture.Post("/manage/ConfigureProxy", "UseProxy=TRUE&ProxyHost=127.0.0.1&ProxyPort=&ProxyUser=me%40home&ProxyPassword=&ProxyDomain=");
				// The user is saved under the WebProxy key with its @ decoded.
				Assert.Equal("me@home", Setting("ProxyUser", "WebProxy"));
				Assert.StartsWith("HTTP/1.1 200", ServerFixture.Get("/manage/ConfigureProxy"));
				WiRNSMain.Stop();
				// As in a new process: no logger before the start's own.
				WiRNSMain.WiRNSLogger = null;
				server.Start();
				Assert.Contains("The proxy 127.0.0.1: is not valid; it is not used.", server.Log("wirns.log"));
				Assert.StartsWith("HTTP/1.1 200", ServerFixture.Get("/manage/Index"));
			}
			finally
			{
				// An empty host clears the proxy for later tests, even on failure.
				ServerFixture.Post("/manage/ConfigureProxy", "ProxyHost=");
				service.Stop();
			}
		}

		[Fact]
		public void WithNoZipCodeNothingIsFetchedAndAWrongLoginFetchesNothingAndStampsNothing()
		{
			ListingsServer service = Service();
			try
			{
				ServerFixture.SetConfig("ZipCode", "");
				Update(server);
				Assert.Empty(service.Requests);
				// The lineup row Service inserted stays as it was, with an empty type, yet the run
				// still stamps GuideUpdated.
				Assert.Equal(new string[] { "Cable A|" }, Rows("SELECT name, type FROM lineups"));
				Assert.NotNull(Setting("GuideUpdated"));

				ServerFixture.SetConfig("ZipCode", "10001");
				ServerFixture.SetConfig("datadirectpassword", "wrong");
				Update(server);
				// A wrong password costs one request and leaves the listings empty and the stamp
				// unset, with startDDTimer on.
				Assert.Single(service.Requests);
				Assert.Empty(Rows("SELECT * FROM lineupmaps"));
				Assert.Null(Setting("GuideUpdated"));
				Assert.True(WiRNSMain.startDDTimer);

				ServerFixture.SetConfig("datadirectpassword", "secret");
				Update(server);
				// A later success turns startDDTimer off and sets DDAttempt back to 0.
				Assert.False(WiRNSMain.startDDTimer);
				Assert.Equal(0, WiRNSMain.DDAttempt);
			}
			finally
			{
				service.Stop();
			}
		}

		[Fact]
		public void GuideUpdateFromTheXmltvCommandFillsTheXmltvLineup()
		{
			string file = Path.Combine(folder, "listings.xml");
			File.WriteAllText(file, "<?xml version='1.0' encoding='UTF-8'?>\n<!DOCTYPE tv SYSTEM 'xmltv.dtd'>\n<tv generator-info-name='test'>" +
				"<channel id='C2WAAA.example'><display-name>2 WAAA</display-name><display-name>WAAA</display-name></channel>" +
				"<channel id='I7.example'><display-name>7 KQED</display-name><tmsid>20007</tmsid><channel-callletters>KQED</channel-callletters></channel>" +
				"<programme start='20050118203000 -0500' stop='20050118213000 -0500' channel='C2WAAA.example'><title>Caf\u00e9</title><sub-title>Pilot</sub-title>" +
				"<category>News</category><previously-shown/><rating system='VCHIP'><value>TV-PG</value></rating></programme>" +
				"<programme start='20050119000000 +0000' stop='20050119001500 +0000' channel='I7.example'><title>Nature</title></programme></tv>", System.Text.Encoding.UTF8);
			// The command is cat with the file as its argument, so the command's output is the
			// file itself.
			ServerFixture.SetConfig("xmlTVpath", "/bin/cat");
			ServerFixture.SetConfig("xmlTVArguments", file);
			// Fields per line: channel, name, new channel, new call sign, included, lineup; "2
			// WAAA" moves to 102 as WAAAHD, and KQED keeps channel 7 (no new channel given) but is
			// not included.
			File.WriteAllText(Path.Combine(server.DataPath, "remapchan.csv"), "2,2 WAAA,102,WAAAHD,TRUE,XMLTV\n7,KQED,,,FALSE,XMLTV\n");
			Update(server);
			// Run twice; the counts below show the second run adds no duplicate rows.
			Update(server);
			Assert.Equal(new string[] { "XMLTV|XMLTV|XMLTV|false" }, Rows("SELECT name, postalCode, headendid, included FROM lineups"));
			Assert.Equal(new string[] { "XMLTV|2|102|true", "XMLTV|20007|7|false" }, Rows("SELECT name, station, channel, Included FROM lineupmaps ORDER BY station"));
			Assert.Equal(new string[] { "2|WAAAHD|2 WAAA", "20007|KQED|7 KQED" }, Rows("SELECT id, callSign, name FROM stations ORDER BY id"));
			// A program id is XM, the station and the start's unix time, e.g. station 2 at
			// 1106098200 gives XM21106098200.
			Assert.Equal(new string[] { "XM21106098200|Caf\u00e9|Pilot|News", "XM200071106092800|Nature||" }, Rows("SELECT id, title, subtitle, showType FROM programs ORDER BY title"));
			// 20:30 at -0500 is 01:30 UTC on 19 January 2005: 1106092800 (midnight) + 5400 =
			// 1106098200; previously-shown sets repeat true and the VCHIP value fills tvRating.
			Assert.Equal(new string[] { "XM200071106092800|20007|1106092800|2005-01-19T00:00:00Z|900|PT00H15M||", "XM21106098200|2|1106098200|2005-01-19T01:30:00Z|3600|PT01H00M|true|TV-PG" },
				Rows("SELECT program, station, unixtime, time, unixduration, duration, repeat, tvRating FROM schedules ORDER BY unixtime"));
			Assert.NotNull(Setting("GuideUpdated"));
		}

		[Fact]
		public void RemapFilesRenameTheLineupMoveAndDropChannelsAndAddChannels()
		{
			// Fields are key|name|device|type: Cable A becomes My Cable with device Y and type
			// Digital; lines starting with # are notes.
			File.WriteAllText(Path.Combine(server.DataPath, "remapProvider.txt"), "# key|name|device|type\nCable A|My Cable|Y|Digital\n");
			// WBBB moves to 14 and is dropped from the listings; WAAA moves to 12 as WAAAHD in My
			// Cable.
			File.WriteAllText(Path.Combine(server.DataPath, "remapchan.csv"), "# Don't include new channels\n4,WBBB,14,,false\n2,WAAA,12,WAAAHD,true,My Cable\n");
			// Adds channel 99 with call sign INFO to My Cable.
			File.WriteAllText(Path.Combine(server.DataPath, "addchannels.csv"), "99,INFO,My Cable\n");
			ListingsServer service = Service();
			try
			{
				// Den now uses the renamed lineup.
				Sql("UPDATE replays SET lineup1 = 'My Cable'; INSERT INTO lineups (name, included) VALUES ('My Cable', 'true')");
				Update(server);
				Assert.Equal(new string[] { "My Cable|Y|Digital|10001|true" }, Rows("SELECT name, device, type, postalCode, included FROM lineups WHERE name = 'My Cable'"));
				Assert.Equal(new string[] { "My Cable|10001|12|true|2", "My Cable|10002|14|false|4", "My Cable|99737870|99|true|99" },
					Rows("SELECT name, station, channel, Included, originalChannel FROM lineupmaps ORDER BY station"));
				Assert.Equal(new string[] { "10001|WAAAHD|WAAA", "10002|WBBB|WBBB", "99737870|INFO|INFO" }, Rows("SELECT id, callSign, originalCallSign FROM stations ORDER BY id"));
				Assert.Equal(2, Rows("SELECT * FROM schedules WHERE station = '10001'").Length);
				// A channel that is not included keeps its map row, but its schedules are not
				// stored.
				Assert.Empty(Rows("SELECT * FROM schedules WHERE station = '10002'"));
				string[] added = Rows("SELECT unixtime, time FROM schedules WHERE program = 'INFO20050118' AND station = '99737870'");
				// The added channel gets 13 schedules, each starting at midnight UTC of its day.
				Assert.Equal(13, added.Length);
				foreach (string row in added)
					Assert.Equal(String.Format("{0:yyyy-MM-dd}T00:00:00Z", WiRNSMain.MakeTime(Convert.ToInt32(row.Split('|')[0]))), row.Split('|')[1]);
			}
			finally
			{
				service.Stop();
			}
		}

		[Fact]
		public void GuideTimerRunsTheUpdateAtTheConfiguredTimeThenMovesToTheNextDay()
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration");
			// With no timer and no stamp, the start writes a default timer: midnight tomorrow.
			key.DeleteValue("GuideTimer", false);
			key.DeleteValue("GuideUpdated", false);
			key.Close();
			server.Restart();
			Assert.Equal(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd 00:00:00"), Setting("GuideTimer"));

			// A timer 3 seconds ahead fires after the restart below.
			DateTime at = DateTime.Now.AddSeconds(3);
			ServerFixture.SetConfig("GuideTimer", at.ToString("yyyy-MM-dd HH:mm:ss"));
			server.Restart();
			Assert.Null(Setting("GuideUpdated"));
			// Waits at most 200 × 100 ms, 20 seconds, for the stamp.
			for (int i = 0; i < 200 && Setting("GuideUpdated") == null; i++)
				Thread.Sleep(100);
			Assert.True(Convert.ToDateTime(Setting("GuideUpdated")) >= at.AddSeconds(-1));
			// After it fires, the timer moves on by exactly one day.
			Assert.Equal(at.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss"), Setting("GuideTimer"));
		}

		/// <summary>
		/// The PPV site's data: 501 on PPV 101 and 502 on PPV 102 twice tomorrow; the PPV row of
		/// lineup "Dish Network".
		/// </summary>
		private PPVSiteServer Site()
		{
			string site = Path.Combine(Path.GetDirectoryName(server.DataPath), "ppvsite");
			Directory.CreateDirectory(site);
			// Tomorrow's date with a trailing space, to which each showing appends its time.
			string day = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd ");
			// Each line maps a station id to a PPV channel number.
			File.WriteAllText(Path.Combine(site, "channels.txt"), "51234 101\n51235 102\n");
			// Fields are id|title|genre|rating|stars|year|minutes|description.
			File.WriteAllText(Path.Combine(site, "programs.txt"), "501|Boxing Night|Sports|TV-14|**|2005|120|Two fights\n502|New Movie|Drama|PG-13|***|2004|150|A film\n");
			File.WriteAllText(Path.Combine(site, "showings.txt"), "501|101|" + day + "20:00\n501|101|" + day + "22:00\n502|102|" + day + "19:00\n502|102|" + day + "21:30\n");
			int port = ServerFixture.FreePort();
			// The PPV page URLs all point at the local site's port.
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\ppv");
			key.SetValue("StartURL", "http://127.0.0.1:" + port + "/whats_on.shtml");
			key.SetValue("LoginURL", "http://127.0.0.1:" + port + "/highlights.asp");
			key.SetValue("TitlesURL", "http://127.0.0.1:" + port + "/listings/listings_redirect.asp");
			key.SetValue("DetailsURL", "http://127.0.0.1:" + port + "/listings/progdetails.asp?prog_id=");
			key.Close();
			// The PPV row ties driver DISH to lineup Dish Network in Eastern time.
			Sql("INSERT INTO ppv (driver, provider, timezone) VALUES ('DISH', 'Dish Network', 'Eastern')");
			return new PPVSiteServer(site, port);
		}

		[Fact]
		public void GuideUpdateFillsThePPVChannelsAndShowingsFromThePPVSite()
		{
			PPVSiteServer site = Site();
			try
			{
				Update(server);
				// Run twice; one row each below shows nothing is added twice.
				Update(server);
				Assert.Equal(new string[] { "51234|PPV101|101 PPV101|Local Pay-Per-View", "51235|PPV102|102 PPV102|Local Pay-Per-View" }, Rows("SELECT id, callSign, name, affiliate FROM stations ORDER BY id"));
				Assert.Equal(new string[] { "Dish Network|51234|101|2000-06-19|true", "Dish Network|51235|102|2000-06-19|true" }, Rows("SELECT name, station, channel, datefrom, Included FROM lineupmaps ORDER BY station"));
				Assert.Equal(new string[] { "PV0000501000|Boxing Night|Two fights|TV-14|**|2005|Movie", "PV0000502000|New Movie|A film|PG-13|***|2004|Movie" },
					Rows("SELECT id, title, description, mpaaRating, starRating, year, showType FROM programs ORDER BY id"));
				DateTime day = DateTime.Today.AddDays(1);
				string[] schedules = new string[4];
				// In start order the showings are 502 at 19, 501 at 20, 502 at 21.5 and 501 at 22,
				// so odd indexes are 501 (120 minutes, 7200 s) and even ones 502 (150 minutes,
				// 9000 s).
				double[] hours = { 19, 20, 21.5, 22 };
				for (int i = 0; i < 4; i++)
				{
					// The site's times are local, so each converts to UTC before its unix time.
					int time = WiRNSMain.UnixTime(day.AddHours(hours[i]).ToUniversalTime());
					schedules[i] = ((i % 2 == 1) ? "PV0000501000|51234|" : "PV0000502000|51235|") + time + "|" + String.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", WiRNSMain.MakeTime(time)) + "|" + ((i % 2 == 1) ? 7200 : 9000);
				}
				Assert.Equal(schedules, Rows("SELECT program, station, unixtime, time, unixduration FROM schedules ORDER BY unixtime"));
			}
			finally
			{
				site.Stop();
			}
		}
	}
}
