using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using WiRNS;
using WiRNS.Stubs;
using Xunit;

namespace WiRNS.Tests
{
	/// <summary>
	/// The mail check as the program runs it from its start: the email settings (as
	/// /manage/ConfigureEmail writes them) start the timer, whose check reads the mail server
	/// stand-in's mailbox and records the show requests in table sendRequests.
	/// </summary>
	[Collection("server")]
	public class EmailTests : IDisposable
	{
		private ServerFixture server;
		private string mailbox;
		private MailServer mail;

		public EmailTests(ServerFixture server)
		{
			this.server = server;
			// The mailbox folder sits beside the data folder, so it is separate from the server's
			// own data.
			mailbox = Path.Combine(Path.GetDirectoryName(server.DataPath), "mailbox");
			Directory.CreateDirectory(mailbox);
			// users.txt holds the one account and password, "me@home secret", which Settings
			// stores as the check's logon.
			File.WriteAllText(Path.Combine(mailbox, "users.txt"), "me@home secret\n");
			mail = new MailServer(mailbox, 0, null);
			// Emptied so that the rows a test asserts come only from its own messages.
			GuideUpdateTests.Sql("DELETE FROM sendRequests");
		}

		public void Dispose()
		{
			// The check stops first: its key use does not meet this write (see Settings).
			Email.StopEmailTimer();
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\email");
			key.SetValue("CheckEmail", "false");
			key.Close();
			mail.Stop();
			Directory.Delete(mailbox, true);
		}

		private void Settings(string method, bool useSSL, int port)
		{
			// Under Mono a key held here goes stale ("marked for deletion") when the server's
			// running e-mail check opens and closes the same key meanwhile: the writes are made again.
			for (int i = 0; ; i++)
			{
				try
				{
					RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\email");
					key.SetValue("CheckEmail", "true");
					key.SetValue("Method", method);
					key.SetValue("useSSL", useSSL.ToString().ToLower());
					key.SetValue("Account", "me@home");
					key.SetValue("EPassword", WiRNSMain.EncodeHex(WiRNSMain.EncodeHex("secret")));
					key.SetValue("Server", "127.0.0.1:" + port);
					key.SetValue("Delete", "true");
					// The check interval is in minutes: the first test expects 1 to become a timer
					// interval of 60000 ms.
					key.SetValue("CheckInterval", "1");
					key.Close();
					return;
				}
				catch (IOException)
				{
					// The writes get eleven attempts (i from 0 to 10) before the IOException is
					// passed on.
					if (i == 10)
						throw;
				}
			}
		}

		private void Mail(string name, string from, string subject, string body)
		{
			// Each message is a file in the mailbox folder, and the tests follow which messages
			// remain by counting the .eml files.
			File.WriteAllText(Path.Combine(mailbox, name + ".eml"), "From: " + from + "\r\nTo: me@home\r\nSubject: " + subject + "\r\nDate: Thu, 15 Mar 2007 12:00:00 -0500\r\n\r\n" + body + "\r\n");
		}

