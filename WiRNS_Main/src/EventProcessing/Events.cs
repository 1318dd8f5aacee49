using System;
using System.Collections;
using System.Threading;
using Finisar.SQLite;

namespace WiRNS.EventProcessing
{
	/// <summary>
	/// The events a user sets up in table triggerEvents (event, result "Success"/"Failed",
	/// sequence, process, arguments, ...), run when the server reports that event.
	/// </summary>
	public class Events
	{
		/// <summary>
		/// The rows of table triggerEvents, each a string[15] of event, result, sequence, process,
		/// arguments, enabled, frequency, timerType, year, month, day, hour, minute, everyNumber,
		/// everyPeriod; ordered by event, result and sequence.
		/// </summary>
		public static IList events = new ArrayList();

		private static Timer timer;
		private static object timerRun;
		private static DateTime timerStart;
		private static DateTime lastCheck;

		/// <summary>
		/// Reads table triggerEvents into events: at the start, and after each change of it.
		/// </summary>
		public static void LoadEvents()
		{
			ArrayList rows = new ArrayList();
			SQLiteConnection conn = WiRNSMain.OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT event, result, sequence, process, arguments, enabled, frequency, timerType, year, month, day, hour, minute, everyNumber, everyPeriod " +
				"FROM triggerEvents ORDER BY event, result, sequence";
			SQLiteDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				string[] row = new string[15];
				for (int i = 0; i < row.Length; i++)
					row[i] = reader.GetString(i);
				rows.Add(row);
			}
			reader.Close();
			conn.Close();
			events = rows;
		}

		/// <summary>
		/// Reports an event ("Refresh Replay", "Poopli Email", ...) and whether it went well: the
		/// script (process) of each enabled row for that event and result runs, with its
		/// arguments, in sequence order.
		/// </summary>
		public static void TriggerEvents(string eventName, bool success)
		{
			string result = success ? "Success" : "Failed";
			foreach (string[] row in events)
			{
				if (row[0] == eventName && row[1] == result && row[5] == "Y")
				{
					WiRNSMain.WiRNSLogger.Log("Event " + eventName + " (" + result + ") " + row[2] + ": " + row[3]);
					Scripts.ProcessScript(row[3], row[4], "");
				}
			}
		}

		/// <summary>
		/// Starts the check of the "Timer" rows: one at once, then one at the start of each
		/// minute. Each enabled Timer row that is due in that minute runs its script (process) with
		/// its arguments, whatever its result, in the order of events.
		/// - timerType "every" (the page shows everyNumber and everyPeriod): due each everyNumber
		///   minutes, hours or Days (everyPeriod) counted from the minute the server started, so
		///   not at the start itself.
		/// - any other timerType ("at", the page shows year, month, day, hour and minute): due in
		///   each minute that matches all five, -1 ("All") matching any.
		/// - frequency "once": after its first run the row is switched off (enabled "N"), so an
		///   "every" row runs once, everyNumber periods after the start, and an "at" row at the
		///   first minute that matches. Any other frequency ("repeat") runs at each due minute.
		/// A check that a long script holds up past the next minute leaves that minute out.
		/// </summary>
		public static void StartTimer()
		{
			timerStart = Minute(DateTime.Now);
			lastCheck = DateTime.MinValue;
			timerRun = new object();
			timer = new Timer(new TimerCallback(CheckTimers), timerRun, 0, Timeout.Infinite);
		}

		public static void StopTimer()
		{
			timerRun = null;
			if (timer != null)
				timer.Dispose();
			timer = null;
		}

		private static DateTime Minute(DateTime time)
		{
			return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
		}

		private static void CheckTimers(object state)
		{
			if (state != timerRun)
				return;
			DateTime now = Minute(DateTime.Now);
			if (now != lastCheck)
			{
				lastCheck = now;
				bool switchedOff = false;
				foreach (string[] row in events)
				{
					if (row[0] != "Timer" || row[5] != "Y")
						continue;
					try
					{
						if (!IsDue(row, now))
							continue;
						WiRNSMain.WiRNSLogger.Log("Event Timer " + row[2] + ": " + row[3]);
						Scripts.ProcessScript(row[3], row[4], "");
						if (row[6] == "once")
						{
							SQLiteConnection conn = WiRNSMain.OpenDatabase();
							SQLiteCommand cmd = conn.CreateCommand();
							cmd.CommandText = "UPDATE triggerEvents SET enabled = 'N' WHERE event = ? AND result = ? AND sequence = ?";
							WiRNSMain.SetSqlParameters(cmd, row[0], row[1], int.Parse(row[2]));
							cmd.ExecuteNonQuery();
							conn.Close();
							switchedOff = true;
						}
					}
					catch (Exception e)
					{
						WiRNSMain.WiRNSLogger.Log("Event Timer " + row[2] + " failed: " + e.Message);
					}
				}
				if (switchedOff)
					LoadEvents();
			}
			try
			{
				if (state == timerRun)
					timer.Change((long)(now.AddMinutes(1) - DateTime.Now).TotalMilliseconds + 1000, Timeout.Infinite);
			}
			catch (Exception) {}
		}

		private static bool IsDue(string[] row, DateTime now)
		{
			if (row[7] == "every")
			{
				int period = int.Parse(row[13]);
				switch (row[14].ToLower())
				{
					case "hours":
						period *= 60;
						break;
					case "days":
						period *= 1440;
						break;
				}
				int minutes = (int)(now - timerStart).TotalMinutes;
				return period > 0 && minutes > 0 && minutes % period == 0;
			}
			int[] at = { now.Year, now.Month, now.Day, now.Hour, now.Minute };
			for (int i = 0; i < at.Length; i++)
			{
				int value = int.Parse(row[8 + i]);
				if (value != -1 && value != at[i])
					return false;
			}
			return true;
		}
	}
}
