using System;
using System.IO;
using System.Text;
using System.Threading;
using WiRNS;
using WiRNS.Replay;
using WiRNS.Stubs;
using Xunit;

namespace WiRNS.Tests
{
	/// <summary>
	/// The show transfers (/ivs-IVS*) between the server's own unit and the other units: the
	/// unit info and the show chunks it gives, and the shows offered to it, which it fetches from
	/// the sending box (the DVR box stand-in) into its show path.
	/// </summary>
	[Collection("server")]
	public class IVSTests : IDisposable
	{
		private const string HomeIsn = "00004-00009-00001";
		/// <summary>
		/// The text every chunk reply starts with. The second request in the chunk test also gets
		/// exactly this text, with no data after it.
		/// </summary>
		private const string Start = "#####REPLAY_CHUNK_START#####4194304#####0\r\n";
		private const string End = "#####REPLAY_CHUNK_END#####\r\n";
		private ServerFixture server;
		private string shows;

		public IVSTests(ServerFixture server)
		{
			this.server = server;
			// The folder sits beside the data file and is emptied first, so the file-count
			// assertions see only what one test wrote.
			shows = Path.Combine(Path.GetDirectoryName(server.DataPath), "ivs-shows");
			if (Directory.Exists(shows))
				Directory.Delete(shows, true);
			Directory.CreateDirectory(shows);
			// Clearing the tables leaves Home as the only unit until a test adds Zed or Den.
			GuideUpdateTests.Sql("DELETE FROM replays; DELETE FROM showPaths; DELETE FROM replayShowPaths");
			GuideUpdateTests.Sql("INSERT INTO showPaths VALUES (1, ?, 'true')", shows);
			GuideUpdateTests.Sql("INSERT INTO replayShowPaths VALUES ('RTV5998HOME', 1, 'guide')");
			GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, isn, port, ivsNickname, includeReceived, enabled) VALUES ('Home', 'RTV5998HOME', '127.0.0.1', 4998, ?, '7800', 'Home', 'true', 'true')", HomeIsn);
			Ivs("DELETE FROM ivsxfer; DELETE FROM IVSShow");
			ServerFixture.SetConfig("serialNumber", "RTV5998HOME");
			ServerFixture.SetConfig("IVSTracker", "true");
			ServerFixture.SetConfig("NeedRealReplay", "false");
			// A restart is needed for the server to pick up the new rows and config values.
			server.Restart();
		}

		public void Dispose()
		{
			ServerFixture.SetConfig("serialNumber", "");
			ServerFixture.SetConfig("IVSTracker", "false");
			ServerFixture.SetConfig("NeedRealReplay", "true");
			GuideUpdateTests.Sql("DELETE FROM replays; DELETE FROM showPaths; DELETE FROM replayShowPaths");
		}

		internal static void Ivs(string sql)
		{
			// The transfer tables live in a separate database file under aPath, not in the one
			// GuideUpdateTests.Sql uses by default.
			GuideUpdateTests.Sql(WiRNSMain.OpenDatabase(WiRNSMain.aPath + @"\ivsxfer.db"), sql);
		}

		internal static string[] IvsRows(string sql)
		{
			return GuideUpdateTests.Rows(WiRNSMain.OpenDatabase(WiRNSMain.aPath + @"\ivsxfer.db"), sql);
		}