		[Fact]
		public void TheTimerRecordsTheRequestsOfTheMailboxAndDeletesTheirMessages()
		{
			string poopli = "\"Poopli Request\" <requests@poopli.com>";
			string located = " His RTVID is : 00004-00001-00002. The show is located on your 00004-00001-00003 Den unit.";
			Mail("1", poopli, "ReplayTV show request.", "Bob (Home) is requesting Seinfeld, The Contest recorded on 2007/03/15 20:00 on NBC." + located);
			Mail("2", poopli, "ReplayTV show request.", "Bob (Home) is requesting Nova recorded on 2007/03/16 21:00 on PBS." + located);
			Mail("3", poopli, "ReplayTV show request has been deleted.", "Bob has deleted the request for Seinfeld, The Contest recorded on 2007/03/15 20:00 on NBC.");
			// 4.eml repeats message 2, yet only one Nova row is expected, so a repeated request
			// must not add a row.
			File.Copy(Path.Combine(mailbox, "2.eml"), Path.Combine(mailbox, "4.eml"));
			Mail("5", "No_replies@ivsbase.com", "New show request has been posted", "IVS Base member Carol (ISN# 00004-00001-00005) is requesting \"Cosmos - The Shores\" shown on 2007-03-15 20:00:00 on PBS.");
			string voopli = "Dave has requested that you send the following show:\r\nShow: Frontline\r\nEpisode: The Wall\r\n" +
				"Origin RTV: 00004-00001-00007 (Kitchen)\r\nDestination RTV: 00004-00001-00008\r\nRecorded on: 2007-03-15 20:00 PT";
			Mail("6", "poopli-robot@volpe.com", "ReplayTV show request", voopli);
			// Message 7 comes from none of the request senders and is expected to stay in the
			// mailbox, while every other message is deleted.
			Mail("7", "Alice <alice@example.com>", "Hello", "Is requesting too much, recorded on a whim.");
			Mail("8", "poopli-robot@volpe.com", "ReplayTV Show Request - Request Canceled", voopli);
			Settings("pop3", false, mail.Port);

			server.Restart();
			Assert.Equal(60000, Email.emailTimer.Interval);
			// 100 ms makes the check run within the polling window rather than a minute later.
			Email.emailTimer.Interval = 100;
			// Polls at most 100 times at 100 ms, about 10 s, until only one .eml file remains.
			for (int i = 0; i < 100 && Directory.GetFiles(mailbox, "*.eml").Length > 1; i++)
				Thread.Sleep(100);

			Assert.Equal(new string[] { Path.Combine(mailbox, "7.eml") }, Directory.GetFiles(mailbox, "*.eml"));
			// Message 3 turns the Seinfeld row Cancelled and message 8 the Frontline row; the
			// Voopli row takes the Destination ISN as isn and the Origin unit as localReplay and
			// localISN.
			Assert.Equal(new string[] {
				"Bob|Nova|Nova|00004-00001-00002|Pending|Poopli|Den|00004-00001-00003",
				"Bob|Seinfeld|The Contest|00004-00001-00002|Cancelled|Poopli|Den|00004-00001-00003",
				"Carol|Cosmos|The Shores|00004-00001-00005|Pending|IVSBase||",
				"Dave|Frontline|The Wall|00004-00001-00008|Cancelled|Voopli|Kitchen|00004-00001-00007" },
				GuideUpdateTests.Rows("SELECT requester, title, episode, isn, status, source, localReplay, localISN FROM sendRequests ORDER BY requester, title"));
			// Two, the same as the Pending rows expected above.
			Assert.Equal(2, WiRNSMain.SendPending);
		}

		[Fact]
		public void ACheckThatFailsLeavesTheTimerGoingWithTheSettingsChangedMeanwhile()
		{
			Mail("1", "\"Poopli Request\" <requests@poopli.com>", "ReplayTV show request.", "Bob (Home) is requesting Nova recorded on 2007/03/16 21:00 on PBS. His RTVID is : 00004-00001-00002.");
			// SSL to a free port where nothing listens, so the first check fails.
			Settings("pop3", true, ServerFixture.FreePort());
			// Splitting the log on the message gives one piece more than its count; the baseline
			// is taken before the restart so that only new failures change it.
			int failed = server.Log("wirns.log").Split(new string[] { "Error checking e-mail" }, StringSplitOptions.None).Length;

			server.Restart();
			Email.emailTimer.Interval = 100;
			// Waits up to about 10 s for a new failure line, which shows that a check ran and
			// failed.
			for (int i = 0; i < 100 && server.Log("wirns.log").Split(new string[] { "Error checking e-mail" }, StringSplitOptions.None).Length == failed; i++)
				Thread.Sleep(100);
			// The settings change without a restart, so an emptied mailbox shows that the timer
			// kept going and used them on a later run.
			Settings("pop3", false, mail.Port);
			for (int i = 0; i < 100 && Directory.GetFiles(mailbox, "*.eml").Length > 0; i++)
				Thread.Sleep(100);

			Assert.Equal(new string[] { "Bob|Nova|Pending" }, GuideUpdateTests.Rows("SELECT requester, title, status FROM sendRequests"));
		}
	}
}
