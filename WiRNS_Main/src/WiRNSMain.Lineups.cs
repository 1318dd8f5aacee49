using System;
using System.Data;
using Finisar.SQLite;

namespace WiRNS
{
	/// <summary>
	/// The cable devices the lineups name: a lineup's device is the band of the headend that a
	/// box is sent (its index here, one of a headend's 32 bands).
	/// </summary>
	public partial class WiRNSMain
	{
		public static string[] deviceNames = new string[32];

		/// <summary>
		/// Fills deviceNames with the lineups' devices in name order; the rest stay null.
		/// </summary>
		public static void LoadDeviceNames()
		{
			string[] names = new string[32];
			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT DISTINCT device FROM lineups WHERE device <> '' ORDER BY device";
			IDataReader reader = cmd.ExecuteReader();
			for (int i = 0; i < names.Length && reader.Read(); i++)
				names[i] = reader.GetString(0);
			reader.Close();
			conn.Close();
			deviceNames = names;
		}
	}
}
