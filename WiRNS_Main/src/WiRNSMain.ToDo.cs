using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Timers;
using Microsoft.Win32;
using Finisar.SQLite;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// The units' to-do lists (table todo): built from their recording rules and the listings
	/// every refresh interval and on demand, and the images the to-do pages mark them with.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// Pageformat CustomToDo: the to-do marks are drawn in the user's todo* colours.
		/// </summary>
		public static bool CustomToDo;
		/// <summary>
		/// GIF bytes of the to-do strike mark ("default") and of the record button of each to-do
		/// state (no, yes, maybe, already, earlier).
		/// </summary>
		public static Hashtable TodoBitmaps = new Hashtable();

		/// <summary>
		/// Rebuilds table todo for every enabled unit, and records the time in
		/// configuration\ToDoUpdated.
		/// </summary>
		public static void UpdateToDo()
		{
			RegistryKey configKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
			int repeatDays = Convert.ToInt32((string)configKey.GetValue("RepeatDays", "0"));
			bool repeatHasEpTitle = Convert.ToBoolean((string)configKey.GetValue("RepeatHasEpTitle", "false"));
			configKey.Close();
			AddManualShows();
			AddOneTimeShows();
			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "DELETE FROM todo";
			cmd.ExecuteNonQuery();
			for (int i = 0; i < replays.Count; i++)
			{
				ReplayType replay = (ReplayType)replays.GetByIndex(i);
				if (replay.enabled)
					BuildToDo(replay, conn, cmd, true, repeatHasEpTitle, repeatDays, UnixTime(DateTime.UtcNow));
			}
			ResolveToDoConflicts(null, conn, cmd);
			conn.Close();
			LoadRealTodo();
			configKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
			configKey.SetValue("ToDoUpdated", DateTime.Now.ToString());
			configKey.Close();
		}

		/// <summary>
		/// Every configuration\RefreshInterval hours the units are read from their boxes again and
		/// the to-do is rebuilt, and every JITFactor-th time (JITCount counts down) the JIT cycle
		/// runs.
		/// </summary>
		public static void StartTodoTimer()
		{
			RegistryKey configKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			double hours = Convert.ToDouble((string)configKey.GetValue("RefreshInterval", "4"));
			configKey.Close();
			todoTimer = new Timer(hours * 3600000);
			todoTimer.Elapsed += delegate
			{
				RefreshReplays();
				UpdateToDo();
				if (--JITCount <= 0)
				{
					RunJIT();
					JITCount = config.JITFactor;
				}
			};
			todoTimer.Start();
		}

		public static void StopTodoTimer()
		{
			if (todoTimer != null)
				todoTimer.Stop();
		}

		/// <summary>
		/// The strike mark ("default", black) and the record buttons of the to-do states in the
		/// page format's todo* colours (yes, which has none, in gray).
		/// </summary>
		public static void BuildToDoBitmaps()
		{
			RegistryKey pageFormat = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration\pageformat");
			CustomToDo = Convert.ToBoolean((string)pageFormat.GetValue("CustomToDo", "false"));
			Hashtable bitmaps = new Hashtable();
			bitmaps["default"] = StrikeBitmap(Color.Black, false);
			bitmaps["yes"] = StrikeBitmap(Color.Gray, true);
			string[] states = { "no", "todoNo", "maybe", "todoMaybe", "already", "todoAlready", "earlier", "todoEarlier" };
			for (int i = 0; i < states.Length; i += 2)
				bitmaps[states[i]] = StrikeBitmap(ColorTranslator.FromHtml((string)pageFormat.GetValue(states[i + 1], "#000000")), true);
			pageFormat.Close();
			TodoBitmaps = bitmaps;
		}

		/// <summary>
		/// A line across, or with filled a whole button, in the colour.
		/// </summary>
		private static byte[] StrikeBitmap(Color color, bool filled)
		{
			Bitmap strike = new Bitmap(10, 10);
			Graphics g = Graphics.FromImage(strike);
			g.Clear(filled ? color : Color.Transparent);
			g.DrawLine(new Pen(color, 2), 0, 5, 9, 5);
			g.Dispose();
			MemoryStream data = new MemoryStream();
			strike.Save(data, ImageFormat.Gif);
			strike.Dispose();
			return data.ToArray();
		}
	}
}
