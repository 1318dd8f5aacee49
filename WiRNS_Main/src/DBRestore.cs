/*
 * Copies one table's rows from a backup SQLite file, the live database name plus ".startup", into
 * the live database in WiRNSMain.aPath. It reads the backup table's column list and keeps only the
 * columns the live table also has. Then, inside one transaction, it deletes the live rows and
 * re-inserts every backup row as a literal INSERT built from SQLite quote() output. It returns
 * false when the backup file is missing or a step throws, and logs each failure.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using Finisar.SQLite;
using WiRNS.Replay;

namespace WiRNS {
	public class DBRestore { 
		/// <summary>
		/// Defaults to "wirns.db", the one name that also attaches dnra.db and ivsxfer.db below.
		/// </summary>
		public static bool RestoreDatabase(string RestoreTable) {
			return RestoreDatabase("wirns.db", RestoreTable);
		}

		/// <summary>
		/// BackupDB is a file name under WiRNSMain.aPath, not a path.
		/// </summary>
		public static bool RestoreDatabase(string BackupDB, string RestoreTable) {
			bool Continue = true;
			try {
				// Without the ".startup" copy nothing is opened and the result is false.
				if (File.Exists(WiRNSMain.aPath + @"\" + BackupDB + ".startup")) {
					SQLiteConnection dbMain = WiRNSMain.OpenDatabase(WiRNSMain.aPath + @"\" + BackupDB);
					SQLiteCommand cmdMain = dbMain.CreateCommand();

					SQLiteConnection dbBackup = WiRNSMain.OpenDatabase(WiRNSMain.aPath + @"\" + BackupDB + ".startup");
					SQLiteCommand cmdBackup = dbBackup.CreateCommand();

					// Once attached, tables in those files are reachable through the dnra. and
					// ivsxfer. prefixes on the main connection.
					if (BackupDB == "wirns.db") { //attach needed databases only when using durring startup with restore
						cmdMain.CommandText = "ATTACH DATABASE '" + WiRNSMain.aPath + @"\dnra.db' AS dnra";
						cmdMain.ExecuteNonQuery();

						cmdMain.CommandText = "ATTACH DATABASE '" + WiRNSMain.aPath + @"\ivsxfer.db' AS ivsxfer";
						cmdMain.ExecuteNonQuery();
					}
					
					// Each row holds a backup column name in [i,0] and a flag in [i,1]. The flag
					// stays "N" until the live table is found to have the same column; j counts
					// the columns read.
					string[,] colInsert = new string[40,2];
					int j = 0;
					// table_info returns one row per column, with the name at index 1; an unknown
					// table returns no rows and leaves j at 0.
					cmdBackup.CommandText = "PRAGMA table_info(" + RestoreTable + ")";
					try {
						IDataReader reader1 = cmdBackup.ExecuteReader();
						while (reader1.Read()) {
							colInsert[j,0] = reader1.GetString(1);
							colInsert[j,1] = "N";
							j++;
						}
						reader1.Close();
					} catch (Exception DBRestoreExcept) {
						WiRNSMain.WiRNSLogger.Log("Error getting info on backup table " + RestoreTable);
						WiRNSMain.DebugLogger.Log("Error: " + DBRestoreExcept);
					}
					
					// When j is 0 the live table is left untouched, yet the method still returns
					// true.
					if (j > 0) { //restore only needed tables
						WiRNSMain.WiRNSLogger.Log("Restoring Table:" + RestoreTable);
						IDbTransaction SQLTransaction = dbMain.BeginTransaction();
						try {
							// This delete shares one transaction with the inserts below. If the
							// copy fails, the old rows are kept.
							cmdMain.CommandText = "DELETE FROM " + RestoreTable;//make sure the restore table is empty
							cmdMain.ExecuteNonQuery();

							cmdMain.CommandText = "PRAGMA table_info(" + RestoreTable + ")";
							IDataReader reader1 = cmdMain.ExecuteReader();
							// Backup-only columns are dropped. Live-only columns are left out of
							// the INSERT, so SQLite fills their defaults.
							while (reader1.Read()) { //check which columns are valid
								for (int i = 0; i < j; i++) {
									if (colInsert[i,0] == reader1.GetString(1)) {
										colInsert[i,1] = "Y";
										break;
									}
								}
							}
							reader1.Close();

							string StrInsert = "INSERT INTO " + RestoreTable + " (";
							string StrSelect = "SELECT ";
							bool first = true;
							for (int i = 0; i < j; i++) { //build the insert into select from restore statement
								if (colInsert[i,1] == "Y") {
									if (!first) {
										StrInsert += ",";
										StrSelect += ",";
									}
									StrInsert += colInsert[i,0];
									// quote() returns each value as SQL literal text, for example
									// it's becomes 'it''s' and NULL stays NULL. GetString can then
									// paste it straight into VALUES.
									StrSelect += "quote(" + colInsert[i,0] + ")";
									first = false;
								}
							}
							// The SELECT list follows the same "Y" order as the INSERT column
							// list, so values match columns by position.
							cmdBackup.CommandText = StrSelect + " from " + RestoreTable;
							reader1 = cmdBackup.ExecuteReader(); //start loop through table
							// The delete and all inserts share one transaction, which is rolled
							// back after an error.
							while (reader1.Read()) { //loop through ever row
								first = true;
								string StrValues = StrInsert + ") VALUES (";
								// FieldCount equals the number of "Y" columns.
								for (int i = 0; i < reader1.FieldCount; i++) { //build inserts
									if(!first) StrValues += ",";
									first = false;
									StrValues += reader1.GetString(i);
								}

								cmdMain.CommandText = StrValues + ")";
								cmdMain.ExecuteNonQuery();
							}
							reader1.Close();
						} catch (Exception DBRestoreExcept) {
							WiRNSMain.DebugLogger.Log("Error: Unable to restore " + RestoreTable + ": " + DBRestoreExcept);
							WiRNSMain.WiRNSLogger.Log("Error: Unable to restore " + RestoreTable);
							Continue = false;
						}
						// Continue can only be false here if the catch above ran.
						if (Continue) SQLTransaction.Commit(); else SQLTransaction.Rollback();
						cmdMain.CommandText = "REINDEX " + RestoreTable;//reindex must always be done
						cmdMain.ExecuteNonQuery();
						WiRNSMain.WiRNSLogger.Log("Finished Restoring Table:" + RestoreTable);
					}
					dbBackup.Close(BackupDB);
					dbBackup.Dispose();
					dbMain.Close();
					dbMain.Dispose();
				} else {
					Continue = false;
				}
			} catch (Exception DBRestoreExcept) {
				WiRNSMain.WiRNSLogger.Log("Error restoring data for table " + RestoreTable);
				WiRNSMain.DebugLogger.Log("Error restoring data for table " + RestoreTable + ": " + DBRestoreExcept);
				Continue = false;
			}
			return Continue;
		}
	}
}
