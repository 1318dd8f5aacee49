using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Finisar.SQLite;
using WiRNS.Replay;
using WiRNS.Server;

namespace WiRNS
{
	/// <summary>
	/// What the show transfers between units (the IVS plugin, /ivs-IVS*) share with the server:
	/// the shows being received, the headers of a chunk reply and the files a received show
	/// becomes.
	/// </summary>
	public partial class WiRNSMain
	{
		public static string sep = Path.DirectorySeparatorChar.ToString();
		public static bool isWin32NT = Environment.OSVersion.Platform == PlatformID.Win32NT;
		/// <summary>
		/// The headers a unit sends before the chunks of a file (/ivs-IVSGetFileChunk): chunked
		/// for HTTP/1.1, the body up to the close for HTTP/1.0.
		/// </summary>
		public static string HTTP11Header = "HTTP/1.1 200 OK\r\nDate: Thu, 01 Jan 1970 04:36:49 GMT\r\nServer: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\nTransfer-Encoding: chunked\r\n" +
			"Content-Type: text/plain\r\nConnection: close\r\nExpires: Thu, 01 Jan 1970 04:36:49 GMT\r\nLast-Modified: Thu, 01 Jan 1970 04:36:49 GMT\r\nCache-Control: no-cache\r\nPragma: no-cache\r\n\r\n";
		public static string HTTP10Header = "HTTP/1.0 200 OK\r\nDate: Thu, 01 Jan 1970 04:36:49 GMT\r\nServer: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\n" +
			"Content-Type: text/plain\r\nConnection: close\r\nExpires: Thu, 01 Jan 1970 04:36:49 GMT\r\nLast-Modified: Thu, 01 Jan 1970 04:36:49 GMT\r\nCache-Control: no-cache\r\nPragma: no-cache\r\n\r\n";
		/// <summary>
		/// The ShowReceive of each show offered to this server, keyed by its showSent.
		/// </summary>
		public static SortedList currentReceives = new SortedList();
		public static Thread receiveControlThread;
		/// <summary>
		/// Set while file watchers keep the local shows up to date, so that a new show needs no
		/// RefreshWiRNS.
		/// </summary>
		public static bool FileWatcherStarted;

		/// <summary>
		/// True when the IVS plugin is loaded: the server's own unit then sends and receives
		/// shows.
		/// </summary>
		public static bool doIVS
		{
			get
			{
				foreach (string plugin in ReplayNetworkServer.PluginsLoaded)
				{
					if (Path.GetFileName(plugin.Replace('\\', '/')) == "IVS")
						return true;
				}
				return false;
			}
		}

		public static SQLiteConnection OpenDatabase(string path, DatabaseType type)
		{
			return OpenDatabase(false, path, 3, type.ToString());
		}

		/// <summary>
		/// Asks the IVS plugin (/ivs-IVSStartReceiveQueue) to start the receives that are not
		/// paused.
		/// </summary>
		public static void StartReceiveQueue()
		{
			try
			{
				HTTPClient.Get("http://" + config.wirnsip + ":" + config.wirnsport + "/ivs-IVSStartReceiveQueue");
			}
			catch (Exception ex)
			{
				DebugLogger.Log("StartReceiveQueue: " + ex.Message);
			}
		}

		/// <summary>
		/// Waits (up to ten seconds) until no one else has the file open.
		/// </summary>
		public static void CheckFileInUse(string fileName)
		{
			for (int i = 0; i < 50 && File.Exists(fileName); i++)
			{
				try
				{
					new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
					return;
				}
				catch (IOException)
				{
					Thread.Sleep(200);
				}
			}
		}

		/// <summary>
		/// The name with the characters a file name cannot hold made "_".
		/// </summary>
		public static string FixupFilename(string name)
		{
			foreach (char c in "\\/:*?\"<>|")
				name = name.Replace(c, '_');
			return name;
		}

		/// <summary>
		/// Writes the description of a local show (fileName, beside its .mpg): the elements and
		/// attributes that the show pages read back.
		/// </summary>
		public static void WriteShowXML(string fileName, string category, string program, string description, string actors, string guests,
			string producer, string director, string channelID, string episode, string recordDate, string tvRating, string movieRecord,
			string baseFileName, string showID, string recordTime, string programFlag, string mpegType, string quality, int seconds,
			string gopCount, string tuning, string callSign, string stationName, string tmsID, string flags, string suzuki, string channelName)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(fileName.Replace('\\', '/')));
			XmlTextWriter xml = new XmlTextWriter(fileName, Encoding.UTF8);
			xml.Formatting = Formatting.Indented;
			xml.WriteStartDocument();
			xml.WriteStartElement("SHOW_INFO");
			xml.WriteStartElement("REPLAY_CATEGORY");
			xml.WriteAttributeString("NAME", category);
			xml.WriteEndElement();
			xml.WriteStartElement("REPLAY_CHANNEL");
			xml.WriteAttributeString("NAME", channelName);
			xml.WriteAttributeString("ID", channelID);
			xml.WriteEndElement();
			xml.WriteStartElement("REPLAY_SHOW");
			xml.WriteAttributeString("TITLE", program);
			xml.WriteAttributeString("EPISODE", episode);
			xml.WriteAttributeString("MEDIA_TYPE", mpegType);
			xml.WriteAttributeString("SHOW_ID", showID);
			xml.WriteEndElement();
			xml.WriteElementString("EPISODE_SUMMARY", description);
			xml.WriteElementString("ACTORS", actors);
			xml.WriteElementString("GUEST_STARS", guests);
			xml.WriteElementString("PRODUCERS", producer);
			xml.WriteElementString("DIRECTOR", director);
			xml.WriteStartElement("RECORDING_INFO");
			xml.WriteAttributeString("RECORDED_ON", recordDate);
			xml.WriteAttributeString("RECORDED_AT", recordTime);
			xml.WriteAttributeString("RECORD_QUALITY", quality);
			xml.WriteAttributeString("DURATION_IN_SECONDS", seconds.ToString());
			xml.WriteAttributeString("GOP_COUNT", gopCount);
			xml.WriteAttributeString("TV_CHANNEL_NUM", tuning);
			xml.WriteAttributeString("TV_CHANNEL_STATION_ID", callSign);
			xml.WriteAttributeString("TV_CHANNEL_STATION_NAME", stationName);
			xml.WriteAttributeString("TV_CHANNEL_STATION_TMS", tmsID);
			xml.WriteAttributeString("FLAGS", flags);
			xml.WriteAttributeString("SUZUKI", suzuki);
			xml.WriteEndElement();
			xml.WriteStartElement("TV_RATINGS");
			xml.WriteAttributeString("TV_RATING", tvRating);
			xml.WriteAttributeString("PROGRAM_FLAGS", programFlag);
			xml.WriteAttributeString("MOVIE_RECORD", movieRecord);
			xml.WriteEndElement();
			xml.WriteStartElement("LOCAL_SHOW_INFO");
			xml.WriteAttributeString("BASE_FILENAME", baseFileName);
			xml.WriteEndElement();
			xml.WriteEndElement();
			xml.Close();
		}

		/// <summary>
		/// After the shows in the show paths changed: reads the show paths again and refreshes
		/// the units, the server's own among them.
		/// </summary>
		public static void RefreshWiRNS()
		{
			BuildPathList();
			ForceReplayUpdate();
		}
	}
}
