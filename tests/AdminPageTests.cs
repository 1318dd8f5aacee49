using System;
using System.IO;
using System.Text;
using System.Threading;
using WiRNS;
using WiRNS.EventProcessing;
using WiRNS.Replay;
using WiRNS.Stubs;
using Xunit;

namespace WiRNS.Tests
{
	/// <summary>
	/// The admin pages (/manage/*) as a browser uses them: the page is asked for and its form sent
	/// back as the page's HTML submits it; and the calls a box makes of the server as of a box.
	/// </summary>
	[Collection("server")]
	public class AdminPageTests : IDisposable
	{
		private ServerFixture server;
		private DvrBoxServer box;

		public AdminPageTests(ServerFixture server)
		{
			this.server = server;
			// The replays table is emptied here and again in Dispose, so each test starts and ends
			// with no units, whatever an earlier test in the collection left behind.
			GuideUpdateTests.Sql("DELETE FROM replays");
		}

		public void Dispose()
		{
			if (box != null)
				box.Stop();
			GuideUpdateTests.Sql("DELETE FROM replays");
		}

		/// <summary>
		/// A box stand-in Den (5040) with one show; returns its address.
		/// </summary>
		private string Box()
		{
			// The folder sits next to the server's data folder. CreateDirectory does nothing if
			// the folder already exists, and both files are rewritten, so a rerun gets the same
			// unit: Den, model 5040, serial RTV5040DEN.
			string folder = Path.Combine(Path.GetDirectoryName(server.DataPath), "box-admin");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "unit.txt"), "name=Den\nmodel=5040\nserial=RTV5040DEN\n");
			File.WriteAllBytes(Path.Combine(folder, "snapshot.dat"), ReplayTests.Snapshot(false, "Nova"));
			box = new DvrBoxServer(folder, ServerFixture.FreePort());
			return "127.0.0.1:" + box.Port;
		}

		private static string Email(string name)
		{
			return GuideUpdateTests.Setting(name, "email");
		}

		private static void WaitForUnits()
		{
			// Polls at most 100 times at 100 ms, which is about 10 s. When time runs out it
			// returns without failing and leaves the next assert to fail.
			for (int i = 0; i < 100 && WiRNSMain.wirnsBusy; i++)
				Thread.Sleep(100);
		}

		[Fact]
		public void TheStatusPageListsTheUnitsAndThePlugins()
		{
			// Box() is evaluated as an argument, so the box is running before the row that uses
			// its address as the ? parameter is inserted. The rows go in through SQL rather than
			// the form, so the server is restarted before the page is asked for.
			GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, port, enabled) VALUES ('Den', 'RTV5040DEN', ?, 5040, '', 'true'), ('Home', 'RTV5998HOME', '127.0.0.1', 4998, '', 'true')", Box());
			server.Restart();

			string page = ServerFixture.Get("/manage/index");
			Assert.StartsWith("HTTP/1.1 200 OK", page);
			Assert.Contains("> ServerManagementPlugin.dll (", page);
			Assert.Contains("> IVS.dll (", page);
			// The first and last positions match only when IVS.dll is listed once.
			Assert.Equal(page.IndexOf("> IVS.dll ("), page.LastIndexOf("> IVS.dll ("));
			Assert.Contains(">Den</FONT></TD><TD><FONT FACE=\"Verdana\" SIZE=\"2\">5040</FONT></TD><TD><FONT FACE=\"Verdana\" SIZE=\"2\">127.0.0.1:" + box.Port, page);
			Assert.Contains("<A HREF=\"http://127.0.0.1\" target=\"_blank\">Home</A></FONT></TD><TD><FONT FACE=\"Verdana\" SIZE=\"2\">WiRNS</FONT>", page);
		}

		[Fact]
		public void TheWirnsPageSavesTheSettingsAndItsLoginTurnsTheLoginOn()
		{
			ServerFixture.SetConfig("allowRemoteSecurity", "true");
			ServerFixture.SetConfig("configured", "false");
			try
			{
				Assert.Contains("NAME=\"DoLogin\"  VALUE=\"TRUE\"", ServerFixture.Get("/manage/ConfigureWirns"));
				// The settings as a start before the first save has them: the defaults.
				int port = WiRNSMain.config.wirnsportnum;
				WiRNSMain.config = new Configuration();
				WiRNSMain.config.wirnsportnum = port;
				string form = "upnpHost=Den+Server&upnpSerial=&wirnsip=127.0.0.1&dnsserver=&wirnsport=" + port +
					"&ispport=0&UserTimeZoneDD=&UserTimeZone=&doUserTimeZone=False&ntpip=pool.ntp.org&MaxLogBackups=5&upnpUUID=&refresh=4&jitfactor=1&DLHour=03&DLMin=15" +
					"&DownloadPowerOff=TRUE&throttleRate=500&smartDownload=TRUE&DoLogin=TRUE&skipLogon=&UserID=admin&Password=secret&UPDATE=UPDATE";
				string reply = ServerFixture.Post("/manage/ConfigureWirns", form);

				Assert.Contains("Configuration updated/reloaded.", reply);
				// DLHour=03 and DLMin=15 are stored as DownloadTimer "03:15", and throttleRate=500
				// is stored as 512000, which is 500 × 1024. DoLogin=TRUE turns doSecurity on, and
				// the save sets configured to true.
				Assert.Equal("Den Server|03:15|512000|true|false|admin|secret|true", String.Join("|", new string[] { GuideUpdateTests.Setting("upnpHost"), GuideUpdateTests.Setting("DownloadTimer"),
					GuideUpdateTests.Setting("ThrottleRate"), GuideUpdateTests.Setting("DownloadPowerOff"),
					GuideUpdateTests.Setting("DownloadAll"), GuideUpdateTests.Setting("UserID"), GuideUpdateTests.Setting("Password"), GuideUpdateTests.Setting("configured") }));
				Assert.Equal("Den Server", WiRNSMain.config.upnpHost);
				Assert.True(WiRNSMain.doSecurity);

				// Empty numbers keep their values and a refresh interval that is no number is not
				// saved: the rest is saved, and the status page and the to-do timer go on.
				Assert.Contains("Configuration updated/reloaded.", ServerFixture.Post("/manage/ConfigureWirns", form.Replace("MaxLogBackups=5", "MaxLogBackups=")
					.Replace("refresh=4", "refresh=four").Replace("jitfactor=1", "jitfactor=").Replace("DLMin=15", "DLMin=45")));
				// RefreshInterval stays at 4 from the first post, because "four" was not saved.
				// DLMin=45 changes DownloadTimer to 03:45, which shows that the rest of the form
				// was still saved.
				Assert.Equal("4|03:45", GuideUpdateTests.Setting("RefreshInterval") + "|" + GuideUpdateTests.Setting("DownloadTimer"));
				Assert.StartsWith("HTTP/1.1 200 OK", ServerFixture.Get("/manage/index"));
			}
			finally
			{
				// Puts back the login, remote security and configured state the other tests
				// expect. SetSecurity brings doSecurity back in line with DoLogin=false.
				ServerFixture.SetConfig("allowRemoteSecurity", "false");
				ServerFixture.SetConfig("configured", "true");
				ServerFixture.SetConfig("DoLogin", "false");
				WiRNSMain.SetSecurity();
				WiRNSMain.config = new Configuration();
			}
		}

		/// <summary>
		/// A unit added by the form, edited (renamed), exported, deleted and imported back.
		/// </summary>
		[Fact]
		public void TheReplaysPageAddsEditsDeletesExportsAndImportsUnits()
		{
			string den = Box();
			Assert.Contains("NAME=\"FIND\" VALUE=\"IP Address:\"", ServerFixture.Get("/manage/ConfigureReplays"));
			// A successful add replies with a redirect to the unit's edit view, which carries
			// wait=edit.
			Assert.Contains("URL=/manage/ConfigureReplays?name=Den&wait=edit", ServerFixture.Post("/manage/ConfigureReplays", "name=Den&lineup1=6E756C6C&serial=RTV5040DEN&lineup2=6E756C6C" +
				"&ipaddress=" + Uri.EscapeDataString(den) + "&lineup3=6E756C6C&isn=&port=&ivsNickname=&IVSIntercept=TRUE&type=5040&includeReceived=TRUE&color=blue&doJIT=TRUE&quality=2" +
				"&doPhotoGuide=TRUE&keep=5&guaranteed=0&category=Uncategorized&enabled=TRUE&UPDATE=UPDATE"));
			WaitForUnits();
			Assert.Equal(new string[] { "Den|RTV5040DEN|" + den + "|5040|True|True|False" }, GuideUpdateTests.Rows("SELECT name, serialnumber, ipaddress, type, enabled, doJIT, doPoopli FROM replays"));
			Assert.NotNull(WiRNSMain.FindReplay("Den"));

			string edit = ServerFixture.Get("/manage/ConfigureReplays?name=Den&edit=true");
			Assert.Contains("<INPUT TYPE=\"HIDDEN\" NAME=\"oldName\" VALUE=\"Den\">", edit);
			Assert.Contains("option SELECTED=\"selected\" VALUE=\"5040\"", edit);
			// oldName and oldSerial tell the page which row to change. After the rename no unit is
			// found as Den.
			ServerFixture.Post("/manage/ConfigureReplays", "name=Loft&serial=RTV5040DEN&ipaddress=" + Uri.EscapeDataString(den) + "&isn=&port=&ivsNickname=&type=5040&enabled=TRUE&color=red" +
				"&lineup1=6E756C6C&lineup2=6E756C6C&lineup3=6E756C6C&oldName=Den&oldSerial=RTV5040DEN&lastNetConnect=&includeReceived=TRUE&doJIT=TRUE&IVSIntercept=TRUE&doPhotoGuide=TRUE&quality=2&keep=5&guaranteed=0&unit=1&UPDATE=UPDATE");
			WaitForUnits();
			Assert.Equal(new string[] { "Loft|red" }, GuideUpdateTests.Rows("SELECT name, color FROM replays"));
			Assert.Null(WiRNSMain.FindReplay("Den"));

			// The export writes the unit's guide rows into replayguide under its serial.
			Assert.Contains("Replay and Lineup Data Exported.", ServerFixture.Get("/manage/ConfigureReplays?export"));
			Assert.NotEmpty(GuideUpdateTests.Rows("SELECT * FROM replayguide WHERE serialnumber = 'RTV5040DEN'"));
			Assert.Contains("Replay Deleted.", ServerFixture.Get("/manage/ConfigureReplays?name=Loft&delete=true"));
			// The UNION checks both tables in one query: an empty result means the unit row and
			// its replayguide rows are both gone.
			Assert.Empty(GuideUpdateTests.Rows("SELECT name FROM replays UNION SELECT serialnumber FROM replayguide WHERE serialnumber = 'RTV5040DEN'"));
			Assert.Null(WiRNSMain.FindReplay("Loft"));
			// The import runs even though the delete removed the replayguide rows, and it brings
			// Loft back at the box's address.
			Assert.Contains("Processing import data", ServerFixture.Get("/manage/ConfigureReplays?import"));
			WaitForUnits();
			Assert.Equal(new string[] { "Loft|RTV5040DEN|" + den }, GuideUpdateTests.Rows("SELECT name, serialnumber, ipaddress FROM replays"));
			Assert.NotNull(WiRNSMain.FindReplay("Loft"));
		}

		[Fact]
		public void TheListingsPageSavesTheFieldsAfterItRestartsTheTimers()
		{
			try
			{
				string form = "GuideUpdateTimeHour=00&GuideUpdateTimeMin=00" +
					"&datadirectlogin0=&datadirectpassword0=&datadirectlogin1=&datadirectpassword1=&datadirectlogin2=&datadirectpassword2=&offset1=0&offset2=1000&offset3=2000" +
					"&datadirectdays=2&repeatDays=3&FlagAntenna=satellite&powerDownNetConnect=TRUE&NetConnDay=1&NetConnHour=07&NetConnMin=00&xmltvpath=&xmlTVArguments=" +
					"&NextCallStartTime=45&GetNextCallHour=02&GetNextCallMin=00&UPDATE=UPDATE";
				Assert.Contains("Configuration updated/reloaded.", ServerFixture.Post("/manage/ConfigureDataDirect", form));
				Assert.Equal("3|1|07:00|02:00", GuideUpdateTests.Setting("RepeatDays") + "|" + GuideUpdateTests.Setting("NetConnectTime") + "|" + GuideUpdateTests.Setting("GetNextCall"));

				// Repeat days that are no number are not saved: the page and the status page still show.
				ServerFixture.Post("/manage/ConfigureDataDirect", form.Replace("repeatDays=3", "repeatDays=three"));
				Assert.Equal("3", GuideUpdateTests.Setting("RepeatDays"));
				Assert.StartsWith("HTTP/1.1 200 OK", ServerFixture.Get("/manage/ConfigureDataDirect"));
				Assert.StartsWith("HTTP/1.1 200 OK", ServerFixture.Get("/manage/index"));
			}
			finally
			{
				ServerFixture.SetConfig("RepeatDays", "0");
			}
		}

		[Fact]
		public void ForceNetConnectsConnectsTheUnits()
		{
			GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, port, enabled) VALUES ('Den', 'RTV5040DEN', ?, 5040, '', 'true')", Box());
			server.Restart();

			Assert.Contains("Forced Net Connect(s) initiated...", ServerFixture.Get("/manage/ForceNetConnects"));
			for (int i = 0; i < 100 && GuideUpdateTests.Rows("SELECT name FROM replays WHERE lastNetConnect != ''").Length == 0; i++)
				Thread.Sleep(100);
			Assert.NotEmpty(box.Codes);
			Assert.Equal(new string[] { "Den" }, GuideUpdateTests.Rows("SELECT name FROM replays WHERE lastNetConnect != ''"));
		}

		[Fact]
		public void GuideUpdateRunsTheUpdate()
		{
			WaitForUnits();
			Assert.Contains("Manual Guide update initiated.", ServerFixture.Get("/manage/GuideUpdate"));
			string log;
			// The log is read again on every pass. LastIndexOf gives -1 when a line is missing, so
			// while no "finished" line follows the latest "manually initiated" line, the loop goes
			// on: for example, -1 < 5200 keeps waiting. It stops once "finished" appears later in
			// the log, or after about 10 s.
			for (int i = 0; i < 100 && (log = server.Log("wirns.log")).LastIndexOf("Guide update finished.") < log.LastIndexOf("Guide update manually initiated."); i++)
				Thread.Sleep(100);
			log = server.Log("wirns.log");
			Assert.True(log.LastIndexOf("Updating guide data") > log.LastIndexOf("Guide update manually initiated."));
			Assert.True(log.LastIndexOf("Guide update finished.") > log.LastIndexOf("Updating guide data"));
		}

		/// <summary>
		/// The logs rotated, the registry and the database backed up, and a table restored from
		/// that backup.
		/// </summary>
		[Fact]
		public void LogsRotateAndTheRegistryAndDatabaseAreBackedUpAndRestored()
		{
			Assert.Contains("rotated...", ServerFixture.Get("/manage/RotateLogs"));
			// Rotation leaves files named wirns.log.*.txt in the data folder, and the new
			// wirns.log starts with "Log rotated.".
			Assert.NotEmpty(Directory.GetFiles(server.DataPath, "wirns.log.*.txt"));
			Assert.Contains("Log rotated.", server.Log("wirns.log"));
			server.Restart();

			ServerFixture.Get("/manage/BackupRegistry");
			// The registry backup lands in the data folder as WiRNS.reg and holds wirnsport as a
			// quoted string value.
			Assert.Contains("\"wirnsport\"=\"" + WiRNSMain.config.wirnsport + "\"", File.ReadAllText(Path.Combine(server.DataPath, "WiRNS.reg")));

			// A known row is saved before the backup and deleted afterwards, so the only way it
			// can return is through the restore.
			GuideUpdateTests.Sql("DELETE FROM lineups; INSERT INTO lineups (name, type, included) VALUES ('Saved', 'Cable', 'true')");
			ServerFixture.Get("/manage/BackupDatabase");
			GuideUpdateTests.Sql("DELETE FROM lineups");
			Assert.Contains("<OPTION>lineups", ServerFixture.Get("/manage/RestoreDatabase"));
			Assert.Contains("Table lineups restored.", ServerFixture.Post("/manage/RestoreDatabase", "table=lineups"));
			Assert.Equal(new string[] { "Saved|true" }, GuideUpdateTests.Rows("SELECT name, included FROM lineups"));
			GuideUpdateTests.Sql("DELETE FROM lineups");

			// A table whose rows the backup cannot fill (a column more, that must be set) is not
			// restored, and keeps its rows.
			GuideUpdateTests.Sql("CREATE TABLE restored (name TEXT); INSERT INTO restored VALUES ('Old')");
			try
			{
				ServerFixture.Get("/manage/BackupDatabase");
				// The table is recreated with a NOT NULL column that the backed-up rows have no
				// value for, so the restore must fail and leave 'Kept' in place.
				GuideUpdateTests.Sql("DROP TABLE restored; CREATE TABLE restored (name TEXT, added TEXT NOT NULL); INSERT INTO restored VALUES ('Kept', 'yes')");
				Assert.Contains("Table restored not restored", ServerFixture.Post("/manage/RestoreDatabase", "table=restored"));
				Assert.Equal(new string[] { "Kept|yes" }, GuideUpdateTests.Rows("SELECT name, added FROM restored"));
			}
			finally
			{
				// The table is dropped even when an assert fails, so later backups do not include
				// it.
				GuideUpdateTests.Sql("DROP TABLE restored");
			}
		}

		[Fact]
		public void TheEventsPageAddsAnEventOnceTheLoginIsOn()
		{
			GuideUpdateTests.Sql("DELETE FROM triggerEvents");
			Assert.Contains("Security MUST be enabled", ServerFixture.Get("/manage/ConfigureEvents"));
			string insert = "wirnsevent=Net+Connect&success=Failed&sequence=2&enabled=Y" +
				"&year=-1&month=-1&day=-1&hour=-1&min=-1&everynumber=15&everyperiod=minutes&browser=&process=%2Fbin%2Ftrue&arguments=a+b&action=Insert";
			// With the login off the form adds nothing either.
			Assert.Contains("Security MUST be enabled", ServerFixture.Post("/manage/ConfigureEvents", insert));
			Assert.Empty(GuideUpdateTests.Rows("SELECT event FROM triggerEvents"));
			// Setting DoLogin alone is not enough: SetSecurity makes the change take effect before
			// the page is asked for again.
			ServerFixture.SetConfig("DoLogin", "true");
			WiRNSMain.SetSecurity();
			try
			{
				string page = ServerFixture.Get("/manage/ConfigureEvents");
				Assert.Contains("<OPTION VALUE=\"Net Connect\">", page);
				Assert.Contains("value=\"every\" name=\"timertype\" CHECKED>", page);
				Assert.Contains("Insert of event Net Connect SUCCESSFUL.", ServerFixture.Post("/manage/ConfigureEvents", insert));
				// The form's %2Fbin%2Ftrue arrives as /bin/true and a+b arrives as "a b".
				Assert.Equal(new string[] { "Net Connect|Failed|2|/bin/true|a b|Y" }, GuideUpdateTests.Rows("SELECT event, result, sequence, process, arguments, enabled FROM triggerEvents"));
				// Events.events holds string arrays, and index 3 holds the process, so the new
				// event is live in memory as well as in the table.
				Assert.Equal("/bin/true", ((string[])Events.events[0])[3]);
			}
			finally
			{
				ServerFixture.SetConfig("DoLogin", "false");
				WiRNSMain.SetSecurity();
				GuideUpdateTests.Sql("DELETE FROM triggerEvents");
				// Reloads from the now empty table, so the event list in memory matches it again.
				Events.LoadEvents();
			}
		}

		[Fact]
		public void TheEmailPageSavesEverySetting()
		{
			Assert.Contains("NAME=\"SMTPTo\"", ServerFixture.Get("/manage/ConfigureEmail"));
			Assert.Contains("e-mail Configuration updated.", ServerFixture.Post("/manage/ConfigureEmail", "Method=pop3&Server=pop.home&Account=me&Password=pw&CheckInterval=5" +
				"&SMTPServer=smtp.home&SMTPAccount=me&SMTPPassword=pw&SMTPFrom=WiRNS&SMTPTo=me%40home&UPDATE=UPDATE"));
			// SMTPTo=me%40home is stored as me@home. CheckEmail reads false, since the form has no
			// CheckEmail field.
			Assert.Equal("pop.home|me|5|smtp.home|me@home|false", String.Join("|", new string[] { Email("Server"), Email("Account"), Email("CheckInterval"), Email("SMTPServer"), Email("SMTPTo"), Email("CheckEmail") }));
			// An empty check interval keeps its value; the fields after it are saved.
			Assert.Contains("e-mail Configuration updated.", ServerFixture.Post("/manage/ConfigureEmail", "Method=pop3&Server=pop.home&Account=me&Password=pw&CheckInterval=" +
				"&SMTPServer=smtp.home&SMTPAccount=me&SMTPPassword=pw&SMTPFrom=WiRNS&SMTPTo=you%40home&UPDATE=UPDATE"));
			// CheckInterval keeps its 5 from the first post, while SMTPTo changes to you@home.
			Assert.Equal("5|you@home", Email("CheckInterval") + "|" + Email("SMTPTo"));
		}

		[Fact]
		public void ThePageColoursShowInThePageHead()
		{
			Assert.Contains("NAME=\"Background\"", ServerFixture.Get("/manage/ConfigurePage"));
			ServerFixture.Post("/manage/ConfigurePage", "SuppressTimes=TRUE&guideHours=6&guideSegments=2&dateformat=&timeformat=&PageHeader=%2329414A&PageHeaderText=%23FFFFFF" +
				"&Background=%23123456&Text=%23000000&MenuItemOff=%23336699&LightRow=%23FFFFFF&MenuText=%23ABCDEF&DarkRow=%23C0C0C0&UPDATE=UPDATE");
			string page = ServerFixture.Get("/manage/index");
			// The posted %23123456 reaches the style as #123456, and MenuText %23ABCDEF becomes
			// the colour of .menu A.
			Assert.Contains("BODY{background-color:#123456;color:#000000}", page);
			Assert.Contains(".menu A{color:#ABCDEF;", page);
			// The picker's reply has no length: it ends with the connection closed.
			Assert.EndsWith("</BODY></HTML>", ServerFixture.Get("/manage/PickerPopup"));
		}

		/// <summary>
		/// A show path added on the paths page; a box finds the server as a unit, lists the show,
		/// reads it and deletes it.
		/// </summary>
		[Fact]
		public void ABoxListsReadsAndDeletesTheLocalShowsOfTheShowPaths()
		{
			// The device description gives model 4998, the type the server answers as when a box
			// treats it as a unit.
			Assert.Contains("<modelNumber>4998</modelNumber>", ServerFixture.Get("/Device_Descr.xml"));
			string shows = Path.Combine(Path.GetDirectoryName(server.DataPath), "admin-shows");
			Directory.CreateDirectory(shows);
			// The show's time 1700000000 becomes its file name 1700000000.mpg, and its channel is
			// 1001.
			ReplayTests.LocalShow(shows, "nova", 1700000000, "Science", "Nova", "Black Holes", "About black holes", "High", 3600, "1001", Encoding.Default.GetBytes("MPEG of Nova"));
			GuideUpdateTests.Sql("DELETE FROM showPaths; DELETE FROM replayShowPaths");
			Assert.Contains("Show paths updated.", ServerFixture.Post("/manage/ConfigurePaths", "add=" + Uri.EscapeDataString(shows)));
			Assert.Contains(">" + shows + "</TD>", ServerFixture.Get("/manage/ConfigurePaths"));

			Assert.Contains("0\n1700000000.mpg\n", ServerFixture.Get("/httpfs-ls?__Q_=" + Fs("name=video")));
			Assert.Contains("00000000\nMPEG of Nova", ServerFixture.Get("/httpfs-readfile?__Q_=" + Fs("name=video/1700000000.mpg&pos=0")));
			// channel_id 0x3e9 is 1001 and show_id 0x6553f100 is 1700000000, so this request names
			// the show created above.
			Assert.Contains("00000000\n", ServerFixture.Get("/http_replay_guide-delete_show?channel_id=0x3e9&show_id=0x6553f100&serial_no=RTV5040DEN"));
			Assert.False(File.Exists(Path.Combine(shows, "nova.mpg")));
			// Once the show is deleted its number no longer maps to any file, so the lookup gives
			// an empty string.
			Assert.Equal("", WiRNSMain.GetRealFileName("1700000000"));
			GuideUpdateTests.Sql("DELETE FROM showPaths");
			// The path list is rebuilt after the showPaths rows are cleared, so later tests do not
			// see the admin-shows folder.
			WiRNSMain.BuildPathList();
		}

		/// <summary>
		/// The httpfs pages take their __Q_ query as the hex of ReplayCrypt.HTTPFSEncrypt, in the
		/// same way that RddnsServer takes q as the hex of RDDNSEncrypt.
		/// </summary>
		private static string Fs(string query)
		{
			return ReplayCrypt.ByteArrayToHexString(ReplayCrypt.HTTPFSEncrypt(query));
		}
	}
}
