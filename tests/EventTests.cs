using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Microsoft.Win32;
using WiRNS;
using WiRNS.Stubs;
using Xunit;

namespace WiRNS.Tests
{
	/// <summary>
	/// The events a user sets up (table triggerEvents) as the server runs them when it reports
	/// one (here the refresh of the units at the start), and the Timer rows as the timer runs them.
	/// </summary>
	[Collection("server")]
	public class EventTests
	{
		private ServerFixture server;

		public EventTests(ServerFixture server)
		{
			this.server = server;
		}

		/// <summary>
		/// A script in its own folder that appends its arguments, a line each run, to output.
		/// </summary>
		private string AppendScript(string name, out string output)
		{
			string folder = Path.Combine(Path.GetDirectoryName(server.DataPath), name);
			Directory.CreateDirectory(folder);
			output = Path.Combine(folder, "out.txt");
			string append = Path.Combine(folder, "append.sh");
			string script = Path.Combine(folder, "append.txt");
			File.WriteAllText(append, "echo \"$1\" >> " + output + "\n");
			File.WriteAllText(script, "RunProcess wait|/bin/sh|" + append + " %args\n");
			File.Delete(output);
			return script;
		}

		/// <summary>
		/// Script lines, run once by the timer at the start with the row's arguments, with the main
		/// server on port 80 (where the script's calls to the server itself go); the log once the
		/// script has finished.
		/// </summary>
		private string RunByTimer(string name, string lines, string arguments)
		{
			string script = Path.Combine(Path.GetDirectoryName(server.DataPath), name + ".txt");
			File.WriteAllText(script, lines);
			GuideUpdateTests.Sql("DELETE FROM triggerEvents");
			GuideUpdateTests.Sql("INSERT INTO triggerEvents (event, result, sequence, process, arguments, enabled, frequency, timerType, year, month, day, hour, minute, everyNumber, everyPeriod) VALUES " +
				"('Timer', 'Success', 1, ?, ?, 'Y', 'once', 'at', -1, -1, -1, -1, -1, 15, 'minutes')", script, arguments);
			string port = GuideUpdateTests.Setting("wirnsport");
			ServerFixture.SetConfig("wirnsport", "80");
			server.Restart();
			DateTime until = DateTime.Now.AddSeconds(30);
			while (!server.Log("wirns.log").Contains("Finished " + script) && DateTime.Now < until)
				System.Threading.Thread.Sleep(200);
			ServerFixture.SetConfig("wirnsport", port);
			server.Restart();
			return server.Log("wirns.log");
		}

		[Fact]
		public void ARefreshRunsTheEnabledScriptsOfItsResultInSequenceOrder()
		{
			string output;
			string script = AppendScript("events", out output);

			string box = Path.Combine(Path.GetDirectoryName(script), "box");
			Directory.CreateDirectory(box);
			File.WriteAllText(Path.Combine(box, "unit.txt"), "name=Den\nmodel=4080\nserial=RTV4080EVT\nisn=00004-00001-00009\nnickname=Den\n");
			File.WriteAllBytes(Path.Combine(box, "snapshot.dat"), ReplayTests.Snapshot(true, "Nova"));
			DvrBoxServer den = new DvrBoxServer(box, ServerFixture.FreePort());
			try
			{
				GuideUpdateTests.Sql("DELETE FROM replays; DELETE FROM triggerEvents");
				GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, port, includeReceived, enabled) VALUES " +
					"('Attic', 'RTV5040ATTIC', ?, 5040, '', 'true', 'true'), ('Den', 'RTV4080EVT', ?, 4080, '', 'true', 'true')",
					"127.0.0.1:" + ServerFixture.FreePort(), "127.0.0.1:" + den.Port);
				GuideUpdateTests.Sql("INSERT INTO triggerEvents (event, result, sequence, process, arguments, enabled) VALUES " +
					"('Refresh Replay', 'Success', 2, ?, 'second', 'Y'), ('Refresh Replay', 'Success', 1, ?, 'first', 'Y'), ('Refresh Replay', 'Success', 3, ?, 'off', 'N'), " +
					"('Refresh Replay', 'Failed', 1, ?, 'failed', 'Y'), ('Net Connect', 'Success', 1, ?, 'net', 'Y')",
					script, script, script, script, script);
				server.Restart();

