/*
 * Loads the pay-per-view stations, programs and episodes held in DTVParser's static lists into the
 * SQLite guide tables. ImportPPVData runs four steps in a fixed order. First it drops schedule
 * rows tied to the program titled 'Pay-Per-View'. Then it rewrites program rows and inserts one
 * schedule row per episode whose channel is mapped in lineupmaps. Last, it removes stations on
 * channels 100 to 200 that are left with no schedules. Each step opens its own connection through
 * WiRNSMain.OpenDatabase and builds its SQL text by string concatenation.
 */
using System;
using System.Data;
using System.Collections;
using Finisar.SQLite;

namespace WiRNS.PPV.DirecTV
{
	public class DTVDatabase
	{
		public static string connectionLock = "0";
		/// <summary>
		/// CleanStations has to run last: after ProcessEpisodeTable, a channel that has just
		/// received schedule rows still has them when its station is checked, so only stations with
		/// no schedule at all are deleted.
		/// </summary>
		public void ImportPPVData()
		{
		
			CleanSched();
			ProcessProgramTable();
			ProcessEpisodeTable();
			CleanStations();

		}

		/// <summary>
		/// Doubles each single quote so the value can sit inside a '...' SQL literal, e.g. O'Neil
		/// becomes O''Neil; null passes through as null.
		/// </summary>
		private static string Escape(string sValue)
		{
			return sValue == null ? null : sValue.Replace("'","''");
		}

		private void CleanSched()
		{
			//get id for existing "Pay-Per-View" program.
			//delete reference in schedules table.
			string sDProgram = "";

			SQLiteConnection conn = WiRNSMain.OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();


			//get id for existing "Pay-Per-View" program.
			cmd.CommandText = "SELECT id from programs where title = 'Pay-Per-View'";
			IDataReader myReader = cmd.ExecuteReader();

			// If several programs share the title, the id of the last row read is kept.
			while (myReader.Read())
			{
				sDProgram = myReader.GetString(0);
			}
			myReader.Close();

			//delete reference in schedules table.
			if(sDProgram.Length > 2)
			{
				// An id of two characters or fewer, including the empty string left when no row
				// matched, skips this delete.
				cmd.CommandText = "DELETE from schedules where program  = '" + Escape(sDProgram) + "'";
				cmd.ExecuteNonQuery();
			}

			conn.Close();

		
		}

		/// <summary>
		/// Walks channel numbers 100 through 200 inclusive. For each, it takes the station mapped
		/// to that channel in lineupmaps (the last row if there are several). When no schedules row
		/// names that station, it deletes the station and every lineupmaps row for it.
		/// </summary>
		private void CleanStations()
		{
			string sStation="";
			int i=100;
			SQLiteConnection conn = WiRNSMain.OpenDatabase();
			SQLiteCommand cmdl = conn.CreateCommand();
			for(;i<201;i++)
			{
				cmdl.CommandText = "SELECT station from lineupmaps where channel = '" + i + "'";
				IDataReader myReader = cmdl.ExecuteReader();

				while (myReader.Read())
				{
					sStation = myReader.GetString(0);
				}
				myReader.Close();		

				//see if there are any schedules for this station

				cmdl.CommandText = "SELECT program,station,unixtime,time,unixduration,duration,repeat,stereo,subtitled,hdtv,closeCaptioned,tvRating,partNumber,partTotal from schedules where station = '" + Escape(sStation) + "'";
				myReader = cmdl.ExecuteReader();

				//if there aren't delete this station

				if(!myReader.Read())
				{
					// Read() returning false means the station has no schedules; the reader is
					// closed before the same command object runs the two deletes.
					myReader.Close();
							
					//delete reference in station table.
					cmdl.CommandText = "DELETE from stations where id  = '" + Escape(sStation) + "'";
					cmdl.ExecuteNonQuery();
					//delete reference in lineupmaps table.
					cmdl.CommandText = "DELETE from lineupmaps where station  = '" + Escape(sStation) + "'";
					cmdl.ExecuteNonQuery();

				}

				myReader.Close();		
			}
			
			conn.Close();

		
		}