		private static string Request(string path)
		{
			return ServerFixture.Send(WiRNSMain.config.wirnsportnum, "GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
		}

		/// <summary>
		/// The body of a chunked reply.
		/// </summary>
		private static string Dechunk(string reply)
		{
			// Each chunk is a hex length line, that many bytes, then CRLF; a zero length ends the
			// body, and anything after it is ignored.
			string body = ServerFixture.Body(reply);
			StringBuilder result = new StringBuilder();
			int at = 0;
			while (true)
			{
				int end = body.IndexOf("\r\n", at);
				int length = Convert.ToInt32(body.Substring(at, end - at), 16);
				if (length == 0)
					return result.ToString();
				result.Append(body, end + 2, length);
				// This skips the length line, the data and its CRLF. For example, with
				// "5\r\nhello\r\n0\r\n": end=1, length=5, "hello" is appended, at=1+2+5+2=10, and
				// the next length, 0, returns.
				at = end + 2 + length + 2;
			}
		}

		/// <summary>
		/// Bytes 0-255 over and over.
		/// </summary>
		private static byte[] Content(int length)
		{
			byte[] content = new byte[length];
			for (int i = 0; i < length; i++)
				content[i] = (byte)i;
			return content;
		}

		[Fact]
		public void UnitInfoNamesTheServersOwnUnit()
		{
			Assert.Equal("<?xml version='1.0' encoding='UTF-8'?>\n<UnitInfo isn=\"" + HomeIsn + "\" nickname=\"Home\" />\n", ServerFixture.Body(Request("/ivs-IVSGetUnitInfo")));
		}

		[Fact]
		public void APeerGetsALocalShowInChunksUntilItsSendIsDenied()
		{
			byte[] mpg = Content(100000);
			ReplayTests.LocalShow(shows, "nova", ReplayTests.showTime, "", "Nova", "Black Holes", "About black holes", "High", 3600, "1001", mpg);
			// A unit elsewhere, listed after Home, is not the one that sends.
			GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, port, enabled) VALUES ('Zed', 'RTV5040ZED', '127.0.0.2:1', 5040, '1', 'true')");
			server.Restart();
			string chunk = "/ivs-IVSGetFileChunk?isn=" + HomeIsn + "&chunksize=4194304&filepath=/name/mpeg/" + ReplayTests.showTime + ".mpg&start=";

			string reply = Request(chunk + "0");
			Assert.StartsWith("HTTP/1.1 200 OK", reply);
			Assert.Equal(Start + Encoding.Default.GetString(mpg) + End, Dechunk(reply));
			// A start past the 100000-byte file gets the start marker alone, with no data and no
			// end marker.
			Assert.Equal(Start, Dechunk(Request(chunk + "4194304")));
			// The transfer is written once the reply has gone.
			for (int i = 0; i < 50 && IvsRows("SELECT showid FROM ivsxfer WHERE MPGBytes = '100000'").Length == 0; i++)
				Thread.Sleep(100);
			// Rows come back as column values joined by '|'.
			Assert.Equal(new string[] { "Nova|Black Holes|Send|127.0.0.1|127.0.0.1|100000|False" }, IvsRows("SELECT showTitle, showEpisode, Action, ReplayIP, RecipientIP, MPGBytes, Denied FROM ivsxfer"));
			// The tracker shows a title and a peer's nickname with markup or braces as text.
			Ivs("UPDATE ivsxfer SET showTitle = 'Nova <Live> {x}', RecipientNickName = 'Bob <Home>'");
			string tracker = ServerFixture.Get("/manage/DoIVSTracker");
			Assert.Contains(">Nova &lt;Live&gt; {x}</A>", tracker);
			Assert.Contains("Bob &lt;Home&gt;", tracker);

			// The request names a file that does not exist.
			Assert.Contains("2001 File Not Found", Request(chunk.Replace(ReplayTests.showTime + ".mpg", "1.mpg") + "0"));
			Ivs("UPDATE ivsxfer SET Denied = 'True'");
			// Once the row is marked Denied, the existing file is refused too, and the error text
			// is the whole body.
			Assert.EndsWith("\r\n\r\n2001 File Not Found", Request(chunk + "0"));

			// Asked without an ISN, the show is sent by the server's own unit too.
			Ivs("DELETE FROM ivsxfer");
			Assert.Equal(Start + Encoding.Default.GetString(mpg) + End, Dechunk(Request(chunk.Replace("isn=" + HomeIsn + "&", "") + "0")));
			for (int i = 0; i < 50 && IvsRows("SELECT showid FROM ivsxfer").Length == 0; i++)
				Thread.Sleep(100);
			Assert.Equal(new string[] { "127.0.0.1" }, IvsRows("SELECT DISTINCT ReplayIP FROM ivsxfer"));
		}