				Assert.Equal("failed\nfirst\nsecond\n", File.ReadAllText(output));
			}
			finally
			{
				den.Stop();
				GuideUpdateTests.Sql("DELETE FROM replays; DELETE FROM triggerEvents");
			}
		}

		[Fact]
		public void TheTimerRunsTheRowsDueInTheMinuteOfTheStartAndSwitchesOffAOneTimeRow()
		{
			string output;
			string script = AppendScript("timer", out output);
			try
			{
				GuideUpdateTests.Sql("DELETE FROM triggerEvents");
				GuideUpdateTests.Sql("INSERT INTO triggerEvents (event, result, sequence, process, arguments, enabled, frequency, timerType, year, month, day, hour, minute, everyNumber, everyPeriod) VALUES " +
					"('Timer', 'Success', 1, ?, 'each-minute', 'Y', 'repeat', 'at', -1, -1, -1, -1, -1, 15, 'minutes'), " +
					"('Timer', 'Success', 2, ?, 'once', 'Y', 'once', 'at', -1, -1, -1, -1, -1, 15, 'minutes'), " +
					"('Timer', 'Success', 3, ?, 'next-year', 'Y', 'repeat', 'at', ?, -1, -1, -1, -1, 15, 'minutes'), " +
					"('Timer', 'Success', 4, ?, 'every-hour', 'Y', 'repeat', 'every', -1, -1, -1, -1, -1, 1, 'hours'), " +
					"('Timer', 'Success', 5, ?, 'off', 'N', 'repeat', 'at', -1, -1, -1, -1, -1, 15, 'minutes')",
					script, script, script, DateTime.Now.Year + 1, script, script);
				server.Restart();

				DateTime until = DateTime.Now.AddSeconds(20);
				while (GuideUpdateTests.Rows("SELECT enabled FROM triggerEvents WHERE sequence = 2")[0] == "Y" && DateTime.Now < until)
					System.Threading.Thread.Sleep(200);
				Assert.Equal("N", GuideUpdateTests.Rows("SELECT enabled FROM triggerEvents WHERE sequence = 2")[0]);
				Assert.StartsWith("each-minute\nonce\n", File.ReadAllText(output));
				Assert.DoesNotContain("next-year", File.ReadAllText(output));
				Assert.DoesNotContain("every-hour", File.ReadAllText(output));
				Assert.DoesNotContain("off", File.ReadAllText(output));
			}
			finally
			{
				GuideUpdateTests.Sql("DELETE FROM triggerEvents");
				WiRNS.EventProcessing.Events.LoadEvents();
			}
		}

		/// <summary>
		/// The commands on a unit's box: photos (and a page) uploaded, the moved ones' local copies
		/// deleted, an upload into a folder the box does not have refused while the box goes on
		/// answering; the unit's new shows of a channel sent by SendNewShow to the unit of the ISN
		/// (here the server itself, found through IVSProvider.conf's directory), and its shows not
		/// downloaded yet found for DownloadShow.
		/// </summary>
		[Fact]
		public void AScriptUploadsToTheBoxAndFindsTheUnitsNewAndNotDownloadedShows()
		{
			string folder = Path.Combine(Path.GetDirectoryName(server.DataPath), "events-box");
			string box = Path.Combine(folder, "box");
			string photos = Path.Combine(folder, "photos");
			Directory.CreateDirectory(Path.Combine(box, "Photo", "Trip"));
			Directory.CreateDirectory(photos);
			File.WriteAllText(Path.Combine(box, "unit.txt"), "name=Den\nmodel=5040\nserial=RTV5040EVT\nisn=00004-00001-00009\nnickname=Den\n");
			File.WriteAllBytes(Path.Combine(box, "snapshot.dat"), ReplayTests.Snapshot(false, "Nova"));
			foreach (string name in new string[] { "a", "b", "c" })
				File.WriteAllText(Path.Combine(photos, name + ".jpg"), "jpeg " + name);
			File.WriteAllText(Path.Combine(Path.GetDirectoryName(server.DataPath), "upstream", "page.html"), "a page");
			ServerFixture.SetConfig("ToDoUpdated", new DateTime(1970, 1, 1).AddSeconds(ReplayTests.showTime).ToLocalTime().ToString());
			DvrBoxServer den = new DvrBoxServer(box, ServerFixture.FreePort());
			GuideUpdateTests.Sql("DELETE FROM replays; DELETE FROM replayguide");
			RddnsServer directory = GuideServerTests.HomeDirectory(80, den.Port);
			File.WriteAllText(Path.Combine(server.DataPath, "IVSProvider.conf"), "127.0.0.1:" + directory.Port + "\n");
			try
			{
				GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, isn, port, includeReceived, enabled) VALUES ('Den', 'RTV5040EVT', ?, 5040, '00004-00001-00009', '', 'true', 'true')", "127.0.0.1:" + den.Port);
				string log = RunByTimer("events-box", "MovePhoto " + photos + "\\c.jpg|Den|Missing\nUploadPhoto " + photos + "\\a.jpg|Den\nMovePhoto " + photos + "\\b.jpg|Den|Trip\n" +
					"UploadURL http://127.0.0.1:" + server.Upstream.Port + "/page.html|Den|Trip\nSendNewShow Den|Nova|00004-00009-00001\nDownloadShow all|Den\n", "");

				Assert.Equal("jpeg a", File.ReadAllText(Path.Combine(box, "Photo", "a.jpg")));
				Assert.Equal("jpeg b", File.ReadAllText(Path.Combine(box, "Photo", "Trip", "b.jpg")));
				Assert.Equal("a page", File.ReadAllText(Path.Combine(box, "Photo", "Trip", "page.html")));
				string[] left = Array.ConvertAll(Directory.GetFiles(photos), Path.GetFileName);
				Array.Sort(left);
				Assert.Equal(new string[] { "a.jpg", "c.jpg" }, left);
				Assert.Empty(Directory.GetFiles(Path.Combine(server.DataPath, "temppath")));
				Assert.Contains("ERROR Uploading: c.jpg", log);
				Assert.DoesNotContain("ERROR Uploading: b.jpg", log);
				Assert.Contains("SendNewShow: Found new show Nova in channel Nova.", log);
				Assert.Equal(new string[] { "Nova|Black Holes|00004-00001-00009|" + ReplayTests.showTime }, IVSTests.IvsRows("SELECT program, episode, ISN, showid FROM IVSShow"));
				Assert.Contains("Found Nova", log);
			}
			finally
			{
				den.Stop();
				GuideServerTests.StopDirectory(directory);
				File.Delete(Path.Combine(server.DataPath, "IVSProvider.conf"));
				GuideUpdateTests.Sql("DELETE FROM replays; DELETE FROM triggerEvents");
				WiRNS.EventProcessing.Events.LoadEvents();
			}
		}

		/// <summary>
		/// Email mails the page of its URL, and the to-do (a page of one long line), with the
		/// subject and to the addressee the row gives, through Debian's python3-aiosmtpd as the
		/// SMTP server (SmtpClient's port 25), which keeps SMTP's line limit and whose default
		/// handler prints each mail.
		/// </summary>
		[Fact]
		public void TheEmailCommandMailsThePageWithTheSubjectToTheAddresseeOfTheRow()
		{
			ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:25");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			Process smtp = Process.Start(start);
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\email");
			key.SetValue("SendEmail", "true");
			key.SetValue("SMTPServer", "127.0.0.1");
			key.SetValue("SMTPFrom", "wirns@home");
			key.SetValue("SMTPTo", "all@home");
			key.Close();
			File.WriteAllText(Path.Combine(Path.GetDirectoryName(server.DataPath), "upstream", "tonight.html"), "<B>Nova</B> tonight");
			try
			{
				for (int i = 0; i < 50 && !Listens(25); i++)
					System.Threading.Thread.Sleep(200);
				RunByTimer("events-email", "Email %args\nEmail todo|1|ToDo on Den|me@home\n", "http://127.0.0.1:" + server.Upstream.Port + "/tonight.html|1|Tonight on Den|me@home");
			}
			finally
			{
				smtp.Kill();
				key = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\email");
				key.SetValue("SendEmail", "false");
				key.Close();
				GuideUpdateTests.Sql("DELETE FROM triggerEvents");
				WiRNS.EventProcessing.Events.LoadEvents();
			}
			string[] mails = smtp.StandardOutput.ReadToEnd().Split(new string[] { "---------- MESSAGE FOLLOWS ----------" }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal(2, mails.Length);
			Assert.Contains("To: me@home", mails[0]);
			Assert.Contains("Subject: Tonight on Den", mails[0]);
			Assert.Contains("<B>Nova</B> tonight", Body(mails[0]));
			Assert.Contains("Subject: ToDo on Den", mails[1]);
			Assert.Contains("<title>WiRNS - ToDo List", Body(mails[1]));
		}

		/// <summary>
		/// The body of a mail as the SMTP server prints it, sent base64-encoded.
		/// </summary>
		private static string Body(string mail)
		{
			string body = mail.Substring(mail.IndexOf("\n\n") + 2);
			return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(body.Substring(0, body.IndexOf("------------ END MESSAGE"))));
		}

		private static bool Listens(int port)
		{
			try
			{
				new TcpClient("127.0.0.1", port).Close();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}
	}
}
