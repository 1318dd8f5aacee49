/*
 * Checks a started program through the ServerFixture that the "server" collection shares, so every
 * test here sees one running server and data folder. TableCount proves that start created the
 * databases, and the other tests talk to the server's ports directly.
 */
using System;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Finisar.SQLite;
using Microsoft.Win32;
using WiRNS;
using Xunit;

namespace WiRNS.Tests
{
	[Collection("server")]
	public class StartTests
	{
		private ServerFixture server;

		public StartTests(ServerFixture server)
		{
			this.server = server;
		}

		private static int TableCount(string file, string table)
		{
			SQLiteConnection conn = WiRNSMain.OpenDatabase(Path.Combine(WiRNSMain.aPath, file));
			IDbCommand cmd = conn.CreateCommand();
			// The table name is bound to the ? placeholder, and sqlite_master lists each table
			// once, so the count is 1 when the table exists and 0 when it does not.
			cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = ?";
			IDbDataParameter name = cmd.CreateParameter();
			name.Value = table;
			cmd.Parameters.Add(name);
			int count = Convert.ToInt32(cmd.ExecuteScalar());
			conn.Close();
			return count;
		}

		[Fact]
		public void StartCreatesTheDatabasesAndBothServersAnswer()
		{
			Assert.Equal(1, TableCount("wirns.db", "replays"));
			Assert.Equal(1, TableCount("wirns.db", "schedules"));
			Assert.Equal(1, TableCount("dnra.db", "dnra_programs"));
			Assert.Equal(1, TableCount("ivsxfer.db", "ivsxfer"));
			Assert.Equal(1, TableCount("shows.db", "localfiles"));
			Assert.Equal("1", Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration").GetValue("running"));

			string log = server.Log("wirns.log");
			foreach (string plugin in new string[] { "MyPhoneNumbers", "GetTimeZone", "NoPhoneNumbers", "NoReplayZones", "NoServers" })
				Assert.Contains("Plugin: " + plugin + ".dll (", log);

			// Port 8923 is the configuration server; Send retries refused connections, and this
			// request carries no Host header.
			string config = ServerFixture.Send(8923, "GET /manage/index HTTP/1.1\r\n\r\n");
			Assert.Contains("Accessing WiRNS using the Configuration Server limits functionality.", config);
		}

		[Fact]
		public void AnyOtherPathSendsTheBrowserToTheAdminPages()
		{
			string reply = ServerFixture.Get("/index.html");
			Assert.StartsWith("HTTP/1.1 200 OK", reply);
			Assert.Contains("<META HTTP-EQUIV=\"Refresh\" CONTENT=\"0; URL=/manage/index\">", reply);
		}

		[Fact]
		public void AFormSentAfterItsHeadAndFollowedByALineBreakIsAnswered()
		{
			using (TcpClient client = new TcpClient("127.0.0.1", WiRNSMain.config.wirnsportnum))
			{
				NetworkStream stream = client.GetStream();
				// If the server keeps waiting for more body bytes, the read fails after 20 seconds
				// and the run does not hang.
				stream.ReadTimeout = 20000;
				byte[] head = Encoding.ASCII.GetBytes("POST /manage/ShowSearch HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: 26\r\n\r\n");
				stream.Write(head, 0, head.Length);
				// The pause lets the head arrive on its own. The form then comes with two bytes
				// past its Content-Length of 26: 11 for field=title, 1 for the ampersand and 14
				// for showtitle=Nova.
				Thread.Sleep(500);
				byte[] form = Encoding.ASCII.GetBytes("field=title&showtitle=Nova\r\n");
				stream.Write(form, 0, form.Length);
				Assert.StartsWith("HTTP/1.1 200 OK", new StreamReader(stream, Encoding.ASCII).ReadLine() + "\r\n");
			}
		}
	}
}