		/// <summary>
		/// Points each parsed pay-per-view channel's lineupmaps entry at the DirecTV lineup. That
		/// lineup is the last lineups name whose first space-separated word is "directv" in any
		/// letter case. Each station's id is looked up by call sign. Only a channel that already
		/// has a lineupmaps row is rewritten: all its rows are deleted and one is written through
		/// SQLStuff.UpdateLineupMaps, keeping the first row's datefrom. Errors are logged, not
		/// rethrown.
		/// </summary>
		private void ProcessStationTable()
		{
			WiRNSMain.WiRNSLogger.Log("Processing Station Table...");
			
			try
			{
				string sDStation = "";
				string sDLineup = "";
				string sDatefrom = "";
				string sLineup="";
				
				
				//find station lineup
				SQLiteConnection conn = WiRNSMain.OpenDatabase();
				SQLiteCommand cmdl = conn.CreateCommand();
				cmdl.CommandText = "SELECT name from lineups";
				IDataReader myReader = cmdl.ExecuteReader();
				while (myReader.Read())
				{
					sLineup = myReader.GetString(0);
					string[] sPieces = sLineup.Split(' ');
					if(sPieces[0].ToLower() == "directv")
						sDLineup = myReader.GetString(0);
				}
				myReader.Close();
				
				foreach(PPVStations station in DTVParser.aStations)
				{
					cmdl.CommandText = "SELECT id FROM stations WHERE callSign = '" + Escape(station.sStationCallSign) + "'";
					myReader = cmdl.ExecuteReader();
					while (myReader.Read())
					{
						//exists
						sDStation = myReader.GetString(0);
					}
					myReader.Close();					

					//extract station number
					char[] trimmer = {'P','V'};
					// TrimStart removes any leading run of P and V characters, e.g. "PPV101" gives
					// "101".
					station.sStationNum = station.sStationCallSign.TrimStart(trimmer);
					
					//see if mapped
					cmdl.CommandText = "SELECT datefrom from lineupmaps where channel = '" + Escape(station.sStationNum) + "'";
					myReader = cmdl.ExecuteReader();
					if (myReader.Read())
					{
						sDatefrom = myReader.GetString(0);
						//mapped: put in the PPV lineup's entry, keeping its date
						//clean up first
						myReader.Close();
						cmdl.CommandText = "DELETE from lineupmaps where channel = '" + Escape(station.sStationNum)  + "'";
						cmdl.ExecuteNonQuery();

						//slam it in
						SQLStuff.UpdateLineupMaps(cmdl, sDLineup, sDStation.ToString(), station.sStationNum, "NULL", sDatefrom, "NULL", "NULL", "NULL", "true", station.sStationNum);

					}
					myReader.Close();					
				}
				conn.Close();
			}
			catch(Exception ex)
			{
				WiRNSMain.WiRNSLogger.Log(String.Format("Error processing stations: {0}", ex.Message));
			}
			WiRNSMain.WiRNSLogger.Log("Done.");
		}



		/// <summary>
		/// Writes one programs row per parsed program inside a single transaction. The old row is
		/// deleted only when the ID differs from the previous record's, so consecutive records
		/// sharing an ID get one delete and several inserts. An exception is logged and the commit
		/// is skipped.
		/// </summary>
		private void ProcessProgramTable()
		{
			string sLast = "";
			string sCur = "";
			WiRNSMain.WiRNSLogger.Log("Processing Program Table...");
			try
			{				
				IEnumerator enumerator = DTVParser.aPrograms.GetEnumerator();

				SQLiteConnection conn = WiRNSMain.OpenDatabase();
				SQLiteCommand cmd1 = conn.CreateCommand();
				IDbTransaction tx = conn.BeginTransaction();
					
				while (enumerator.MoveNext()) 
				{
					PPVPrograms programRecord = (PPVPrograms) enumerator.Current;

					sCur = programRecord.sProgramID;
					if(sCur != sLast)
					{
						//first get rid of old entries
						string query2 = String.Format("DELETE FROM programs WHERE id = '{0}'",Escape(programRecord.sProgramID));
						cmd1.CommandText = query2;
						cmd1.ExecuteNonQuery();
						sLast = sCur;
					}
					// The series column gets sEPGID without its first character, e.g. "E123" gives
					// "123"; a null or empty sEPGID throws here, which ends the step through the
					// catch.
					string sEPGID = programRecord.sEPGID.Substring(1);
					
					// Title and description are not passed through Escape because the parser
					// already doubled their quotes. Every row gets mpaaRating "PG-13" and showType
					// "Drama", and subtitle, runtime and colorCode get a single space.
					string sValues3 = String.Format("VALUES ('{0}','{1}','{2}','{3}', '{4}','{5}','{6}','{7}','{8}','{9}','{10}')",
						Escape(programRecord.sProgramID), Escape(sEPGID), programRecord.sTitle, " ", programRecord.sDescription,
						"PG-13", Escape(programRecord.sStars), " ", Escape(programRecord.sProgramYear), "Drama", " ");
					
					cmd1.CommandText = "INSERT into programs (id, series, title, subtitle, description, mpaaRating, starRating, runtime, year, showType, colorCode)" +
						sValues3;
					cmd1.ExecuteNonQuery();	

				}
				tx.Commit();
				conn.Close();
			}
			catch(Exception ex)
			{
				WiRNSMain.WiRNSLogger.Log(String.Format("Error processing PROGRAM_TABLE: {0}", ex.Message));
			}
			WiRNSMain.WiRNSLogger.Log("Done.");

		}

