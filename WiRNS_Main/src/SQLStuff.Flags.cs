using System;
using Finisar.SQLite;

namespace WiRNS
{
	public partial class SQLStuff
	{
		/// <summary>
		/// After a show is deleted: marks each recording in replayguide a duplicate while another
		/// recording of the same program and episode is left.
		/// </summary>
		public static void UpdateReplayGuideFlags()
		{
			SQLiteConnection conn = WiRNSMain.OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "UPDATE replayguide SET duplicate = CASE WHEN EXISTS (SELECT 1 FROM replayguide AS b WHERE b.program = replayguide.program " +
				"AND b.episode = replayguide.episode AND b.episode != '' AND b.rowid != replayguide.rowid) THEN 'true' ELSE 'false' END";
			cmd.ExecuteNonQuery();
			conn.Close();
		}
	}
}
