/*
 * Drives the guide pages of the running server over HTTP as a browser would. The pages run against
 * fake boxes (DvrBoxServer), each serving a folder that holds unit.txt, a snapshot and a Video
 * folder. Each test starts from tables emptied by the constructor, seeds the rows it needs through
 * GuideUpdateTests.Sql, and usually calls StartWithDen, which registers unit Den at its box's port
 * and restarts the server so the program reads that unit. The checks read back page text, database
 * rows (GuideUpdateTests.Rows), registry settings, log files and the slots the box received in
 * Records. Dispose stops the box and puts back the login, offset and show paths, so the next test
 * in the shared "server" collection starts from the same state.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using WiRNS;
using WiRNS.Replay;
using WiRNS.Stubs;
using Xunit;

namespace WiRNS.Tests
{
	/// <summary>
	/// The guide pages (GuideServerPlugin) as a browser asks them of the main server: to-do,
	/// replay guide, show search, the show popups, the record popup, the button images.
	/// </summary>
	[Collection("server")]
	public class GuideServerTests : IDisposable
	{
		/// <summary>
		/// The fixture shared by every test in the "server" collection; its Restart makes the
		/// program read the database and settings again.
		/// </summary>
		private ServerFixture server;
		/// <summary>
		/// The current test's box, set only by StartWithDen; it stays null for tests that never
		/// start one, which is why Dispose checks it.
		/// </summary>
		private DvrBoxServer box;
		/// <summary>
		/// A unix time three hours ahead, computed once for the class, so every showing the tests
		/// seed at it is still to come when the pages list coming shows.
		/// </summary>
		private static int later = WiRNSMain.UnixTime(DateTime.UtcNow.AddHours(3));

		public GuideServerTests(ServerFixture server)
		{
			this.server = server;
			// The database outlives each test, so every test starts by emptying the tables these
			// pages read.
			GuideUpdateTests.Sql("DELETE FROM replays; DELETE FROM todo; DELETE FROM programs; DELETE FROM schedules; DELETE FROM lineups; DELETE FROM lineupmaps; DELETE FROM stations; " +
				"DELETE FROM replayguide; DELETE FROM categories; DELETE FROM downloadshows; DELETE FROM PoopliHider; DELETE FROM jitRecording");
		}

		public void Dispose()
		{
			if (box != null)
				box.Stop();
			// Removes the units and show paths that tests add, after the box is stopped.
			GuideUpdateTests.Sql("DELETE FROM replays; DELETE FROM showPaths");
			ServerFixture.SetConfig("DoLogin", "false");
			ServerFixture.SetConfig("Offset1", "0");
			// SetSecurity reads DoLogin again, so a test that turned the login on leaves it off
			// for the next one.
			WiRNSMain.SetSecurity();
		}

		/// <summary>
		/// Unit Den (blue, lineup Cable), a box whose snapshot holds the rule and show "Nova" (ReplayTests), as
		/// the program holds it after a start.
		/// </summary>
		private void StartWithDen(string name = "Den", string title = "Nova")
		{
			// The serial and isn written to unit.txt are the ones the replays row below repeats,
			// so the unit's row and its box agree.
			box = Box("box-guide", "name=Den\nmodel=5040\nserial=RTV5040DEN\nisn=00004-00001-00009\nnickname=Den Box\n", title);
			// The ipaddress column holds host:port of the box and port holds the port as text;
			// name may carry braces (see TheGuidePagesShowUnusualNamesAndARecordingWithoutFlags).
			GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, port, color, isn, lineup1, enabled) VALUES (?, 'RTV5040DEN', ?, 5040, ?, 'blue', '00004-00001-00009', 'Cable', 'true')",
				name, "127.0.0.1:" + box.Port, box.Port.ToString());
			// Only after a restart does the program hold the new unit and read its box; later
			// tests show the restart already fills replayguide from the snapshot.
			server.Restart();
		}

		/// <summary>
		/// A box from its folder beside the data folder: its unit.txt and a snapshot of the show title.
		/// </summary>
		private DvrBoxServer Box(string folderName, string unit, string title)
		{
			// Box folders are siblings of the data folder, so later tests can reach a box's Video
			// folder through the same path.
			string folder = Path.Combine(Path.GetDirectoryName(server.DataPath), folderName);
			// Tests drop a show's .mpg and .ndx into Video for the box to serve when it is played
			// or downloaded.
			Directory.CreateDirectory(Path.Combine(folder, "Video"));
			File.WriteAllText(Path.Combine(folder, "unit.txt"), unit);
			File.WriteAllBytes(Path.Combine(folder, "snapshot.dat"), ReplayTests.Snapshot(false, title));
			// Each box listens on its own free port, so two boxes (Den and Loft) can run at once.
			return new DvrBoxServer(folder, ServerFixture.FreePort());
		}

		[Fact]
		public void ToDoListsTheUnitsSessionsInItsViewAndARefreshRebuildsIt()
		{
			StartWithDen();
			GuideUpdateTests.Sql("INSERT INTO programs (id, title, subtitle, description, year) VALUES ('EP1', 'Frontline', 'Cosmos', 'About stars', 0)");
			GuideUpdateTests.Sql("INSERT INTO schedules (program, station, unixtime, unixduration, repeat) VALUES ('EP1', '1234', ?, 1800, 'false')", later);
			// Two to-do rows for the same showing: conflict 0 tuned to 7 and conflict 1 tuned to
			// 8; the full list shows a yes record image for the first and a no record image for
			// the second.
			foreach (int conflict in new int[] { 0, 1 })
				GuideUpdateTests.Sql("INSERT INTO todo (serialnumber, provider, program, station, unixtime, tuning, conflict, PrePad, PostPad, channelType, autorecord, guidetime, channelID, quality, guaranteed) " +
					"VALUES ('RTV5040DEN', '', 'EP1', '1234', ?, ?, ?, 0, 0, 3, 1, ?, 1001, 0, 1)", later, 7 + conflict, conflict, later);

			string page = ServerFixture.Get("/manage/ToDoList");
			Assert.Contains("ToDo List: Full List", page);
			Assert.Contains("<IMG SRC=\"/img/guideimage/?color=yes&type=record\" BORDER=\"0\" style=\"background-image: url(/img/guideimage/?color=blue&type=single)", page);
			Assert.Contains("/img/guideimage/?color=no&type=record", page);
			page = ServerFixture.Get("/manage/ToDoListCompact");
			// Opening the compact view stores CompactToDo as "true", and that view drops the
			// conflicting row's no record image.
			Assert.Equal("true", GuideUpdateTests.Setting("CompactToDo"));
			Assert.Contains("ToDo List: No Conflicts", page);
			Assert.DoesNotContain("?color=no&type=record\" BORDER", page);

			Assert.Contains("URL=/manage/ToDoList", ServerFixture.Post("/manage/ToDoRefresh", "replay=Den"));
			Assert.Empty(GuideUpdateTests.Rows("SELECT * FROM todo"));
			Assert.NotNull(GuideUpdateTests.Setting("ToDoUpdated"));
		}

		[Fact]
		public void ARefreshReadsTheBoxAndThePagesShowItsRecordingsAndRules()
		{
			StartWithDen();
			// The start has already read the box into replayguide, so it is emptied first; the one
			// row afterwards then comes from the refresh itself.
			GuideUpdateTests.Sql("DELETE FROM replayguide");
			Assert.Contains("URL=/manage/ReplayGuide", ServerFixture.Post("/manage/ReplayGuideRefresh", "replay=Den"));
			Assert.Equal(new string[] { "RTV5040DEN|Nova|Black Holes" }, GuideUpdateTests.Rows("SELECT serialnumber, program, episode FROM replayguide"));
			Assert.NotNull(GuideUpdateTests.Setting("GuideRefreshed"));

			// sort0 is lower(program) URL-encoded and Desc0 adds DESC; the page stores the two
			// joined as the ReplayGuideSort setting.
			string page = ServerFixture.Get("/manage/ReplayGuide?Days=0&sort0=lower%28program%29&Desc0=DESC");
			Assert.Contains(">Black Holes</A>", page);
			Assert.Equal("lower(program) DESC", GuideUpdateTests.Setting("ReplayGuideSort"));
			page = ServerFixture.Get("/manage/RecordingSchedule");
			// The count of schedules is the rules held in Den's box snapshot.
			Assert.Contains("<I>Den</I>: 1 schedule", page);
			Assert.Contains(">Nova</FONT>", page);
		}

		/// <summary>
		/// Braces in a unit's name and in a show's title, and a recording without flags.
		/// </summary>
		[Fact]
		public void TheGuidePagesShowUnusualNamesAndARecordingWithoutFlags()
		{
			// Braces in the unit name and show title must come through to each page as plain text.
			StartWithDen("Den {A}", "Nova {B}");
			Assert.Contains(">Black Holes</A>", ServerFixture.Get("/manage/ReplayGuide?Days=0&sort0=lower%28program%29&Grouped=TRUE"));
			Assert.Contains(">Black Holes</A>", ServerFixture.Get("/manage/ReplayGuide?Days=0"));
			Assert.Contains("<I>Den {A}</I>: 1 schedule", ServerFixture.Get("/manage/RecordingSchedule"));
			Assert.Contains("VALUE=\"Den {A}\"", ServerFixture.Get("/manage/ToDoList"));
			Assert.Contains("VALUE=\"Den {A}\"", ServerFixture.Get("/manage/CurrentRecording"));

			// Clearing Flags checks that the show page still builds its title from a recording
			// with NULL flags.
			GuideUpdateTests.Sql("UPDATE replayguide SET Flags = NULL");
			// %7B and %7D are the braces and + the space of "Den {A}".
			Assert.Contains("<title>Nova {B} - Black Holes</title>", ServerFixture.Get("/manage/ManageReplayShow?showID=" + ReplayTests.showTime + "&replay=Den+%7BA%7D&replayIP=127.0.0.1:" + box.Port));
		}

		[Fact]
		public void ShowSearchListsTheComingShowingsThatMatchAndMarksTheOnesAUnitRecords()
		{
			GuideUpdateTests.Sql("INSERT INTO lineups (name, included) VALUES ('Cable', 'true')");
			GuideUpdateTests.Sql("INSERT INTO lineupmaps (name, station, channel, Included) VALUES ('Cable', '1234', '7', 'true')");
			GuideUpdateTests.Sql("INSERT INTO stations (id, callSign) VALUES ('1234', 'KQED')");
			// The braces in EP1's description go through the search page as text.
			GuideUpdateTests.Sql("INSERT INTO programs (id, title, subtitle, description, year) VALUES ('EP1', 'Nova', 'Black Holes', 'About {stars}', 0), ('EP2', 'Frontline', 'Votes', '', 0)");
			// EP1 showings at later and 86400 seconds earlier (already past), and Frontline at
			// later; the search for "ov" must list only EP1's coming showing.
			GuideUpdateTests.Sql("INSERT INTO schedules (program, station, unixtime, unixduration, repeat) VALUES ('EP1', '1234', ?, 1800, 'false'), ('EP1', '1234', ?, 1800, 'false'), ('EP2', '1234', ?, 1800, 'false')",
				later, later - 86400, later);
			// Den's row is tuned to 107 and Loft's to 7; with Offset1 at 100, Den's 107 is channel
			// 7 plus its offset, so both rows match the same showing.
			GuideUpdateTests.Sql("INSERT INTO todo (serialnumber, provider, program, station, unixtime, tuning, conflict, PrePad, PostPad, channelType, autorecord, showduration, guideduration, guidetime, " +
				"channelID, quality, guaranteed) VALUES ('RTV5040DEN', 'Cable', 'EP1', '1234', ?, 107, 0, 0, 0, 3, 1, 1800, 1800, ?, 1001, 0, 1), " +
				"('RTV5040LOFT', 'Cable', 'EP1', '1234', ?, 7, 0, 0, 0, 3, 1, 1800, 1800, ?, 1001, 0, 1)", later, later, later, later);
			// Den's lineup Cable is its first input, whose offset is 100; Loft has no input of that name.
			ServerFixture.SetConfig("Offset1", "100");
			DvrBoxServer loft = Box("box-loft", "name=Loft\nmodel=5040\nserial=RTV5040LOFT\nisn=00004-00001-00010\nnickname=Loft\n", "Nova");
			GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, port, color, enabled) VALUES ('Loft', 'RTV5040LOFT', ?, 5040, ?, 'red', 'true')", "127.0.0.1:" + loft.Port, loft.Port.ToString());
			// StartWithDen comes last so its restart reads Loft's row as well as Den's.
			StartWithDen();

			string page = ServerFixture.Post("/manage/ShowSearch", "field=title&option=contains&showtitle=ov&SEARCH=Search");
			Assert.Contains("Search results for: <b>ov</b>", page);
			// Splitting on the showing's link counts its rows: one row for the showing, even
			// though two units record it.
			Assert.Equal(1, page.Split(new string[] { "/manage/SlotRequest?ShowTime=" + later + "&tmsid=1234" }, StringSplitOptions.None).Length - 1);
			Assert.DoesNotContain("ShowTime=" + (later - 86400), page);
			Assert.DoesNotContain("Frontline", page);
			Assert.Contains("<IMG SRC=\"/img/guideimage/?color=yes&type=record\" BORDER=\"0\" style=\"background-image: url(/img/guideimage/?color=blue&type=single)", page);
			// The same row carries Den's blue image and Loft's red one.
			Assert.Contains("url(/img/guideimage/?color=red&type=single)", page);
			// Loft's box is no longer needed once the search page is in hand.
			loft.Stop();
			// The record image edits the unit's recording at its own time.
			Assert.Contains("&hour=20&minute=0&duration=", page);
			// The grid lists channel 7 by call sign and links each showing to the record popup.
			page = ServerFixture.Get("/manage/GuideServer");
			Assert.Contains("<TR><TD ALIGN=\"RIGHT\">7</TD><TD>KQED</TD>", page);
			Assert.Contains("popUp('/manage/SlotRequest?ShowTime=" + later + "&tmsid=1234", page);
			Assert.Contains(" Frontline</A>", page);
		}

		[Fact]
		public void TheRecordPopupSendsTheSlotToTheChosenUnitsBox()
		{
			StartWithDen();
			// The title travels hex-encoded through EncodeHex; the remaining fields are the
			// popup's chosen date, 60 minutes, quality 1, record type 3 and tuning 7.
			string page = ServerFixture.Get("/manage/SlotRequest?ShowTime=" + later + "&year=2030&month=1&day=2&hour=20&minute=30&duration=60&title=" + WiRNSMain.EncodeHex("Nova") +
				"&replayid=Den&quality=1&recordtype=3&tuning=7");
			Assert.Contains("<OPTION SELECTED VALUE=\"Den\">Den", page);
			// The slot sits in the hidden field's value: 23 characters after the start of
			// NAME="slotdata" VALUE=" (the length of that prefix), 224 characters long.
			string slot = page.Substring(page.IndexOf("NAME=\"slotdata\" VALUE=\"") + 23, 224);
			// The popup's slot must equal one built directly from the same date, duration,
			// quality, tuning and title.
			Assert.Equal(new SlotData(new DateTime(2030, 1, 2, 20, 30, 0), 60, 1, 7, 3, 0, 0, 0, 0, 0, 0, 7, 0, 0, 0, 0, "Nova").ToString(), slot);

			// The record post carries quality 2, not the popup's 1.
			Assert.Contains("Show successfully added to Den.", ServerFixture.Post("/manage/DoSlotRecord", "slotdata=" + slot + "&replayid=Den&quality=2"));
			// The box keeps 144 characters: 48 from the slot, 8 for the posted quality, then
			// characters 56 to 143 (88) of the slot, so the post's quality replaces the popup's.
			Assert.Equal(slot.Substring(0, 48) + "00000002" + slot.Substring(56, 88), (string)box.Records[0]);
		}

		[Fact]
		public void TheJITCycleSendsTheShowsARuleMatchesWithinItsHoursToTheUnitsBox()
		{
			// Thirty minutes ahead, cut down to a whole minute by integer division: for example
			// 1000 / 60 * 60 gives 960.
			int soon = WiRNSMain.UnixTime(DateTime.UtcNow.AddMinutes(30)) / 60 * 60;
			GuideUpdateTests.Sql("INSERT INTO lineups (name, included) VALUES ('Cable', 'true')");
			GuideUpdateTests.Sql("INSERT INTO lineupmaps (name, station, channel, Included) VALUES ('Cable', '1234', '7', 'true')");
			GuideUpdateTests.Sql("INSERT INTO programs (id, title, subtitle, description, year) VALUES ('EP1', 'Frontline', 'Votes', '', 0), ('EP2', 'Frontline', 'Seas', '', 0), ('EP3', 'Frontline', 'Oil', '', 0)");
			// Votes airs at soon, Oil at soon + 1800 and Seas at soon + 7200, two hours out.
			GuideUpdateTests.Sql("INSERT INTO schedules (program, station, unixtime, unixduration) VALUES ('EP1', '1234', ?, 1800), ('EP2', '1234', ?, 1800), ('EP3', '1234', ?, 1800)", soon, soon + 7200, soon + 1800);
			// Oil goes into dnra_programs, a table in a second database file (dnra.db), and the
			// rule below has dnra set to 'Y'.
			GuideUpdateTests.Sql(WiRNSMain.OpenDatabase(Path.Combine(WiRNSMain.aPath, "dnra.db")), "INSERT INTO dnra_programs (title, episode, description) VALUES ('Frontline', 'Oil', '')");
			// A rule from 00:00 to 00:00 on unit Den for every Frontline showing, with quality 1.
			GuideUpdateTests.Sql("INSERT INTO jitRecording (title, startTime, endTime, replay, dnra, quality, enabled) VALUES ('Frontline', '00:00', '00:00', 'Den', 'Y', '1', 'Y')");
			// A cycle of 1000 refreshes of 3.6 seconds: one hour from the refresh that ends it.
			ServerFixture.SetConfig("RefreshInterval", "0.001");
			ServerFixture.SetConfig("JITFactor", "1000");
			try
			{
				StartWithDen();
				Assert.Contains(">Votes</A>", ServerFixture.Get("/manage/JITlist"));
				// JITCount is set back to 1, and the loop waits up to 300 × 100 ms, or 30 seconds,
				// for it to reach 1000, the JITFactor.
				WiRNSMain.JITCount = 1;
				for (int i = 0; i < 300 && WiRNSMain.JITCount != 1000; i++)
					System.Threading.Thread.Sleep(100);
				Assert.Equal(1000, WiRNSMain.JITCount);
				// Of the three episodes only Votes reaches the box: one slot at soon, 30 minutes,
				// tuning 7, cut to the 144 characters the box keeps.
				Assert.Equal(new object[] { new SlotData(WiRNSMain.MakeTime(soon), 30, 1, 7, 3, 0, 0, 0, 0, 0, 0, 7, 0, 0, 0, 0, "Frontline").ToString().Substring(0, 144) }, box.Records.ToArray());
				Assert.Contains("Scheduled on Den: Frontline - Votes", server.Log("wirns.jit.log"));
			}
			finally
			{
				// RefreshInterval and JITFactor go back to 4 and 1, and the restart applies them,
				// even when an assert failed.
				ServerFixture.SetConfig("RefreshInterval", "4");
				ServerFixture.SetConfig("JITFactor", "1");
				server.Restart();
			}
		}

		[Fact]
		public void AShowsButtonsQueueItsDownloadAndHideIt()
		{
			StartWithDen();
			string show = ReplayTests.showTime.ToString();
			string page = ServerFixture.Get("/manage/ManageReplayShow?showID=" + show + "&replay=Den&replayIP=127.0.0.1:" + box.Port);
			Assert.Contains("<title>Nova - Black Holes</title>", page);
			// Value 1 of the download choice, Download Later, is the action the next post sends.
			Assert.Contains("<OPTION VALUE=\"1\">Download Later", page);

			// 204 means the post answers with no page; the queued row names the file from title
			// and episode.
			Assert.StartsWith("HTTP/1.1 204", ServerFixture.Post("/manage/ReplayGuideShow", "showID=" + show + "&replayIP=127.0.0.1%3A" + box.Port + "&replay=Den&channelID=1001&action=1&Download=don%27t+d%2Fl"));
			Assert.Equal(new string[] { "127.0.0.1:" + box.Port + "|" + show + "|Nova - Black Holes" }, GuideUpdateTests.Rows("SELECT replay, showid, filename FROM downloadshows"));
			// Sending the channel's future shows queues no download.
			ServerFixture.Post("/manage/ManageReplayShow", "showID=" + show + "&replay=Den&replayIP=127.0.0.1%3A" + box.Port + "&channelID=1001&recipientISN=00004-00001-00002&action=5&submit=Submit");
			Assert.Single(GuideUpdateTests.Rows("SELECT * FROM downloadshows"));
			// The box can serve the show only once its .mpg exists in the box's Video folder.
			File.WriteAllText(Path.Combine(Path.GetDirectoryName(server.DataPath), "box-guide", "Video", show + ".mpg"), "mpeg of the show");
			// Each play gives its connection to the box back: a third play is answered at once.
			for (int i = 0; i < 3; i++)
				Assert.EndsWith("Content-Type: video/mpeg\r\n\r\nmpeg of the show", ServerFixture.Get("/replayShow.mpg?ReplayIP=127.0.0.1:" + box.Port + "&Show=" + show));
			Assert.Contains("Black Holes", ServerFixture.Get("/manage/Queue"));

			// The hider post records the show under Den's serial in PoopliHider, sets hidden on
			// its replayguide row and writes the unit's hider.txt.
			Assert.StartsWith("HTTP/1.1 204", ServerFixture.Post("/manage/UpdateHider", "id=" + show + "&serialnumber=RTV5040DEN&type=showID&action=Unhide"));
			Assert.Equal(new string[] { "RTV5040DEN|showID|" + show }, GuideUpdateTests.Rows("SELECT * FROM PoopliHider"));
			Assert.Equal(new string[] { "true" }, GuideUpdateTests.Rows("SELECT hidden FROM replayguide"));
			// hider.txt sits in a folder named after the serial under the data folder, one "showID
			// <id>" line per entry with CRLF.
			Assert.Equal("showID " + show + "\r\n", File.ReadAllText(Path.Combine(server.DataPath, "RTV5040DEN", "hider.txt")));
		}

		/// <summary>
		/// Shows of two units queued for later: at DownloadTimer one timer downloads the queue,
		/// each file once.
		/// </summary>
		[Fact]
		public void TheShowsQueuedForLaterDownloadOnceEachAtTheDownloadTime()
		{
			string shows = Path.Combine(Path.GetDirectoryName(server.DataPath), "shows-later");
			Directory.CreateDirectory(shows);
			// Downloads land in the one enabled show path.
			GuideUpdateTests.Sql("DELETE FROM showPaths; INSERT INTO showPaths (path, enabled) VALUES (?, 'true')", shows);
			// Loft's snapshot uses title Frontline, so its download gets a different file name
			// from Den's.
			DvrBoxServer loft = Box("box-loft", "name=Loft\nmodel=5040\nserial=RTV5040LOFT\nisn=00004-00001-00008\nnickname=Loft\n", "Frontline");
			GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, port, enabled) VALUES ('Loft', 'RTV5040LOFT', ?, 5040, ?, 'true')", "127.0.0.1:" + loft.Port, loft.Port.ToString());
			try
			{
				StartWithDen();
				string show = ReplayTests.showTime.ToString();
				// Only log text written after this point is counted below.
				int logged = server.Log("wirns.log").Length;
				// Both shows are queued before the time comes.
				ServerFixture.SetConfig("DownloadTimer", DateTime.Now.AddSeconds(8).ToString("HH:mm:ss"));
				foreach (string folder in new string[] { "box-guide", "box-loft" })
				{
					string video = Path.Combine(Path.GetDirectoryName(server.DataPath), folder, "Video", show);
					File.WriteAllText(video + ".mpg", "mpeg of the show");
					File.WriteAllText(video + ".ndx", "index");
				}
				// Each entry is a box port followed by its unit, completing replayIP and adding
				// replay.
				foreach (string unit in new string[] { box.Port + "&replay=Den", loft.Port + "&replay=Loft" })
					Assert.StartsWith("HTTP/1.1 204", ServerFixture.Post("/manage/ReplayGuideShow", "showID=" + show + "&replayIP=127.0.0.1%3A" + unit + "&channelID=1001&action=1&Download=don%27t+d%2Fl"));
				// The queue empties as the timer downloads it; the wait runs to at most 30
				// seconds, then 2 seconds more before the log is read.
				for (int i = 0; i < 300 && GuideUpdateTests.Rows("SELECT * FROM downloadshows").Length > 0; i++)
					System.Threading.Thread.Sleep(100);
				System.Threading.Thread.Sleep(2000);

				string log = server.Log("wirns.log").Substring(logged);
				// The .ndx, .evt and .mpg of each show.
				Assert.Equal(6, log.Split(new string[] { "Downloaded " }, StringSplitOptions.None).Length - 1);
				Assert.DoesNotContain("failed", log);
				// File names are title - episode, sorted so the order of the two downloads does
				// not matter.
				string[] files = Array.ConvertAll(Directory.GetFiles(shows, "*.mpg"), Path.GetFileName);
				Array.Sort(files);
				Assert.Equal(new string[] { "Frontline - Black Holes.mpg", "Nova - Black Holes.mpg" }, files);
			}
			finally
			{
				loft.Stop();
				// DownloadTimer returns to 01:00 and the queue and show paths are emptied, even on
				// failure.
				ServerFixture.SetConfig("DownloadTimer", "01:00");
				GuideUpdateTests.Sql("DELETE FROM showPaths; DELETE FROM downloadshows");
			}
		}

		[Fact]
		public void ADownloadedShowJoinsTheLocalShowsWithItsDetails()
		{
			string shows = Path.Combine(Path.GetDirectoryName(server.DataPath), "shows-dl");
			Directory.CreateDirectory(shows);
			GuideUpdateTests.Sql("DELETE FROM showPaths; INSERT INTO showPaths (path, enabled) VALUES (?, 'true')", shows);
			try
			{
				StartWithDen();
				string show = ReplayTests.showTime.ToString();
				string video = Path.Combine(Path.GetDirectoryName(server.DataPath), "box-guide", "Video", show);
				File.WriteAllText(video + ".mpg", "mpeg of the show");
				File.WriteAllText(video + ".ndx", "index");
				// Action 0 starts the download at once; the page reports it as under way.
				Assert.Contains("is being downloaded", ServerFixture.Post("/manage/ManageReplayShow", "showID=" + show + "&replay=Den&replayIP=127.0.0.1%3A" + box.Port + "&action=0&submit=Submit"));
				// GetShowName returns "" until the download is recorded; the loop waits at most 15
				// seconds.
				for (int i = 0; i < 150 && WiRNSMain.GetShowName(show) == ""; i++)
					System.Threading.Thread.Sleep(100);

				Assert.Equal("Nova: Black Holes", WiRNSMain.GetShowName(show));
				// GetRealFileName gives the path without its extension, so ".mpg" is added.
				Assert.Equal("mpeg of the show", File.ReadAllText(WiRNSMain.GetRealFileName(show) + ".mpg"));
				// The download passes through a temp folder under the show path, which must be
				// left empty.
				Assert.Empty(Directory.GetFiles(Path.Combine(shows, "temp")));
				// The unit's recording is marked downloaded, and stays so when the unit's recordings are read again.
				Assert.Equal(new string[] { "true" }, GuideUpdateTests.Rows("SELECT downloaded FROM replayguide WHERE showid = ?", show));
				// The restart reads Den's recordings from the box again.
				server.Restart();
				Assert.Equal(new string[] { "true" }, GuideUpdateTests.Rows("SELECT downloaded FROM replayguide WHERE showid = ?", show));
			}
			finally
			{
				GuideUpdateTests.Sql("DELETE FROM showPaths");
			}
		}

		[Fact]
		public void SendShowOffersTheShowToTheUnitOfTheIsnFoundAtTheDirectory()
		{
			StartWithDen();
			// The directory knows Home at this server's own port, so the send goes back into this
			// server.
			RddnsServer directory = HomeDirectory(WiRNSMain.config.wirnsportnum, box.Port);
			try
			{
				// The restart reads the Home unit that HomeDirectory added to replays.
				server.Restart();
				// Both directory addresses point at the local directory.
				WiRNSMain.config.rddns_production = WiRNSMain.config.rddns_rns = "127.0.0.1:" + directory.Port;

				// Action 3 sends the show to the ISN given, which is Home's.
				string page = ServerFixture.Post("/manage/ManageReplayShow", "showID=" + ReplayTests.showTime + "&replay=Den&replayIP=127.0.0.1%3A" + box.Port + "&action=3&recipientISN=00004-00009-00001&submit=Submit");
				Assert.Contains(" to 00004-00009-00001 successful.", page);
				Assert.Equal(new string[] { "Nova|Black Holes|00004-00001-00009|" + ReplayTests.showTime }, IVSTests.IvsRows("SELECT program, episode, ISN, showid FROM IVSShow"));
				// Since Home is this server, the tracker logs both a Send and a Receive.
				Assert.Equal(new string[] { "Receive", "Send" }, IVSTests.IvsRows("SELECT Action FROM ivsxfer ORDER BY Action"));
			}
			finally
			{
				StopDirectory(directory);
			}
		}

		/// <summary>
		/// A unit directory that finds this server as unit Home (ISN 00004-00009-00001, added to
		/// the units) on port and Den's box (ISN 00004-00001-00009) on boxPort, with the sends
		/// tracked (IVSTracker) to a recipient that need not be a real unit.
		/// </summary>
		internal static RddnsServer HomeDirectory(int port, int boxPort)
		{
			RddnsServer directory = new RddnsServer(ServerFixture.FreePort());
			// Each entry is isn|port|ip, registered with the directory at its address.
			RDDNS.RDDNSUpdate2("00004-00009-00001|" + port + "|127.0.0.1", false, "127.0.0.1:" + directory.Port);
			RDDNS.RDDNSUpdate2("00004-00001-00009|" + boxPort + "|127.0.0.1", false, "127.0.0.1:" + directory.Port);
			ServerFixture.SetConfig("IVSTracker", "true");
			ServerFixture.SetConfig("NeedRealReplay", "false");
			IVSTests.Ivs("DELETE FROM ivsxfer; DELETE FROM IVSShow");
			// Home is a unit row with the ISN the directory resolves, so the send has a unit to go
			// to.
			GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, isn, port, ivsNickname, enabled) VALUES ('Home', 'RTV5998HOME', '127.0.0.1', 4998, '00004-00009-00001', '7800', 'Home', 'true')");
			return directory;
		}

		internal static void StopDirectory(RddnsServer directory)
		{
			// Puts back the two settings HomeDirectory changed and stops the directory.
			ServerFixture.SetConfig("IVSTracker", "false");
			ServerFixture.SetConfig("NeedRealReplay", "true");
			directory.Stop();
		}

		private static Bitmap Image(string path)
		{
			// Fetches the path from the server's own port and decodes the bytes as an image;
			// anything that is not an image makes the Bitmap constructor throw.
			return new Bitmap(new MemoryStream(new WebClient().DownloadData("http://127.0.0.1:" + WiRNSMain.config.wirnsportnum + path)));
		}

		[Fact]
		public void TheButtonImagesComeInTheUnitsColourAndThePagesArtIsThere()
		{
			Bitmap image = Image("/img/guideimage/?color=blue&type=double&padded=padded&open=open");
			// A double button with padded and open is 28 by 15 pixels.
			Assert.Equal(new Size(28, 15), image.Size);
			// These pixels check the unit's blue in the image and white where it differs.
			Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(2, 6).ToArgb());
			Assert.Equal(Color.White.ToArgb(), image.GetPixel(10, 7).ToArgb());
			Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(8, 13).ToArgb());
			Assert.Equal(Color.Red.ToArgb(), Image("/img/guideimage/?color=red&type=zone").GetPixel(1, 1).ToArgb());
			// The no record image has red at (14, 0), matching the conflicting rows on the to-do
			// list.
			Assert.Equal(Color.Red.ToArgb(), Image("/img/guideimage/?color=no&type=record").GetPixel(14, 0).ToArgb());
			Assert.Equal(ImageFormat.Gif, Image("/img/guideimage/?color=banner1&type=WiRNS").RawFormat);
			Assert.Equal(ImageFormat.Icon, Image("/favicon.ico").RawFormat);
		}

		[Fact]
		public void IsnLookupFindsTheUnitAtTheDirectoryAndAsksItsName()
		{
			StartWithDen();
			RddnsServer directory = new RddnsServer(ServerFixture.FreePort());
			try
			{
				WiRNSMain.config.rddns_production = WiRNSMain.config.rddns_rns = "127.0.0.1:" + directory.Port;
				// Only Den's box is registered; the second lookup below uses an ISN that the
				// directory does not have.
				RDDNS.RDDNSUpdate2("00004-00001-00009|" + box.Port + "|127.0.0.1", false, WiRNSMain.config.rddns_production);

				string page = ServerFixture.Get("/manage/RddnsLookup?isn=00004-00001-00009&Submit=Submit");
				Assert.Contains("Address: 127.0.0.1:" + box.Port, page);
				// The nickname comes from the box's unit.txt ("Den Box"), not from the replays
				// row.
				Assert.Contains("IVS Nickname: Den Box</FONT>", page);
				Assert.Contains("ISN not found.", ServerFixture.Get("/manage/RddnsLookup?isn=00004-99999-99999&Submit=Submit"));
				// The status image is a GIF whatever the status; the lookup has set the status to
				// "up".
				Assert.StartsWith("GIF89a", ServerFixture.Body(ServerFixture.Get("/img/guideimage/?color=rddns&type=status")));
				Assert.Equal("up", WiRNSMain.currentRDDNSStatus);
			}
			finally
			{
				directory.Stop();
			}
		}

		/// <summary>
		/// With the login on (the photo and show pages ask for it), a show path, and a picture on
		/// the unit's screen.
		/// </summary>
		[Fact]
		public void EveryOtherPageAnswersWithItsPage()
		{
			string folder = Path.Combine(Path.GetDirectoryName(server.DataPath), "pages");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "a.jpg"), "photo");
			GuideUpdateTests.Sql("DELETE FROM showPaths; INSERT INTO showPaths (path, enabled) VALUES (?, 'true')", folder);
			ServerFixture.SetConfig("DoLogin", "true");
			StartWithDen();
			// An 8 by 6 bitmap stands as the picture on Den's screen, read from the box folder.
			new Bitmap(8, 6).Save(Path.Combine(Path.GetDirectoryName(folder), "box-guide", "screenshot.bmp"), ImageFormat.Bmp);
			// Pairs of a path and text its page must contain; the loop steps by two.
			string[] pages = { "/manage/CurrentRecording", "What's Happening List", "/manage/DoIVSTracker", "IVSTracker: ", "/manage/JITlist", "Upcoming JIT List",
				"/manage/DoShowSearch", "NAME=\"showtitle\"", "/manage/Photos", "NAME=\"DeleteLocal\"", "/manage/Shows", "Manage Replay Shows",
				"/manage/ScreenShot?ReplayIP=127.0.0.1", "/manage/GetScreenShot?ReplayIP=127.0.0.1", "/manage/Login", "NAME=\"Password\"" };
			for (int i = 0; i < pages.Length; i += 2)
			{
				string page = ServerFixture.Get(pages[i]);
				Assert.StartsWith("HTTP/1.1 200 OK", page);
				Assert.Contains(pages[i + 1], page);
			}
			// Logging in with these credentials sets the WiRNS cookie.
			Assert.Contains("Set-Cookie: WiRNS=", ServerFixture.Post("/manage/Login", "UserID=WiRNS&Password=WiRNS"));
			Assert.StartsWith("HTTP/1.1 404", ServerFixture.Get("/robots.txt"));
			// The screenshot comes through at the box's own size, 8 by 6.
			Assert.Equal(new Size(8, 6), Image("/manage/GetScreenShot?ReplayIP=127.0.0.1:" + box.Port).Size);

			// The form deletes a.jpg from the folder with DeleteLocal.
			string delete = "browser=&directory=" + Uri.EscapeDataString(folder) + "&replay=127.0.0.1%3A" + box.Port + "&newfolder=&wirns=a.jpg&folderHeight=20&DeleteLocal=Delete";
			ServerFixture.Post("/manage/Photos", delete);
			Assert.False(File.Exists(Path.Combine(folder, "a.jpg")));
			// With the login off the photo page deletes nothing.
			File.WriteAllText(Path.Combine(folder, "a.jpg"), "photo");
			ServerFixture.SetConfig("DoLogin", "false");
			WiRNSMain.SetSecurity();
			// With the login off, the photo page refuses and the file stays.
			Assert.Contains("Security MUST be enabled", ServerFixture.Post("/manage/Photos", delete));
			Assert.True(File.Exists(Path.Combine(folder, "a.jpg")));
			ServerFixture.SetConfig("DoLogin", "true");
			WiRNSMain.SetSecurity();
			// The Shows post stores folderHeight 35, which the page then serves as n_value.
			ServerFixture.Post("/manage/Shows", "leftFolder=" + Uri.EscapeDataString(folder) + "&rightFolder=" + Uri.EscapeDataString(folder) + "&folderHeight=35&Action=Delete");
			Assert.Contains("'n_value' : 35,", ServerFixture.Get("/manage/Shows"));
		}
	}
}