		/// <summary>
		/// Inserts one schedules row per parsed episode inside a single transaction. The start is
		/// computed as seconds, shifted by the time-zone adjustment, and stored both as that number
		/// and as formatted text. Episodes whose channel yields no station id are skipped. Any
		/// exception is logged and the commit is skipped.
		/// </summary>
		private void ProcessEpisodeTable()
		{

			string sDStation = "";

			WiRNSMain.WiRNSLogger.Log("Processing Episode Table...");

			try
			{
				SQLiteConnection conn = WiRNSMain.OpenDatabase();
				SQLiteCommand cmdl = conn.CreateCommand();
				IDbTransaction tx = conn.BeginTransaction();


				IEnumerator enumerator = DTVParser.aEpisodes.GetEnumerator();

				//get the id of the matching pay-per-view channel
				while (enumerator.MoveNext()) 
				{
					// sDate counts days and sStartTime seconds into that day, so day 13000 with
					// start 72000 gives 13000*86400+72000 = 1123272000 before the adjustment.
					PPVEpisode episode = (PPVEpisode) enumerator.Current;

					//calc unix time
					Int32 iStart = Convert.ToInt32(episode.sDate) * 86400
						+ Convert.ToInt32(episode.sStartTime);

					//DirecTV gives time in EDT, adjust for Tribune which uses seconds since Jan 1 1970 UTC
					iStart = iStart + Convert.ToInt32((WiRNSMain.getMyTimeZoneOffset()-.5) * 60 * 60);
					
					// The adjustment is getMyTimeZoneOffset() less half an hour, in seconds: an
					// offset of 2 adds (2-0.5)*3600 = 5400. MakeTime then turns the total into the
					// DateTime formatted as yyyy-MM-ddTHH:mm:ssZ.
					DateTime whenStart = WiRNSMain.MakeTime(iStart);
					string sDStart = string.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z",whenStart);

					//this line should always have one, but until audited cover for the case that it isn't...
					cmdl.CommandText = "SELECT name,station,channel,channelMinor,datefrom,dateto,onAirFrom,onAirTo FROM lineupmaps where channel = '" 
						+ Escape(episode.sChannel.Substring(3)) + "'";
					// Substring(3) drops the first three characters of the channel token, e.g.
					// "PPV101" gives "101"; when several lineupmaps rows match, the last one's
					// station is used.
					IDataReader myReader = cmdl.ExecuteReader();
					while (myReader.Read())
					{
						sDStation = myReader.GetString(1);
					}
					myReader.Close();

					// Only a station id longer than one character produces a schedule row.
					if(sDStation.Length > 1)
					{
						//calc duration

						Int32 iDuration = Convert.ToInt32(episode.sDuration);
						// The hour and minute fields of the DateTime returned by MakeTime give the
						// PThhHmmM text, while unixduration keeps the raw sDuration string.
						DateTime whenDur = WiRNSMain.MakeTime(iDuration);
						string sDDuration = String.Format("PT{0:HH}H{0:mm}M",whenDur); 
					
						//ready to insert into schedules
						
					
						String sValues2 = String.Format("VALUES ('{0}','{1}','{2}','{3}','{4}','{5}')",
							Escape(episode.sProgramID), Escape(sDStation), iStart, sDStart, episode.sDuration, sDDuration);
					
						cmdl.CommandText = "INSERT into schedules (program, station, unixtime, time, unixduration, duration)" + 
							sValues2;
						cmdl.ExecuteNonQuery();
					}
				}
							
				tx.Commit();
				conn.Close();
			}
			catch(Exception ex)
			{
				WiRNSMain.WiRNSLogger.Log(String.Format("Error processing episodes: {0}", ex.Message));
			}
			WiRNSMain.WiRNSLogger.Log("Done.");
		}
	}
}
