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
	/// after a unit refresh and every hour, and the images the to-do pages mark them with.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// Pageformat CustomToDo: the to-do marks are drawn in the user's todo* colours.
		/// </summary>
		public static bool CustomToDo;
		/// <summary>
		/// GIF bytes of the to-do strike mark: "default" and one per pageformat todo* colour
		/// value.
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

		public static void StartTodoTimer()
		{
			todoTimer = new Timer(3600000);
			todoTimer.Elapsed += delegate { UpdateToDo(); };
			todoTimer.Start();
		}

		public static void StopTodoTimer()
		{
			if (todoTimer != null)
				todoTimer.Stop();
		}

		/// <summary>
		/// Draws the strike mark in black and in each todo* colour of the page format.
		/// </summary>
		public static void BuildToDoBitmaps()
		{
			RegistryKey pageFormat = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration\pageformat");
			CustomToDo = Convert.ToBoolean((string)pageFormat.GetValue("CustomToDo", "false"));
			Hashtable bitmaps = new Hashtable();
			bitmaps["default"] = StrikeBitmap(Color.Black);
			foreach (string name in new string[] { "todoNo", "todoMaybe", "todoAlready", "todoEarlier" })
			{
				string color = ((string)pageFormat.GetValue(name, "#000000")).TrimStart('#');
				bitmaps[color] = StrikeBitmap(ColorTranslator.FromHtml("#" + color));
			}
			pageFormat.Close();
			TodoBitmaps = bitmaps;
		}

		private static byte[] StrikeBitmap(Color color)
		{
			Bitmap strike = new Bitmap(16, 9);
			Graphics g = Graphics.FromImage(strike);
			g.Clear(Color.Transparent);
			g.DrawLine(new Pen(color, 2), 0, 4, 15, 4);
			g.Dispose();
			MemoryStream data = new MemoryStream();
			strike.Save(data, ImageFormat.Gif);
			strike.Dispose();
			return data.ToArray();
		}
	}
}
