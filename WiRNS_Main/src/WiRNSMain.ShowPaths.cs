using System;
using System.Collections;
using System.IO;
using System.Xml;
using Finisar.SQLite;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// The folders this server keeps shows in (table showPaths, given to units by
	/// replayShowPaths), the shows found there (localfiles in shows.db) and their disks.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// Serial number -> ArrayList of the unit's enabled show paths; "all" holds every one.
		/// </summary>
		public static SortedList ShowPaths = new SortedList();

		public static void BuildPathList()
		{
			SortedList paths = new SortedList();
			paths["all"] = new ArrayList();
			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT a.path, b.serialnumber FROM showPaths AS a LEFT JOIN replayShowPaths AS b ON a.pathkey = b.pathkey WHERE lower(a.enabled) = 'true'";
			SQLiteDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				string path = reader.GetString(0).TrimEnd('\\', '/');
				foreach (string serial in new string[] { "all", reader.GetString(1) })
				{
					if (serial == "")
						continue;
					if (!paths.ContainsKey(serial))
						paths[serial] = new ArrayList();
					if (!((ArrayList)paths[serial]).Contains(path))
						((ArrayList)paths[serial]).Add(path);
				}
			}
			reader.Close();
			conn.Close();
			ShowPaths = paths;
			ScanLocalShows();
		}

		/// <summary>
		/// Fills localfiles afresh with the shows in the show paths: each name.xml (as
		/// WriteShowXML writes it) with its name.mpg beside it, one row a ShowID (the last file
		/// found of two copies of one show).
		/// </summary>
		public static void ScanLocalShows()
		{
			SQLiteConnection conn = OpenDatabase(aPath + @"\shows.db");
			SQLiteTransaction transaction = conn.BeginTransaction();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "DELETE FROM localfiles";
			cmd.ExecuteNonQuery();
			cmd.CommandText = "INSERT OR REPLACE INTO localfiles (ReplayChannelID, ReplayChannelName, EventTime, Seconds, Duration, ShowID, Title, Episode, Description, Actors, Guests, Suzuki, Producer, Director, " +
				"Quality, GOPCount, IndexSize, MpegSize, tuning, tmsID, stationName, stationID, tvRating, programFlag, movieRecord, flags, ReplayCategory, MpegType, FileName, Path) " +
				"VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
			foreach (string path in GetShowPaths())
			{
				if (!Directory.Exists(path))
					continue;
				foreach (string file in Directory.GetFiles(path, "*.xml"))
				{
					string name = file.Substring(0, file.Length - 4);
					if (!File.Exists(name + ".mpg"))
						continue;
					try
					{
						XmlDocument xml = new XmlDocument();
						xml.Load(file);
						int seconds = Convert.ToInt32(ShowNumber(xml, "RECORDING_INFO", "DURATION_IN_SECONDS"));
						DateTime recorded = DateTime.ParseExact(ShowValue(xml, "RECORDING_INFO", "RECORDED_ON") + " " + ShowValue(xml, "RECORDING_INFO", "RECORDED_AT"), "yyyy/MM/dd HH:mm", null);
						long indexSize = File.Exists(name + ".ndx") ? new FileInfo(name + ".ndx").Length : 0;
						SetSqlParameters(cmd, ShowNumber(xml, "REPLAY_CHANNEL", "ID"), ShowValue(xml, "REPLAY_CHANNEL", "NAME"), UnixTime(recorded.ToUniversalTime()), seconds, seconds / 60,
							ShowValue(xml, "REPLAY_SHOW", "SHOW_ID"), ShowValue(xml, "REPLAY_SHOW", "TITLE"), ShowValue(xml, "REPLAY_SHOW", "EPISODE"), ShowValue(xml, "EPISODE_SUMMARY", null),
							ShowValue(xml, "ACTORS", null), ShowValue(xml, "GUEST_STARS", null), ShowValue(xml, "RECORDING_INFO", "SUZUKI"), ShowValue(xml, "PRODUCERS", null), ShowValue(xml, "DIRECTOR", null),
							ShowValue(xml, "RECORDING_INFO", "RECORD_QUALITY"), ShowNumber(xml, "RECORDING_INFO", "GOP_COUNT"), indexSize, new FileInfo(name + ".mpg").Length,
							ShowNumber(xml, "RECORDING_INFO", "TV_CHANNEL_NUM"), ShowNumber(xml, "RECORDING_INFO", "TV_CHANNEL_STATION_TMS"), ShowValue(xml, "RECORDING_INFO", "TV_CHANNEL_STATION_NAME"),
							ShowValue(xml, "RECORDING_INFO", "TV_CHANNEL_STATION_ID"), ShowNumber(xml, "TV_RATINGS", "TV_RATING"), ShowValue(xml, "TV_RATINGS", "PROGRAM_FLAGS"),
							ShowValue(xml, "TV_RATINGS", "MOVIE_RECORD"), ShowNumber(xml, "RECORDING_INFO", "FLAGS"), ShowValue(xml, "REPLAY_CATEGORY", "NAME"), ShowValue(xml, "REPLAY_SHOW", "MEDIA_TYPE"),
							Path.GetFileName(name.Replace('\\', '/')), path);
						cmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						DebugLogger.Log("ScanLocalShows: " + file + ": " + ex.Message);
					}
				}
			}
			transaction.Commit();
			conn.Close();
		}

		/// <summary>
		/// The attribute of a show description's element, or the element's text when attribute
		/// is null; "" when missing.
		/// </summary>
		private static string ShowValue(XmlDocument xml, string element, string attribute)
		{
			XmlElement node = (XmlElement)xml.DocumentElement.SelectSingleNode(element);
			if (node == null)
				return "";
			return (attribute == null) ? node.InnerText : node.GetAttribute(attribute);
		}

		/// <summary>
		/// A number of a show description, 0 when empty.
		/// </summary>
		private static string ShowNumber(XmlDocument xml, string element, string attribute)
		{
			string value = ShowValue(xml, element, attribute);
			return (value == "") ? "0" : value;
		}

		public static string[] GetShowPaths()
		{
			return (string[])((ArrayList)ShowPaths["all"]).ToArray(typeof(string));
		}

		/// <summary>
		/// [0, i]: the show paths that are there; [1, i]: a line for each one that is not.
		/// </summary>
		public static string[,] GetAllShowPaths()
		{
			string[] paths = GetShowPaths();
			string[,] result = new string[2, paths.Length];
			for (int i = 0; i < paths.Length; i++)
			{
				if (Directory.Exists(paths[i]))
					result[0, i] = paths[i];
				else
					result[1, i] = "Show path not found: " + paths[i];
			}
			return result;
		}

		/// <summary>
		/// The local show's file, folder and name without extension, or "".
		/// </summary>
		public static string GetRealFileName(string showID)
		{
			string[] show = GetLocalShow(showID);
			return (show == null) ? "" : show[0].TrimEnd('\\', '/') + @"\" + show[1];
		}

		/// <summary>
		/// "Title: Episode" of a local show, or "".
		/// </summary>
		public static string GetShowName(string showID)
		{
			string[] show = GetLocalShow(showID);
			if (show == null)
				return "";
			return (show[3] == "") ? show[2] : show[2] + ": " + show[3];
		}

		private static string[] GetLocalShow(string showID)
		{
			string[] show = null;
			SQLiteConnection conn = OpenDatabase(aPath + @"\shows.db");
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT Path, FileName, Title, Episode FROM localfiles WHERE ShowID = ?";
			SetSqlParameters(cmd, showID);
			SQLiteDataReader reader = cmd.ExecuteReader();
			if (reader.Read())
				show = new string[] { reader.GetString(0), sqlUnEscape(reader.GetString(1)), sqlUnEscape(reader.GetString(2)), sqlUnEscape(reader.GetString(3)) };
			reader.Close();
			conn.Close();
			return show;
		}

		/// <summary>
		/// The disk (mounted file system) that holds path, or null.
		/// </summary>
		private static DriveInfo GetDrive(string path)
		{
			DriveInfo found = null;
			string full = Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				string root = drive.RootDirectory.FullName;
				if (drive.IsReady && full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && (found == null || root.Length > found.RootDirectory.FullName.Length))
					found = drive;
			}
			return found;
		}

		/// <summary>
		/// The name of path's disk ("C" for C:\), or null.
		/// </summary>
		public static string getPathDrive(string path)
		{
			DriveInfo drive = GetDrive(path);
			return (drive == null) ? null : drive.Name.TrimEnd('\\', ':');
		}

		/// <summary>
		/// free: the bytes free on path's disk. Returns the disk's name.
		/// </summary>
		public static string getDiskAvail(string path, out UInt64 free)
		{
			DriveInfo drive = GetDrive(path);
			free = (drive == null) ? 0 : (ulong)drive.AvailableFreeSpace;
			return (drive == null) ? "" : drive.Name.TrimEnd('\\', ':');
		}

		public static void getDiskSize(string path, ref ulong size, ref ulong inUse)
		{
			DriveInfo drive = GetDrive(path);
			if (drive != null)
			{
				size = (ulong)drive.TotalSize;
				inUse = (ulong)(drive.TotalSize - drive.TotalFreeSpace);
			}
		}

		/// <summary>
		/// The bytes a unit sets aside for minutes of recording at a quality (0 high, 1 medium,
		/// 2 standard).
		/// </summary>
		public static long getSpaceAllocated(int minutes, int quality)
		{
			long[] bytesPerMinute = { 56250000, 27000000, 15000000 };
			return minutes * bytesPerMinute[(quality >= 0 && quality <= 2) ? quality : 2];
		}

		/// <summary>
		/// The first show path of the unit at ip (else any show path) with bytesNeeded free, or
		/// "NOT_ENUF_SPACE" when none has.
		/// </summary>
		public static string GetAvailPath(UInt64 bytesNeeded, string ip)
		{
			ReplayType replay = FindReplay(ip);
			ArrayList paths = (replay == null) ? null : (ArrayList)ShowPaths[replay.serial];
			if (paths == null || paths.Count == 0)
				paths = (ArrayList)ShowPaths["all"];
			foreach (string path in paths)
			{
				ulong free;
				getDiskAvail(path, out free);
				if (free >= bytesNeeded)
					return path;
			}
			return "NOT_ENUF_SPACE";
		}
	}
}
