using System;
using System.Collections;
using System.Data;
using System.Net;
using System.Threading;
using Finisar.SQLite;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// The units (rows of table replays) held as ReplayType objects while the server runs.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// The units keyed by name.
		/// </summary>
		public class Replays : SortedList
		{
		}

		public static Replays replays = new Replays();
		/// <summary>
		/// ArrayList of the photos (full names, /Photo/...) on each unit, keyed by the unit's IP.
		/// </summary>
		public static SortedList ReplayPhotos = new SortedList();
		public static bool doPhotoGuide = true;
		/// <summary>
		/// Bytes of /Photo space a unit needs before its photo list is read.
		/// </summary>
		public static long photoPartitionSize;
		/// <summary>
		/// Set once a unit shows itself to be a real recorder (or NeedRealReplay is off).
		/// </summary>
		public static bool HaveRealReplay;
		public static bool IsIVSLoaded;
		/// <summary>
		/// The colours a unit is shown in; a new unit takes the next one.
		/// </summary>
		public static string[] colors = { "blue", "red", "green", "purple", "orange", "yellow" };
		/// <summary>
		/// The to-do's conflict checks match shows by their listings (title, subtitle,
		/// description) rather than by program id.
		/// </summary>
		public static bool getXML = true;
		public static NetConnectTimer myNetConnectTimer;
		private static Thread replayUpdateThread;
		private static Thread autoAddthread;

		/// <summary>
		/// The header this server sends with its calls to a unit and its answers to one.
		/// </summary>
		public static string XUserAgent
		{
			get { return "X-Host-Addr: " + config.wirnsip + "\r\n"; }
		}

		/// <summary>
		/// Reads every row of table replays into a ReplayType (whose constructor refreshes the
		/// unit from its box), then saves each enabled unit's recordings (table replayguide,
		/// aPath\serial\guide.xml).
		/// </summary>
		public static void RefreshReplays()
		{
			ArrayList rows = new ArrayList();
			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT name, ipaddress, type, color, lineup1, lineup2, lineup3, serialnumber, isn, port, ivsNickname, lastNetConnect, " +
				"proxyGuide, doPoopli, doIVSBase, includeReceived, doJIT, IVSIntercept, RemoteReplay, quality, keep, guaranteed, category, doPhotoGuide, enabled, unit FROM replays";
			SQLiteDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				object[] row = new object[26];
				for (int i = 0; i < row.Length; i++)
					row[i] = reader.GetString(i);
				rows.Add(row);
			}
			reader.Close();
			conn.Close();

			Replays list = new Replays();
			foreach (object[] row in rows)
			{
				string name = (string)row[0];
				try
				{
					list[name] = new ReplayType(name, (string)row[1], Convert.ToInt32(row[2]), (string)row[3], (string)row[4], (string)row[5],
						(string)row[6], (string)row[7], (string)row[8], (string)row[9], (string)row[10], (string)row[11],
						IsTrue(row[12]), IsTrue(row[13]), IsTrue(row[14]), IsTrue(row[15]), IsTrue(row[16]), IsTrue(row[17]),
						IsTrue(row[18]), Convert.ToInt32(row[19]), Convert.ToInt32(row[20]), Convert.ToInt64(row[21]), (string)row[22],
						IsTrue(row[23]), IsTrue(row[24]), Convert.ToInt32(row[25]));
				}
				catch (Exception e)
				{
					WiRNSLogger.Log("Could not load Replay " + name);
					DebugLogger.Log("RefreshReplays: " + e);
				}
			}
			replays = list;
			for (int i = 0; i < list.Count; i++)
			{
				ReplayType replay = (ReplayType)list.GetByIndex(i);
				if (replay.enabled)
					new Replay.ReplayGuide(replay.name, replay.serial).SaveGuideAsXML();
			}
		}

		private static bool IsTrue(object text)
		{
			return ((string)text).ToLower() == "true";
		}

		public static void ForceReplayUpdate()
		{
			ForceReplayUpdate(false);
		}

		/// <summary>
		/// Refreshes the units in the background; the status goes back to IDLE afterwards unless
		/// noIdle.
		/// </summary>
		public static void ForceReplayUpdate(bool noIdle)
		{
			if (IsReplayUpdating())
				return;
			replayUpdateThread = new Thread(delegate()
			{
				SetStatus("Refreshing Replays", false);
				RefreshReplays();
				if (!noIdle)
					SetStatus("IDLE", false);
			});
			replayUpdateThread.IsBackground = true;
			replayUpdateThread.Start();
		}

		/// <summary>
		/// True while a refresh of the units or a discovery runs.
		/// </summary>
		public static bool IsReplayUpdating()
		{
			return (replayUpdateThread != null && replayUpdateThread.IsAlive) || (autoAddthread != null && autoAddthread.IsAlive);
		}

		/// <summary>
		/// The unit of that name, serial number, IP or ISN, or null.
		/// </summary>
		public static ReplayType FindReplay(string replay)
		{
			Replays list = replays;
			if (replay == null)
				return null;
			if (list.ContainsKey(replay))
				return (ReplayType)list[replay];
			for (int i = 0; i < list.Count; i++)
			{
				ReplayType r = (ReplayType)list.GetByIndex(i);
				if (String.Compare(r.serial, replay, true) == 0 || r.ip == replay || (r.isn != "" && r.isn == replay))
					return r;
			}
			return null;
		}

		public static bool hasGuide(ReplayType replay)
		{
			return replay.hasGuide;
		}

		/// <summary>
		/// True when the unit at ip ("host" or "host:port") takes a connection.
		/// </summary>
		public static bool IsReplayAlive(string ip)
		{
			return HTTPClient.hostIsReachable(ip);
		}

		/// <summary>
		/// The show ids (start times) the unit at ip is recording now, from its recordings in
		/// table replayguide.
		/// </summary>
		public static string[] IsReplayBusy(string ip)
		{
			ReplayType replay = FindReplay(ip);
			if (replay == null)
				return new string[0];
			SQLiteConnection conn = OpenDatabase();
			string[] busy = IsReplayBusy(replay, conn);
			conn.Close();
			return busy;
		}

		public static string[] IsReplayBusy(ReplayType replay, SQLiteConnection conn)
		{
			ArrayList busy = new ArrayList();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT showid FROM replayguide WHERE serialnumber = ? AND showid + duration * 60 > ? AND showid <= ?";
			int now = UnixTime(DateTime.UtcNow);
			SetSqlParameters(cmd, replay.serial, now, now);
			IDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
				busy.Add(reader.GetString(0));
			reader.Close();
			return (string[])busy.ToArray(typeof(string));
		}

		/// <summary>
		/// True for an IPv4 address, alone or as "address:port".
		/// </summary>
		public static bool IsValidIP(string ip)
		{
			if (ip == null)
				return false;
			string[] parts = ip.Split(':');
			IPAddress address;
			int port;
			return parts.Length <= 2 && parts[0].Split('.').Length == 4 && IPAddress.TryParse(parts[0], out address)
				&& (parts.Length == 1 || Int32.TryParse(parts[1], out port));
		}
	}
}
