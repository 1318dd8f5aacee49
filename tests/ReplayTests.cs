/*
 * Integration tests that drive the running program through the shared ServerFixture. Each test
 * adds rows to the replays table, starts local DvrBoxServer boxes from folders it fills, restarts
 * the server, then checks WiRNSMain's units, the replayguide and categories tables, guide files
 * under DataPath and the log. The constructor clears the replay tables so every test starts with
 * no units, and Dispose stops each box the test started. Background work is awaited by polling
 * IsReplayUpdating or a query a bounded number of times before asserting. Because the "server"
 * collection shares one fixture and registry, tests that change config put it back in finally
 * blocks.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using Finisar.SQLite;
using WiRNS;
using WiRNS.Replay;
using WiRNS.Stubs;
using Xunit;

namespace WiRNS.Tests
{
	/// <summary>
	/// The units (table replays) as the program loads and refreshes them from their boxes (the
	/// DVR box stand-in), the guides it reads and builds, and the boxes it finds and connects.
	/// </summary>
	[Collection("server")]
	public class ReplayTests : IDisposable
	{
		/// <summary>
		/// Shared by every test in the collection; its DataPath anchors the box and show folders,
		/// which are made beside the data folder under the same temporary root.
		/// </summary>
		private ServerFixture server;
		/// <summary>
		/// Every box made by Box goes here, so Dispose stops it even when an assertion fails first.
		/// </summary>
		private ArrayList boxes = new ArrayList();
		/// <summary>
		/// The shows' start: yesterday 20:00 UTC.
		/// </summary>
		internal static int showTime = WiRNSMain.UnixTime(DateTime.UtcNow.Date.AddDays(-1).AddHours(20));

		public ReplayTests(ServerFixture server)
		{
			this.server = server;
			// Without this, a Restart would load units, guide rows and categories left by an
			// earlier test.
			GuideUpdateTests.Sql("DELETE FROM replays; DELETE FROM replayguide; DELETE FROM categories");
		}

		public void Dispose()
		{
			foreach (DvrBoxServer box in boxes)
				box.Stop();
			// Only the units are removed here; guide and category rows stay until the next
			// constructor clears them.
			GuideUpdateTests.Sql("DELETE FROM replays");
		}

		/// <summary>
		/// A box with its unit.txt, two photos and, unless null, its snapshot.
		/// </summary>
		private string BoxFolder(string name)
		{
			// For example, "Den" gives the folder box-Den next to the data folder.
			return Path.Combine(Path.GetDirectoryName(server.DataPath), "box-" + name);
		}

		private DvrBoxServer Box(string name, string model, string serial, byte[] snapshot)
		{
			string folder = BoxFolder(name);
			// Creating Photo/Trip also creates Photo, giving one top-level photo and one nested
			// photo; the first test expects both, listed as paths such as "/Photo/Trip/b.jpg".
			Directory.CreateDirectory(Path.Combine(folder, "Photo", "Trip"));
			// The isn ends in the number of boxes already made, so the first box gets ...0000 and
			// the second ...0001, which is the isn the discovery test expects for Loft.
			File.WriteAllText(Path.Combine(folder, "unit.txt"), "name=" + name + "\nmodel=" + model + "\nserial=" + serial + "\nisn=00004-00001-0000" + boxes.Count + "\nnickname=" + name + "\n");
			File.WriteAllText(Path.Combine(folder, "Photo", "a.jpg"), "jpeg");
			File.WriteAllText(Path.Combine(folder, "Photo", "Trip", "b.jpg"), "jpeg");
			if (snapshot != null)
				File.WriteAllBytes(Path.Combine(folder, "snapshot.dat"), snapshot);
			DvrBoxServer box = new DvrBoxServer(folder, ServerFixture.FreePort());
			boxes.Add(box);
			return box;
		}

		private static void AddUnit(string name, string serial, string ip, int type)
		{
			// The ip argument carries the box's port after a colon, while the port column stays
			// empty; type takes the model number.
			GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, port, includeReceived, enabled) VALUES (?, ?, ?, ?, '', 'true', 'true')", name, serial, ip, type);
		}

		/// <summary>
		/// A unit's snapshot of one channel "title" (category Science, station KQED) holding one
		/// show "title: Black Holes" at showTime, in the 4000 format (with the disk figures 72 GiB
		/// and 16 GiB after it) or the 5000 format.
		/// </summary>
		internal static byte[] Snapshot(bool is4000, string title)
		{
			SortedList categories = new SortedList();
			categories.Add("Science", 3);
			string[] channel = { title, "1", showTime.ToString(), "7", "KQED", "KQED San Francisco", "3600", "1234", "3", "false" };
			// Both formats get the same channel and show arguments; only the 4000 format has the
			// 16-byte trailer appended.
			string guide = is4000
				? Create4_5ReplayGuide.GetHeaders(1, 1, categories) + Create4_5ReplayGuide.GetReplayChannel(0, 0, 1001, 0, "", "", "", "", "", "", "", "", "", 0, 0, 0, 0, channel)
					+ Create4_5ReplayGuide.GetReplayShows(showTime, 60, 1001, showTime, title, "Black Holes", "About " + title, "", "", "", "", "", "High", 3600, 0, 0, 0, 0, title, 7, 1234, "KQED San Francisco", "KQED", 0, 0, 0, 0)
					+ Encoding.Default.GetString(new byte[] { 0, 0, 0, 0x12, 0, 0, 0, 0, 0, 0, 0, 4, 0, 0, 0, 0 })
				: CreateReplayGuide.GetHeaders(1, 1, categories) + CreateReplayGuide.GetReplayChannel(0, 0, 1001, 0, "", "", "", "", "", "", "", "", "", 0, 0, 0, 0, channel)
					+ CreateReplayGuide.GetReplayShows(showTime, 60, 1001, showTime, title, "Black Holes", "About " + title, "", "", "", "", "", "High", 3600, 0, 0, 0, 0, title, 7, 1234, "KQED San Francisco", "KQED", 0, 0, 0, 0);
			// The same Encoding.Default turns the string, trailer included, back into bytes.
			return Encoding.Default.GetBytes(guide);
		}

		[Fact]
		public void StartLoadsEveryUnitAndRefreshesTheOnesWhoseBoxAnswers()
		{
			DvrBoxServer den = Box("Den", "4080", "RTV4080DEN", Snapshot(true, "Nova"));
			DvrBoxServer loft = Box("Loft", "5040", "RTV5040LOFT", Snapshot(false, "Frontline"));
			AddUnit("Den", "RTV4080DEN", "127.0.0.1:" + den.Port, 4080);
			AddUnit("Loft", "RTV5040LOFT", "127.0.0.1:" + loft.Port, 5040);
			// Attic points at a free port where no box listens, so its refresh fails.
			AddUnit("Attic", "RTV5040ATTIC", "127.0.0.1:" + ServerFixture.FreePort(), 5040);
			server.Restart();

			// All three units load, listed by name in sorted order whatever order their rows were
			// inserted in, and Attic is included even though its box never answers.
			Assert.Equal(new object[] { "Attic", "Den", "Loft" }, new ArrayList(WiRNSMain.replays.Keys).ToArray());
			Assert.Equal(new string[] { "RTV4080DEN|Nova", "RTV5040LOFT|Frontline" }, GuideUpdateTests.Rows("SELECT serialnumber, program FROM replayguide ORDER BY serialnumber"));
			// The Science category is stored with ID 8 for each serial, not the 3 it has in the
			// snapshot.
			Assert.Equal(new string[] { "RTV4080DEN|8|Science", "RTV5040LOFT|8|Science" }, GuideUpdateTests.Rows("SELECT * FROM categories WHERE categoryID > 0 ORDER BY serialnumber"));
			Assert.Contains("title=\"Frontline\"", File.ReadAllText(Path.Combine(server.DataPath, "RTV5040LOFT", "guide.xml")));

			ReplayType unit = WiRNSMain.FindReplay("RTV4080DEN");
			Assert.Equal(0x1200000000UL, unit.totalSize);
			Assert.Equal(0x400000000UL, unit.spaceAvailable);
			// Photos are kept per unit, keyed by its ip string.
			ArrayList photos = (ArrayList)WiRNSMain.ReplayPhotos[unit.ip];
			Assert.Equal(2, photos.Count);
			Assert.True(photos.Contains("/Photo/Trip/b.jpg"));
			// Attic stays loaded without a guide, and its failure goes to the log instead of
			// stopping the start.
			Assert.False(WiRNSMain.FindReplay("Attic").hasGuide);
			Assert.Contains("There was an error refreshing the recording guide for Attic", server.Log("wirns.log"));
		}

		[Fact]
		public void ARefreshReadsEachBoxsNewSnapshotInEitherFormat()
		{
			DvrBoxServer den = Box("Den", "4080", "RTV4080DEN", Snapshot(true, "Nova"));
			DvrBoxServer loft = Box("Loft", "5040", "RTV5040LOFT", Snapshot(false, "Frontline"));
			AddUnit("Den", "RTV4080DEN", "127.0.0.1:" + den.Port, 4080);
			AddUnit("Loft", "RTV5040LOFT", "127.0.0.1:" + loft.Port, 5040);
			server.Restart();
			foreach (string name in new string[] { "Den", "Loft" })
			{
				string snapshot = Path.Combine(BoxFolder(name), "snapshot.dat");
				// Den gets the 4000 format again and Loft the 5000 format, both now titled Cosmos.
				File.WriteAllBytes(snapshot, Snapshot(name == "Den", "Cosmos"));
				// The write time is set a minute ahead so the new snapshot counts as newer than
				// the one read at start.
				File.SetLastWriteTimeUtc(snapshot, DateTime.UtcNow.AddMinutes(1));
			}
			WiRNSMain.ForceReplayUpdate();
			// Waits at most 100 × 100 ms, that is 10 seconds, for the refresh to finish.
			for (int i = 0; i < 100 && WiRNSMain.IsReplayUpdating(); i++)
				Thread.Sleep(100);

			foreach (string name in new string[] { "Den", "Loft" })
			{
				ReplayGuideEntry entry = (ReplayGuideEntry)WiRNSMain.FindReplay(name).guideEntries[0];
				// Both formats must decode to the same entry fields.
				Assert.Equal("Cosmos|1001|3|8|1|1|2|KQED|7|1234|" + showTime, String.Join("|", new object[] { entry.showTitle, entry.channelID, entry.channelType,
					entry.category, entry.keep, entry.stored, entry.Quality, entry.callSign, entry.realTuning, entry.tmsid, entry.showTime }));
			}
			string show = "|Cosmos|Black Holes|About Cosmos|60|High|" + showTime + "|Cosmos|KQED|KQED San Francisco|Science";
			Assert.Equal(new string[] { "RTV4080DEN" + show, "RTV5040LOFT" + show }, GuideUpdateTests.Rows("SELECT serialnumber, program, episode, description, duration, quality, showid, channel, callSign, stationName, Category FROM replayguide ORDER BY serialnumber"));
			// This counts every row, not only those with categoryID above 0.
			Assert.Equal(4, GuideUpdateTests.Rows("SELECT * FROM categories").Length);

			// No connection is left behind to keep a thread busy: the process idles.
			TimeSpan cpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
			Thread.Sleep(1000);
			// Less than 500 ms of processor time in one second of sleep means no thread is left
			// spinning.
			Assert.True((System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime - cpu).TotalMilliseconds < 500);
		}

		/// <summary>
		/// A local show as a download leaves it in a show path: name.xml (WriteShowXML) and,
		/// unless mpg is null, name.mpg.
		/// </summary>
		internal static void LocalShow(string folder, string name, int time, string category, string title, string episode, string description, string quality, int seconds, string channelID, byte[] mpg)
		{
			// The Unix time is turned into local time for the date and HH:mm fields, so the
			// written values depend on the machine's time zone.
			DateTime recorded = new DateTime(1970, 1, 1).AddSeconds(time).ToLocalTime();
			WiRNSMain.WriteShowXML(Path.Combine(folder, name + ".xml"), category, title, description, "", "", "", "", channelID, episode, recorded.ToString("yyyy/MM/dd"), "0", "",
				name, time.ToString(), recorded.ToString("HH:mm"), "", "MPEG_RTV50", quality, seconds, "0", "7", "KQED", "KQED", "1234", "0", "", title);
			if (mpg != null)
				File.WriteAllBytes(Path.Combine(folder, name + ".mpg"), mpg);
		}

		[Fact]
		public void TheServersOwnUnitGetsAGuideOfItsLocalShowsInItsFormat()
		{
			string shows = Path.Combine(Path.GetDirectoryName(server.DataPath), "shows");
			GuideUpdateTests.Sql("DELETE FROM showPaths; DELETE FROM replayShowPaths");
			// Show path 1 is the shows folder; the rows added later link each serial to it.
			GuideUpdateTests.Sql("INSERT INTO showPaths VALUES (1, ?, 'true')", shows);
			Directory.CreateDirectory(shows);
			LocalShow(shows, "nova", showTime, "Science", "Nova", "Black Holes", "About black holes", "High", 3600, "1001", new byte[0]);
			// The .ndx file's 1000-byte length shows up in the nova show's guide record at offset
			// 428.
			File.WriteAllBytes(Path.Combine(shows, "nova.ndx"), new byte[1000]);
			LocalShow(shows, "frontline", showTime + 3600, "", "Frontline", "The Vote", "About the vote", "Standard", 1800, "1002", new byte[0]);
			// This show has no video, and the expected guide leaves it out.
			LocalShow(shows, "nompg", showTime + 7200, "", "Frontline", "No Video", "Only its description", "Standard", 1800, "1002", null);
			// Durations come out in minutes (3600 s gives 60, 1800 s gives 30), and the empty
			// category becomes Uncategorized.
			string expected = "Nova|Black Holes|About black holes|60|High|" + showTime + "|Nova|Science" + "|Frontline|The Vote|About the vote|30|Standard|" + (showTime + 3600) + "|Frontline|Uncategorized";
			foreach (string serial in new string[] { "RTV4998HOME", "RTV5998HOME" })
			{
				// The serial set as the server's own makes the Home unit local; RTV4 and RTV5
				// serials select the two guide formats.
				ServerFixture.SetConfig("serialNumber", serial);
				GuideUpdateTests.Sql("DELETE FROM replays; DELETE FROM replayShowPaths");
				GuideUpdateTests.Sql("INSERT INTO replayShowPaths VALUES (?, 1, 'guide')", serial);
				// The ip has no port, unlike the box units.
				AddUnit("Home", serial, "127.0.0.1", 4998);
				server.Restart();

				byte[] guide = File.ReadAllBytes(Path.Combine(server.DataPath, serial, "guide.dat"));
				// A rebuild in the same run gives the same guide.
				ServerFixture.Get("/manage/ReplayGuideUpdate");
				for (int i = 0; i < 100 && WiRNSMain.IsReplayUpdating(); i++)
					Thread.Sleep(100);
				Assert.Equal(guide, File.ReadAllBytes(Path.Combine(server.DataPath, serial, "guide.dat")));
				// The guide's first four bytes hold 0x00050001 in the RTV4 format and 2 in the
				// other.
				Assert.Equal(serial.StartsWith("RTV4") ? 0x00050001 : 2, WiRNSMain.ReplayByteToInt(guide, 0, 4));
				Assert.Equal(expected, String.Join("|", GuideUpdateTests.Rows("SELECT program, episode, description, duration, quality, showid, channel, Category FROM replayguide WHERE serialnumber = ? ORDER BY showid", serial)));
				Assert.Equal(1000, WiRNSMain.ReplayByteToLong(new ReplayGuide("Home", serial).GetReplayShow(showTime), 428, 8));
			}
			// A show ID (its start time) maps back to its file path without extension.
			Assert.Equal(shows + @"\nova", WiRNSMain.GetRealFileName(showTime.ToString()));
			// Clearing the serial keeps later tests from treating a unit as the server's own.
			ServerFixture.SetConfig("serialNumber", "");
		}

		[Fact]
		public void DiscoveryAddsTheBoxesThatAreNotUnitsYet()
		{
			// No snapshot is given: this test checks discovery only, not guides.
			DvrBoxServer den = Box("Den", "4080", "RTV4080DEN", null);
			DvrBoxServer loft = Box("Loft", "5040", "RTV5040LOFT", null);
			AddUnit("Den", "RTV4080DEN", "127.0.0.1:" + den.Port, 4080);
			server.Restart();
			Assert.Contains("Attempting to find more Replays.", ServerFixture.Get("/manage/ConfigureReplays?scan"));
			for (int i = 0; i < 100 && WiRNSMain.IsReplayUpdating(); i++)
				Thread.Sleep(100);

			// Den keeps its row with empty isn, port and nickname, while Loft is added with the
			// values from its unit.txt and its box's port.
			Assert.Equal(new string[] { "Den|RTV4080DEN|127.0.0.1:" + den.Port + "|4080|||", "Loft|RTV5040LOFT|127.0.0.1:" + loft.Port + "|5040|00004-00001-00001|" + loft.Port + "|Loft" },
				GuideUpdateTests.Rows("SELECT name, serialnumber, ipaddress, type, isn, port, ivsNickname FROM replays WHERE name IN ('Den', 'Loft') ORDER BY name"));
			Assert.NotNull(WiRNSMain.FindReplay("Loft"));
		}

		[Fact]
		public void TheNetConnectTimerConnectsEveryEnabledUnitAtItsTime()
		{
			DvrBoxServer den = Box("Den", "4080", "RTV4080DEN", null);
			DvrBoxServer loft = Box("Loft", "5040", "RTV5040LOFT", null);
			DvrBoxServer attic = Box("Attic", "5040", "RTV5040ATTIC", null);
			AddUnit("Den", "RTV4080DEN", "127.0.0.1:" + den.Port, 4080);
			AddUnit("Loft", "RTV5040LOFT", "127.0.0.1:" + loft.Port, 5040);
			AddUnit("Attic", "RTV5040ATTIC", "127.0.0.1:" + attic.Port, 5040);
			GuideUpdateTests.Sql("UPDATE replays SET enabled = 'false' WHERE name = 'Attic'");
			// Waits until second 20 or earlier, so the HH:mm written next is still the current
			// minute when the server starts.
			while (DateTime.Now.Second > 20)
				Thread.Sleep(1000);
			ServerFixture.SetConfig("NetConnectTime", "127|" + DateTime.Now.ToString("HH:mm"));
			ServerFixture.SetConfig("NetConnect", "true");
			try
			{
				server.Restart();
				// Waits at most 250 × 100 ms, that is 25 seconds, for two units to record a
				// connect.
				for (int i = 0; i < 250 && GuideUpdateTests.Rows("SELECT name FROM replays WHERE lastNetConnect != ''").Length < 2; i++)
					Thread.Sleep(100);
			}
			finally
			{
				// Switched off again even on failure, so the timer does not run in later tests.
				ServerFixture.SetConfig("NetConnect", "false");
			}

			Assert.Equal(new string[] { "Den", "Loft" }, GuideUpdateTests.Rows("SELECT name FROM replays WHERE lastNetConnect != '' ORDER BY name"));
			Assert.NotEmpty(den.Codes);
			// Both enabled units receive the same codes, and the disabled Attic receives none.
			Assert.Equal(den.Codes.ToArray(), loft.Codes.ToArray());
			Assert.Empty(attic.Codes);
		}

		[Fact]
		public void TheServersIsnReachesTheUnitDirectoryAndItsLookupFindsIt()
		{
			RddnsServer directory = new RddnsServer(ServerFixture.FreePort());
			try
			{
				AddUnit("Home", "RTV5998HOME", "127.0.0.1", 4998);
				GuideUpdateTests.Sql("UPDATE replays SET isn = '00004-12345-12345', port = '7800' WHERE name = 'Home'");
				server.Restart();
				// The backup directory (rddns_rns) is down: the page's update goes on to the main one.
				WiRNSMain.config.rddns_rns = "127.0.0.1:" + ServerFixture.FreePort();
				WiRNSMain.config.rddns_production = "127.0.0.1:" + directory.Port;
				Assert.Contains("NAME=\"uR\"  VALUE=\"TRUE\"", ServerFixture.Get("/manage/ConfigureIVS"));
				Assert.Contains("IVS Configuration updated/reloaded.", ServerFixture.Post("/manage/ConfigureIVS", "TrackerInterval=60&throttleRate=0&addisn=TRUE&MaxReceives=3" +
					"&IVSCategory=Uncategorized&IVSm=none_found%3A8080&showSendProtection=TRUE&uR=TRUE&UPDATE=UPDATE"));
				Assert.Equal("true", GuideUpdateTests.Setting("ur"));
				// From here on both addresses point at the directory, so each lookup reaches it.
				WiRNSMain.config.rddns_production = WiRNSMain.config.rddns_rns = "127.0.0.1:" + directory.Port;

				Assert.Equal("127.0.0.1:7800", RDDNS.GetRemoteIpPort("00004-12345-12345"));
				Assert.Equal("RDDNS Reverse lookup found ISN(s): 00004-12345-12345", RDDNS.ReverseRDDNSLookup2("127.0.0.1", false, ""));
				Assert.Equal("RDDNS Server up; ISN not found", RDDNS.RDDNSLookup2("00004-99999-99999", false, WiRNSMain.config.rddns_production, 2000));
				Assert.Equal("", RDDNS.GetRemoteIpPort("00004-99999-99999"));
			}
			finally
			{
				directory.Stop();
				// The ur setting saved by the form is reset for later tests.
				ServerFixture.SetConfig("ur", "false");
			}
		}

		/// <summary>
		/// A directory that keeps answering with its "SERVER" error is asked once more, not on
		/// and on.
		/// </summary>
		[Fact]
		public void ALookupRetriesADirectoryServerErrorOnce()
		{
			string servlet = Path.Combine(Path.GetDirectoryName(server.DataPath), "upstream", "rd", "servlet");
			Directory.CreateDirectory(servlet);
			// The upstream server answers requests for rd/servlet/gu from this file, here an
			// encrypted SERVER error.
			File.WriteAllBytes(Path.Combine(servlet, "gu"), ReplayCrypt.RDDNSEncrypt("<ReplayError code=\"1\" type=\"SERVER\" id=\"-1\" />"));
			server.Upstream.Requests.Clear();

			Assert.Null(RDDNS.RDDNSLookup2("00004-12345-12345", false, "127.0.0.1:" + server.Upstream.Port, 2000));
			// Exactly two requests: the first try and one retry.
			Assert.Equal(2, server.Upstream.Requests.Count);
		}
	}
}