		/// <summary>
		/// A box's offer of a show (/ivs-IVSSendNotification, its data the show's record in hex),
		/// recipient this server's unit.
		/// </summary>
		private static string Offer(string boxIsn, int showid, long ndxSize, long mpgSize)
		{
			// The buffer is 78 header bytes plus a 444-byte show record. The record starts at 78,
			// and its last field (mpgSize) ends at 78+436+8 = 522.
			byte[] data = new byte[78 + 444];
			Encoding.Default.GetBytes(HomeIsn).CopyTo(data, 20);
			Encoding.Default.GetBytes("Den").CopyTo(data, 46);
			string[] isn = boxIsn.Split('-');
			for (int i = 0; i < 3; i++)
				Put(data, 67 + 2 * i, Convert.ToInt64(isn[i]), 2);
			Put(data, 78 + 4, showid, 4);
			Put(data, 78 + 108, 1, 4);
			Encoding.Default.GetBytes("KQED").CopyTo(data, 78 + 44);
			string[] texts = { "Nova", "Black Holes", "About black holes" };
			int at = 226;
			// Eight text slots: each slot's length byte sits at 218+i, and the texts are packed
			// one after another from 226.
			for (int i = 0; i < 8; i++)
			{
				string text = (i < texts.Length) ? texts[i] : "";
				// The length counts one extra byte, a zero left by the new array, so an empty text
				// still takes one byte.
				data[218 + i] = (byte)(text.Length + 1);
				Encoding.Default.GetBytes(text).CopyTo(data, at);
				at += text.Length + 1;
			}
			Put(data, 78 + 392, 3600, 4);
			Put(data, 78 + 428, ndxSize, 8);
			Put(data, 78 + 436, mpgSize, 8);
			string hex = ReplayCrypt.ByteArrayToHexString(data);
			// size is the hex string's length, twice the byte count: 1044.
			return "/ivs-IVSSendNotification?isn=" + boxIsn + "&size=" + hex.Length + "&data=" + hex;
		}

		private static void Put(byte[] data, int offset, long value, int length)
		{
			// This writes big-endian, last byte first, shifting as it goes. For example, Put(d, 0,
			// 0x0102, 2) gives d[0]=1, d[1]=2.
			for (int i = length - 1; i >= 0; i--, value >>= 8)
				data[offset + i] = (byte)value;
		}

		/// <summary>
		/// The order matches the files array given to Box and the received file names.
		/// </summary>
		private static string[] extensions = { ".mpg", ".ndx", ".evt" };

		/// <summary>
		/// The box Den (ISN 00004-00001-00007) with a show's files at ReplayTests.showTime.
		/// </summary>
		private DvrBoxServer Box(byte[][] files)
		{
			string folder = Path.Combine(Path.GetDirectoryName(server.DataPath), "ivs-box");
			Directory.CreateDirectory(Path.Combine(folder, "Video"));
			File.WriteAllText(Path.Combine(folder, "unit.txt"), "name=Den\nmodel=5040\nserial=RTV5040DEN\nisn=00004-00001-00007\nnickname=Den\n");
			for (int i = 0; i < files.Length; i++)
				File.WriteAllBytes(Path.Combine(folder, "Video", ReplayTests.showTime + extensions[i]), files[i]);
			return new DvrBoxServer(folder, ServerFixture.FreePort());
		}

