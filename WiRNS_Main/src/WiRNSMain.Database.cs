using System;
using System.IO;
using Finisar.SQLite;

namespace WiRNS
{
	/// <summary>
	/// Opening, backing up and compacting the databases in aPath: wirns.db (the main one),
	/// dnra.db, ivsxfer.db and shows.db.
	/// </summary>
	public partial class WiRNSMain
	{
		public static SQLiteConnection OpenDatabase()
		{
			return OpenDatabase(false);
		}

		public static SQLiteConnection OpenDatabase(bool createNew)
		{
			return OpenDatabase(createNew, aPath + @"\wirns.db", 3, "OpenDatabase");
		}

		public static SQLiteConnection OpenDatabase(string path)
		{
			return OpenDatabase(false, path, 3, "OpenDatabase");
		}

		public static SQLiteConnection OpenDatabase(string path, int version)
		{
			return OpenDatabase(false, path, version, "OpenDatabase");
		}

		/// <summary>
		/// createNew starts the file afresh; callerName names the caller in the SQL log.
		/// </summary>
		public static SQLiteConnection OpenDatabase(bool createNew, string path, int version, string callerName)
		{
			SQLLogger.Log("OpenDatabase " + path + " for " + callerName);
			SQLiteConnection conn = new SQLiteConnection("Data Source=" + path + ";Version=" + version + ";New=" + createNew + ";Compress=True");
			conn.Open();
			return conn;
		}

		private static string DatabasePath(string name)
		{
			return (name.IndexOf(@"\") >= 0 || name.IndexOf("/") >= 0) ? name : aPath + @"\" + name;
		}

		/// <summary>
		/// Copies wirns.db to wirns.db.bak.
		/// </summary>
		public static void BackupDatabase()
		{
			BackupDatabase("wirns.db", "wirns.db.bak");
		}

		/// <summary>
		/// startupName is a database's ".startup" copy. false makes that copy from the database
		/// before the start's check; true, after the check, keeps it as the database's ".bak".
		/// </summary>
		public static void BackupDatabase(string startupName, bool done)
		{
			string startup = DatabasePath(startupName);
			string database = startup.Substring(0, startup.Length - ".startup".Length);
			if (!done)
			{
				BackupDatabase(database, startup);
			}
			else if (File.Exists(startup))
			{
				BackupDatabase(startup, database + ".bak");
				File.Delete(startup);
			}
		}

		public static void BackupDatabase(string sourceName, string targetName)
		{
			string source = DatabasePath(sourceName);
			if (File.Exists(source))
				File.Copy(source, DatabasePath(targetName), true);
		}

		public static void VacuumDatabase()
		{
			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "VACUUM";
			cmd.ExecuteNonQuery();
			conn.Close();
		}

		/// <summary>
		/// Makes sure the folder of the logs and databases is there.
		/// </summary>
		public static void StartWiRNSLog()
		{
			Directory.CreateDirectory(aPath);
		}
	}
}
