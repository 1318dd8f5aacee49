using System;
using System.IO;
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
	}
}