		/// <summary>
		/// A peer's request for a show of a box on this server's network reaches the server
		/// through the IVSMagic forwarder, which names the box's address; the server passes on
		/// the box's reply.
		/// </summary>
		[Fact]
		public void ABoxsShowIsRelayedToThePeerAskingThroughIVSMagic()
		{
			byte[] mpg = Content(100000);
			DvrBoxServer box = Box(new byte[][] { mpg });
			try
			{
				GuideUpdateTests.Sql("INSERT INTO replays (name, serialnumber, ipaddress, type, isn, port, ivsNickname, enabled) VALUES ('Den', 'RTV5040DEN', ?, 5040, '00004-00001-00007', ?, 'Den', 'true')", "127.0.0.1:" + box.Port, box.Port);
				server.Restart();
				// The request carries the forwarder headers and no Host line; X-Dest-Addr gives
				// the box's address.
				string reply = ServerFixture.Send(WiRNSMain.config.wirnsportnum, "GET /ivs-IVSGetFileChunk?isn=00004-00001-00007&start=0&chunksize=4194304&filepath=/name/mpeg/" + ReplayTests.showTime +
					".mpg HTTP/1.1\r\nX-User-Agent: ivsmagic\r\nX-Dest-Addr: 127.0.0.1:" + box.Port + "\r\n\r\n");

				// A relayed reply is HTTP/1.0 with an unchunked body, unlike the server's own
				// replies.
				Assert.StartsWith("HTTP/1.0 200 OK", reply);
				Assert.Equal(Start + Encoding.Default.GetString(mpg) + End, ServerFixture.Body(reply));
				for (int i = 0; i < 50 && IvsRows("SELECT showid FROM ivsxfer WHERE MPGSize = '100000'").Length == 0; i++)
					Thread.Sleep(100);
				Assert.Equal(new string[] { "Send|127.0.0.1:" + box.Port + "|127.0.0.1|100000" }, IvsRows("SELECT Action, ReplayIP, RecipientIP, MPGSize FROM ivsxfer"));
			}
			finally
			{
				box.Stop();
			}
		}

		[Fact]
		public void AnOfferedShowIsFetchedFromTheSendingBoxOnceAccepted()
		{
			// The .mpg is 1000 bytes over one 4194304-byte chunk, so fetching it takes more than
			// one chunk request.
			byte[][] files = { Content(4194304 + 1000), Content(3000), Content(50) };
			DvrBoxServer box = Box(files);
			RddnsServer directory = new RddnsServer(ServerFixture.FreePort());
			try
			{
				WiRNSMain.config.rddns_production = WiRNSMain.config.rddns_rns = "127.0.0.1:" + directory.Port;
				RDDNS.RDDNSUpdate2("00004-00001-00007|" + box.Port + "|127.0.0.1", false, WiRNSMain.config.rddns_production);

				// The offer is accepted with 0x00000000, but the receive starts paused, so nothing
				// is fetched yet.
				Assert.Equal("0x00000000", Dechunk(Request(Offer("00004-00001-00007", ReplayTests.showTime, files[1].Length, files[0].Length))));
				Assert.Equal(new string[] { "Nova|Black Holes|00004-00001-00007|Den" }, IvsRows("SELECT program, episode, ISN, NickName FROM IVSShow"));
				Assert.Equal(new string[] { "Receive|True|127.0.0.1|" + box.Port + "|127.0.0.1|" + HomeIsn }, IvsRows("SELECT Action, Paused, ReplayIP, ReplayPort, RecipientIP, RecipientRealISN FROM ivsxfer"));
				Assert.Empty(Directory.GetFileSystemEntries(shows));

				((ShowReceive)WiRNSMain.currentReceives.GetByIndex(0)).paused = false;
				WiRNSMain.StartReceiveQueue();
				for (int i = 0; i < 300 && IvsRows("SELECT showid FROM IVSShow").Length > 0; i++)
					Thread.Sleep(100);

				for (int i = 0; i < files.Length; i++)
					Assert.Equal(files[i], File.ReadAllBytes(Path.Combine(shows, "Nova - Black Holes" + extensions[i])));
				Assert.Contains("TITLE=\"Nova\" EPISODE=\"Black Holes\"", File.ReadAllText(Path.Combine(shows, "Nova - Black Holes.xml")));
				// That is three show files plus the .xml.
				Assert.Equal(4, Directory.GetFileSystemEntries(shows).Length);
				Assert.Equal(new string[] { "Receive|100|Complete|" + files[0].Length }, IvsRows("SELECT Action, Percent, EstCompletion, MPGBytes FROM ivsxfer"));
				Assert.Empty(WiRNSMain.currentReceives);
			}
			finally
			{
				box.Stop();
				directory.Stop();
				// This waits up to 10 s while IsReplayUpdating reports true.
				for (int i = 0; i < 100 && WiRNSMain.IsReplayUpdating(); i++)
					Thread.Sleep(100);
			}
		}
	}
}
