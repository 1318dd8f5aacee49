using System;
using System.Collections;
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
	}
}
