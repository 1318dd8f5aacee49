using System;
using System.IO;
using System.Text;
using Finisar.SQLite;

namespace WiRNS
{
	/// <summary>
	/// The units and lineups (tables replays and lineups) saved to and read back from
	/// replays.export and lineups.export in the data folder: a row a line, values tab-separated.
	/// </summary>
	public class ImportExport
	{
		private static string[] tables = { "replays", "lineups" };

		public static void ExportRL()
		{
			SQLiteConnection conn = WiRNSMain.OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			foreach (string table in tables)
			{
				StringBuilder rows = new StringBuilder();
				cmd.CommandText = "SELECT * FROM " + table;
				SQLiteDataReader reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					string[] values = new string[reader.FieldCount];
					for (int i = 0; i < values.Length; i++)
						values[i] = reader.GetString(i);
					rows.Append(String.Join("\t", values) + "\n");
				}
				reader.Close();
				File.WriteAllText(WiRNSMain.aPath + @"\" + table + ".export", rows.ToString(), Encoding.Default);
			}
			conn.Close();
		}

		/// <summary>
		/// Replaces the rows of each table that has an export file.
		/// </summary>
		public static void ImportRL()
		{
			SQLiteConnection conn = WiRNSMain.OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			foreach (string table in tables)
			{
				string file = WiRNSMain.aPath + @"\" + table + ".export";
				if (!File.Exists(file))
					continue;
				cmd.CommandText = "DELETE FROM " + table;
				cmd.ExecuteNonQuery();
				foreach (string line in File.ReadAllLines(file, Encoding.Default))
				{
					string[] values = line.Split('\t');
					cmd.CommandText = "INSERT INTO " + table + " VALUES (?" + new StringBuilder().Insert(0, ",?", values.Length - 1) + ")";
					WiRNSMain.SetSqlParameters(cmd, values);
					cmd.ExecuteNonQuery();
				}
			}
			WiRNSMain.SetSqlParameters(cmd);
			conn.Close();
		}
	}
}
