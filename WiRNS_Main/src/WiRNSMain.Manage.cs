using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Finisar.SQLite;
using WiRNS.Server;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// What the admin pages read of the running server and the restarts, timers and log rotation
	/// they ask of it.
	/// </summary>
	public partial class WiRNSMain
	{
		public static string wirnsVersion = typeof(WiRNSMain).Assembly.GetName().Version.ToString();
		public static string runMode = "application";
		/// <summary>
		/// A feed plugin (Plugins\RSS.NET*.dll) is there.
		/// </summary>
		public static bool doRSS;
		/// <summary>
		/// Pages ask for a login: configuration\DoLogin.
		/// </summary>
		public static bool doSecurity;
		public static bool VLCInstalled;
		public static bool isDownloading;
		public static int JITCount;
		/// <summary>
		/// When the unit directory was last asked for this server's status (seconds since 1970,
		/// 0 for never), and the answer ("up" or "down").
		/// </summary>
		public static int lastRDDNSstatus;
		public static string currentRDDNSStatus = "down";
		public static System.Timers.Timer downloadTimer;
		public static System.Timers.Timer todoTimer;
		private static System.Timers.Timer updateTimer;

		/// <summary>
		/// A guide update or a unit refresh is running.
		/// </summary>
		public static bool wirnsBusy
		{
			get { return IsGuideUpdating() || IsReplayUpdating(); }
		}

		/// <summary>
		/// The units' ISNs this server knows (table isn).
		/// </summary>
		public static int ISNCount
		{
			get
			{
				SQLiteConnection conn = OpenDatabase();
				SQLiteCommand cmd = conn.CreateCommand();
				cmd.CommandText = "SELECT COUNT(*) FROM isn";
				SQLiteDataReader reader = cmd.ExecuteReader();
				reader.Read();
				int count = reader.GetInt32(0);
				reader.Close();
				conn.Close();
				return count;
			}
		}

		/// <summary>
		/// A unit's name as it may stand in SQL text and in a link: without quotes.
		/// </summary>
		public static string fixupNames(string name)
		{
			return name.Replace("'", "").Replace("\"", "");
		}

		public static void SetSecurity()
		{
			RegistryKey configKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			doSecurity = Convert.ToBoolean((string)configKey.GetValue("DoLogin", "false"));
			configKey.Close();
		}

		/// <summary>
		/// Which optional plugins are there, read at the start.
		/// </summary>
		private static void FindPlugins()
		{
			string plugins = Path.GetDirectoryName(typeof(WiRNSMain).Assembly.Location) + @"\Plugins";
			doRSS = Directory.Exists(plugins) && Directory.GetFiles(plugins, "RSS.NET*.dll").Length > 0;
		}

		/// <summary>
		/// Restarts the whole server, after the reply that asked for it has gone.
		/// </summary>
		public static void RestartWirns()
		{
			string dataPath = aPath;
			Later(delegate { Stop(); Start(dataPath); });
		}

		public static void RestartServers()
		{
			Later(delegate { RestartMain(); RestartIsp(); });
		}

		public static void RestartWirnsServer()
		{
			Later(RestartMain);
		}

		public static void RestartConfigServer()
		{
			Later(delegate
			{
				configServer.Stop();
				configServer = new ReplayNetworkServer("127.0.0.1", 8923, false, Path.DirectorySeparatorChar.ToString());
				configServer.Start();
			});
		}

		private static void RestartMain()
		{
			if (wirnsServer != null)
				wirnsServer.Stop();
			wirnsServer = null;
			if (config.configured)
			{
				wirnsServer = new ReplayNetworkServer(config.wirnsip, config.wirnsportnum, true, Path.DirectorySeparatorChar.ToString());
				wirnsServer.Start();
			}
		}

		private static void RestartIsp()
		{
			if (ispServer != null)
				ispServer.Stop();
			ispServer = null;
			if (config.configured && config.ispportnum > 0)
			{
				ispServer = new ReplayNetworkServer(config.wirnsip, config.ispportnum, false, Path.DirectorySeparatorChar.ToString());
				ispServer.Start();
			}
		}

		private static void Later(ThreadStart work)
		{
			Thread later = new Thread(delegate() { Thread.Sleep(1000); work(); });
			later.IsBackground = true;
			later.Start();
		}

		/// <summary>
		/// Moves wirns.log and wirns.debug.log aside as wirns.log.MM.dd.yyyy_HH-mm-ss.txt and
		/// wirns.debug.log.(same).txt, keeping config.logLimit of each, and starts new ones.
		/// </summary>
		public static void RotateLog()
		{
			string stamp = DateTime.Now.ToString("MM.dd.yyyy_HH-mm-ss");
			WiRNSLogger.Close();
			DebugLogger.Close();
			foreach (string log in new string[] { "wirns.log", "wirns.debug.log" })
			{
				if (File.Exists(aPath + @"\" + log))
					File.Move(aPath + @"\" + log, aPath + @"\" + log + "." + stamp + ".txt");
				string[] backups = Directory.GetFiles(aPath, log + ".*.txt");
				Array.Sort(backups, delegate(string a, string b) { return File.GetLastWriteTime(a).CompareTo(File.GetLastWriteTime(b)); });
				for (int i = 0; i < backups.Length - config.logLimit; i++)
					File.Delete(backups[i]);
			}
			WiRNSLogger = new Logger.FileLogger();
			DebugLogger = new Logger.FileLogger(aPath + @"\wirns.debug.log", false, true, debugMode);
			WiRNSLogger.Log("Log rotated.");
		}


		/// <summary>
		/// At configuration\DownloadTimer ("HH:mm") downloads the shows queued for later (table
		/// downloadshows), one at a time, through the show page's own download and dequeue; a timer
		/// set before is stopped, so one timer runs the queue.
		/// </summary>
		public static void StartDownloadTimer()
		{
			if (downloadTimer != null)
				downloadTimer.Stop();
			RegistryKey configKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			downloadTimer = TimerAt((string)configKey.GetValue("DownloadTimer", "01:00"));
			configKey.Close();
			downloadTimer.AutoReset = false;
			downloadTimer.Elapsed += delegate { DownloadLater(); };
			downloadTimer.Start();
		}

		/// <summary>
		/// A timer whose first interval ends at the next time of day "HH:mm" (today's, or else
		/// tomorrow's).
		/// </summary>
		private static System.Timers.Timer TimerAt(string time)
		{
			DateTime at = DateTime.Today + TimeSpan.Parse(time);
			if (at <= DateTime.Now)
				at = at.AddDays(1);
			return new System.Timers.Timer((at - DateTime.Now).TotalMilliseconds);
		}

		private static void DownloadLater()
		{
			// The timer has run: a show queued meanwhile sets the next one.
			downloadTimer = null;
			ArrayList shows = new ArrayList();
			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT replay, showid, program FROM downloadshows";
			SQLiteDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				ReplayType replay = FindReplay(reader.GetString(0));
				shows.Add("program=" + EncodeHex(sqlUnEscape(reader.GetString(2))) + "&showID=" + reader.GetString(1) + "&replayIP=" + reader.GetString(0)
					+ "&replay=" + ((replay == null) ? "" : Uri.EscapeDataString(replay.name)));
			}
			reader.Close();
			conn.Close();
			string page = "http://" + config.wirnsip + ":" + config.wirnsportnum + "/manage/ManageReplayShow?";
			foreach (string show in shows)
			{
				HTTPClient.Get(page + show + "&action=0&submit=Submit");
				while (FileStuff.IsFileDownloading())
					Thread.Sleep(1000);
				HTTPClient.Get(page + show + "&action=-1&submit=Submit");
			}
		}

		/// <summary>
		/// Runs the monitor's update check (WiRNSMon.exe beside WiRNS_Main.dll), shown or quiet.
		/// </summary>
		public static void CheckForUpdates(bool show)
		{
			Process.Start(Path.Combine(Path.GetDirectoryName(typeof(WiRNSMain).Assembly.Location), "WiRNSMon.exe"), show ? "update" : "updatequiet");
		}

		/// <summary>
		/// Checks for updates at updates\TimeToCheck every updates\CheckInterval days (0: never).
		/// </summary>
		public static void ReStartUpdateTimer()
		{
			if (updateTimer != null)
				updateTimer.Stop();
			RegistryKey updates = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\updates");
			int days = Convert.ToInt32((string)updates.GetValue("CheckInterval", "0"));
			string time = (string)updates.GetValue("TimeToCheck", "02:00");
			updates.Close();
			if (days <= 0)
				return;
			updateTimer = TimerAt(time);
			updateTimer.Elapsed += delegate
			{
				updateTimer.Interval = TimeSpan.FromDays(days).TotalMilliseconds;
				CheckForUpdates(false);
			};
			updateTimer.Start();
		}

		/// <summary>
		/// The video folder of this server as a unit lists it: each local show's files, one a
		/// line, as ShowID.extension.
		/// </summary>
		public static string HTTPFSls()
		{
			StringBuilder list = new StringBuilder();
			SQLiteConnection conn = OpenDatabase(aPath + @"\shows.db");
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT ShowID FROM localfiles";
			SQLiteDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				string showID = reader.GetString(0);
				string realName = GetRealFileName(showID);
				foreach (string extension in new string[] { "mpg", "evt", "ndx" })
				{
					if (File.Exists(realName + "." + extension))
						list.Append(showID + "." + extension + "\n");
				}
			}
			reader.Close();
			conn.Close();
			return list.ToString();
		}
	}
}
