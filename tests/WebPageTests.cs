/*
 * Exercises the remote control and channel remap pages against the shared running server. The
 * constructor empties the replays, lineups, lineupmaps and stations tables and deletes the remote
 * and remap files, so each test begins from nothing. StartWithBox registers one unit at a
 * DvrBoxServer and restarts the program, because the program takes up its units only when it
 * starts. Dispose stops the box and turns login off again, since the server outlives every test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using WiRNS;
using WiRNS.Stubs;
using Xunit;

namespace WiRNS.Tests
{
	/// <summary>
	/// Pages a browser asks of the main server: the remote control, which sends a box its key
	/// codes, and the channel remap page, which edits remapchan.csv from the lineups' channels.
	/// </summary>
	[Collection("server")]
	public class WebPageTests : IDisposable
	{
		private ServerFixture server;
		private DvrBoxServer box;

		public WebPageTests(ServerFixture server)
		{
			this.server = server;
			GuideUpdateTests.Sql("DELETE FROM replays; DELETE FROM lineups; DELETE FROM lineupmaps; DELETE FROM stations");
			foreach (string file in new string[] { "WirnsRemote.csv", "remapchan.csv", "remapchan.csv.bak" })
				File.Delete(Path.Combine(server.DataPath, file));
		}

		public void Dispose()
		{
			if (box != null)
				box.Stop();
			// The login setting is in the registry that the whole collection shares, and
			// SetSecurity rereads it so later tests are not sent to the login page.
			ServerFixture.SetConfig("DoLogin", "false");
			WiRNSMain.SetSecurity();
		}

		/// <summary>
		/// Unit Den, a box at 127.0.0.1:port, as the program holds it after a start.
		/// </summary>
		private string StartWithBox()
		{
			string folder = Path.Combine(Path.GetDirectoryName(server.DataPath), "box-remote");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "unit.txt"), "name=Den\nmodel=5040\nserial=RTV5040DEN\n");
			box = new DvrBoxServer(folder, ServerFixture.FreePort());
			// The ? is bound to the box's address. The ipaddress column holds host and port
			// together, and the port column stays empty.
			GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, port, enabled, lineup1) VALUES ('Den', 'RTV5040DEN', ?, 5040, '', 'true', 'Comcast Digital')", "127.0.0.1:" + box.Port);
			// Restarting makes the program load the new replays row.
			server.Restart();
			return "127.0.0.1:" + box.Port;
		}

		[Fact]
		public void RemoteListsTheUnitsAndSendsTheChosenBoxItsCodes()
		{
			string den = StartWithBox();
			string page = ServerFixture.Get("/remote/ShowRemote");
			Assert.StartsWith("HTTP/1.1 200 OK", page);
			Assert.Contains("NAME=\"replay\" VALUE=\"" + den + "\"CHECKED>", page);
			Assert.Contains("name=\"K181\"", page);
			Assert.DoesNotContain("/manage/Login", page);

			// The form's GET for key "1" and then space, with the unit's address as a browser escapes it.
			Assert.Equal("HTTP/1.1 204 OK\r\n\r\n", ServerFixture.Get("/remote/SendCode?replay=" + Uri.EscapeDataString(den) + "&K181_K932=1"));
			// The box records the codes in the order the field name lists them.
			Assert.Equal(new object[] { "181", "32" }, box.Codes.ToArray());
			Assert.Equal(den, GuideUpdateTests.Setting("LastRemote"));

			ServerFixture.SetConfig("DoLogin", "true");
			WiRNSMain.SetSecurity();
			Assert.Contains("window.location.href = \"/manage/Login\"", ServerFixture.Get("/remote/ShowRemote"));
		}

		[Fact]
		public void RemoteButtonsComeFromWirnsRemoteCsvAndAnAddressThatIsNoUnitGetsNoCode()
		{
			// One button row follows a # line. The assertions below show its name K65_K66, its
			// third field as the background colour and its ninth field as the access key.
			File.WriteAllText(Path.Combine(server.DataPath, "WirnsRemote.csv"), "# buttons\nK65_K66,Both,red,pink,black,white,blue,green,x,2,3\n");
			string den = StartWithBox();
			string page = ServerFixture.Get("/remote/ShowRemote");
			Assert.Contains("name=\"K65_K66\" accesskey=\"x\"  style=\" background : red;", page);
			Assert.DoesNotContain("value=\"Delete\"", page);

			ServerFixture.Get("/remote/SendCode?replay=127.0.0.1%3A1&K65=A");
			Assert.Empty(box.Codes);
		}

		private static string Browser(string method, string body)
		{
			// With no body, the head ends at the blank line; a form gets its content type and
			// length.
			string reply = ServerFixture.Send(WiRNSMain.config.wirnsportnum, method + " /manage/ConfigureRemap HTTP/1.1\r\nHost: 127.0.0.1\r\nAccept-Encoding: gzip, deflate\r\n" +
				(body == null ? "\r\n" : "Content-Type: application/x-www-form-urlencoded\r\nContent-Length: " + body.Length + "\r\n\r\n" + body));
			Assert.Contains("Content-Encoding: gzip\r\n", reply);
			GZipStream gzip = new GZipStream(new MemoryStream(Encoding.Default.GetBytes(ServerFixture.Body(reply))), CompressionMode.Decompress);
			return new StreamReader(gzip, Encoding.Default).ReadToEnd();
		}

		[Fact]
		public void RemapPageListsTheUnitsLineupChannelsAndWritesTheChangesToRemapchanCsv()
		{
			// Only Comcast Digital is included and held by the unit, so the Unused lineup's
			// channel 9 must not appear.
			GuideUpdateTests.Sql("INSERT INTO lineups (name, type, included) VALUES ('Comcast Digital', 'Cable', 'true'), ('Unused', 'Cable', 'false');" +
				"INSERT INTO stations (id, callSign, originalCallSign) VALUES ('10022', 'WNBC', 'WNBC'), ('10033', 'WABC', 'WABC');" +
				"INSERT INTO lineupmaps (name, station, channel, originalChannel) VALUES ('Comcast Digital', '10033', '7', '7'), ('Comcast Digital', '10022', '4', '4'), ('Unused', '10022', '9', '9')");
			StartWithBox();
			string csv = Path.Combine(server.DataPath, "remapchan.csv");

			string page = Browser("GET", null);
			Assert.True(File.Exists(csv));
			Assert.Contains("<INPUT NAME=oldchan READONLY VALUE=\"4\"", page);
			// WNBC on channel 4 is listed before WABC on channel 7, though their lineupmaps rows
			// were inserted the other way round.
			Assert.True(page.IndexOf("VALUE=\"WNBC\"") < page.IndexOf("VALUE=\"WABC\""));
			Assert.DoesNotContain("VALUE=\"9\"", page);

			// Channel 4 becomes 104; channel 7 is left out (its include box unticked).
			page = Browser("POST", "Provider=Comcast+Digital&include=TRUE&oldchan=4&newchan=104&oldcs=WNBC&newcs=&Provider=Comcast+Digital&oldchan=7&newchan=&oldcs=WABC&newcs=&UPDATE=UPDATE");
			Assert.Contains("Channel Remapping updated/reloaded.", page);
			Assert.True(File.Exists(csv + ".bak"));
			string[] lines = File.ReadAllLines(csv);
			// Each row holds the old channel, old call sign, new channel, new call sign, include
			// and provider, and it follows four lines that the server writes first.
			Assert.Equal(new string[] { "4,WNBC,104,,TRUE,Comcast Digital", "7,WABC,,,FALSE,Comcast Digital" }, new string[] { lines[4], lines[5] });
			Assert.Equal(6, lines.Length);

			page = Browser("GET", null);
			Assert.Contains("<INPUT NAME=newchan TYPE=\"TEXT\" VALUE=\"104\"", page);
			// Channel 7's include box now renders without CHECKED.
			Assert.Contains("NAME=include TYPE=\"CHECKBOX\" VALUE=\"TRUE\"></TD>\n\t<TD><INPUT NAME=oldchan READONLY VALUE=\"7\"", page);

			// With new channels left out, the included channels are the ones written.
			Browser("POST", "dontincludenewchannels=TRUE&Provider=Comcast+Digital&include=TRUE&oldchan=4&newchan=&oldcs=WNBC&newcs=&Provider=Comcast+Digital&oldchan=7&newchan=&oldcs=WABC&newcs=");
			lines = File.ReadAllLines(csv);
			// The marker line takes index 4 and pushes the rows down, which makes seven lines.
			Assert.Equal("# Don't include new channels (must not delete this line)", lines[4]);
			Assert.Equal("4,WNBC,,,TRUE,Comcast Digital", lines[6]);
			Assert.Equal(7, lines.Length);
		}
	}
}
