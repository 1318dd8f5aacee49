using System;
using System.Collections;
using System.Data;
using System.Threading;
using Finisar.SQLite;
using Microsoft.Win32;

namespace WiRNS
{
	/// <summary>
	/// The guide update: what the server is doing (wirnsStatus), the update that fills the
	/// listings tables from what the settings turn on, and its timer.
	/// </summary>
	public partial class WiRNSMain
	{
		public static string wirnsStatus = "IDLE";
		public static GuideTimer myGuideTimer;
		/// <summary>
		/// Updates, and tries of their listings service step, since that step last went through;
		/// startDDTimer is set while it has failed since.
		/// </summary>
		public static int guideAttempt = 0;
		public static int DDAttempt = 0;
		public static bool startDDTimer = false;
		/// <summary>
		/// Set, the listings service step fetches listings for the lineups already there only.
		/// </summary>
		public static bool skipZip = false;
		private static Thread guideThread;

		/// <summary>
		/// Sets what the pages show the server doing; log also writes it to the log.
		/// </summary>
		public static void SetStatus(string status, bool log)
		{
			wirnsStatus = status;
			if (log)
				WiRNSLogger.Log(status);
		}

		/// <summary>
		/// Starts the guide update in the background, unless it is running.
		/// </summary>
		public static void UpdateGuideManual()
		{
			if (IsGuideUpdating())
				return;
			guideThread = new Thread(new ThreadStart(UpdateGuide));
			guideThread.IsBackground = true;
			guideThread.Start();
		}

		public static bool IsGuideUpdating()
		{
			return guideThread != null && guideThread.IsAlive;
		}

		/// <summary>
		/// In order: the listings service's lineups and listings (GetDNNAData), the xmlTV
		/// command's listings, the PPV of each row of table ppv (driver DISH: DishParser), the
		/// channels of addchannels.csv; then the stamp GuideUpdated, unless the listings service
		/// failed.
		/// </summary>
		private static void UpdateGuide()
		{
			guideAttempt++;
			SetStatus("Updating guide data", true);
			waitForQueue(60);
			if (config.backupDB)
				BackupDatabase();
			bool fetched = true;
			try
			{
				DDAttempt++;
				GetDNNAData.DoDNNAGuideUpdate(true);
			}
			catch (Exception ex)
			{
				fetched = false;
				startDDTimer = true;
				WiRNSLogger.Log("Guide update from the listings service failed: " + ex.Message);
			}
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			string command = (string)key.GetValue("xmlTVpath", "");
			string arguments = (string)key.GetValue("xmlTVArguments", "");
			key.Close();
			if (command != "")
			{
				try
				{
					GetXmltvGuide(command, arguments);
				}
				catch (Exception ex)
				{
					WiRNSLogger.Log("Guide update from the xmlTV command failed: " + ex.Message);
				}
			}
			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT driver, provider, timezone FROM ppv";
			IDataReader reader = cmd.ExecuteReader();
			ArrayList ppv = new ArrayList();
			while (reader.Read())
				ppv.Add(new string[] { reader.GetString(0), reader.GetString(1), reader.GetString(2) });
			reader.Close();
			conn.Close();
			foreach (string[] row in ppv)
			{
				if (row[0] == "DISH")
					DoDishPPV(row[1], row[2]);
			}
			HeadEndRemap.AddChannels();
			deQueue();
			LoadDeviceNames();
			if (fetched)
			{
				key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
				key.SetValue("GuideUpdated", String.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now));
				key.Close();
			}
			WiRNSLogger.Log("Guide update finished.");
			SetStatus("IDLE", false);
		}

		/// <summary>
		/// Moves registry value GuideTimer, the time of the next guide update, on by days until
		/// it is ahead of now.
		/// </summary>
		public static void AdjustGuideTime()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			string timer = (string)key.GetValue("GuideTimer");
			key.Close();
			AdjustGuideTime(Convert.ToDateTime(timer));
		}

		/// <summary>
		/// Sets GuideTimer to timer moved on by days until it is ahead of now, and gives it.
		/// </summary>
		public static DateTime AdjustGuideTime(DateTime timer)
		{
			while (timer <= DateTime.Now)
				timer = timer.AddDays(1);
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
			key.SetValue("GuideTimer", String.Format("{0:yyyy-MM-dd HH:mm:ss}", timer));
			key.Close();
			return timer;
		}

		/// <summary>
		/// Sets the guide timer going; with no GuideTimer yet, at midnight, the time that
		/// /manage/ConfigureDataDirect shows then.
		/// </summary>
		private static void StartGuideTimer()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
			if (key.GetValue("GuideTimer") == null)
				key.SetValue("GuideTimer", String.Format("{0:yyyy-MM-dd} 00:00:00", DateTime.Today));
			key.Close();
			AdjustGuideTime();
			myGuideTimer = new GuideTimer();
			myGuideTimer.Start();
		}
	}
}
