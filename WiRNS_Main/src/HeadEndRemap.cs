/*
 * Applies channel and callsign remapping from remapchan.csv and seeds extra channels from
 * addchannels.csv into the SQLite database. ReMapChan passes lookups to RemapChannels only when
 * the remap file exists, and both produce a "channel,callsign,flag" string. AddChannels runs
 * inside one transaction: it makes sure a shared placeholder program exists, then for each line
 * read adds lineup map and station rows and thirteen daily schedule entries.
 */
using System;
using System.IO;
using System.Text;
using Finisar;
using SQLite = Finisar.SQLite;
using System.Windows.Forms;
using System.Data;

namespace WiRNS
{
	public class HeadEndRemap
	{
		/// <summary>
		/// When remapchan.csv is absent, the input channel and callsign pass through unchanged with
		/// the flag "true".
		/// </summary>
		public static string ReMapChan(string lineupchan, string oldCS, string provider)
		{
			string csv = WiRNSMain.aPath + "\\remapchan.csv";
			string result = null;
			try
			{
				if (File.Exists(csv))
				{	
					result = RemapChannels(lineupchan, oldCS, provider);
				}
				if (result == null)
				{
					result = lineupchan + "," + oldCS + ",true";
				}
				return result;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Data lines hold old channel, old callsign, new channel, new callsign, flag and an
		/// optional provider. The first matching line wins, and an empty field keeps the old value;
		/// for example "5,ABC,7,,FALSE" maps channel 5 / ABC to "7,ABC,FALSE".
		/// </summary>
		private static string RemapChannels(string oldchan, string oldCS, string provider)
		{
			string result = null;
			string csv = WiRNSMain.aPath + "\\remapchan.csv";
			string toread;
			string[] stuff;
			StreamReader sr;
			string result2 = null;
			string addnew = "TRUE";
			bool foundchannels = false;
			// Counts the "# Don't include new channels" marker only if it appears before any data
			// line.
			bool olddata = false;
			
			try
			{
				sr = new StreamReader(csv);
				while((toread = sr.ReadLine()) != null)
				{
					addnew = "TRUE";
					if (toread.StartsWith("#") == false && toread.Length > 0)
					{
						olddata = true;
						stuff = toread.Split(',');
						if (stuff[0].Equals(oldchan) && stuff[1].Equals(oldCS) &&
							(stuff.Length < 6 || stuff[5].Equals(provider)))
						{
							if (stuff[4] != null && stuff[4].Length > 0)
							{
								addnew = stuff[4];
							}
							string newchan = oldchan; 
							if (stuff[2] != null && stuff[2].Length > 0)
							{
								newchan = stuff[2];
							}
							string newcs = oldCS;
							if (stuff[3] != null && stuff[3].Length > 0)
							{
								newcs = stuff[3];
							}
							result2 = newchan + "," + newcs + "," + addnew;
							sr.Close();
							return result2;
						}
					}
					else if (!olddata && (toread.StartsWith("# Don't include new channels")))
					{
						foundchannels = true;
					}
				}
				sr.Close();
			}
			catch (Exception)
			{
			}
			// Reached when no line matched or reading failed; the flag is FALSE only if the marker
			// was seen.
			result = oldchan + "," + oldCS + "," + (foundchannels ? "FALSE":"TRUE");
			return result;

		}


		/// <summary>
		/// Joins the decimal byte values of each character, then keeps the first eight digits if
		/// there are more than nine. For example, "AB" gives bytes 65 and 66, so the result is
		/// 6566.
		/// </summary>
		private static long StringToInt(string toconvert)
		{
			byte[] b = System.Text.Encoding.Default.GetBytes(toconvert);
			string result = "";
			for (int z = 0; z < b.Length; z++)
			{
				result += (int)b[z];
			}
			if (result.Length > 9)
			{
				result = result.Substring(0,8);
			}
			return Convert.ToInt64(result);
		}

		
		public static void AddChannels()
		{
			string fn = WiRNSMain.aPath + "\\addchannels.csv";
			if (File.Exists(fn))
			{
				SQLite.SQLiteConnection conn = WiRNSMain.OpenDatabase();	
				SQLite.SQLiteCommand test = conn.CreateCommand();
				IDbTransaction dbtrans = conn.BeginTransaction();
	
				// A single placeholder program and full-day slot are shared by every extra
				// channel.
				string tdate = "2005-01-18";
				string tprogram = "INFO20050118";
				int tdurat = 86399;
				string tpdurat = "PT23H59M";
				string tdesc = "WiRNS Extra Channel";

				string tmap = "";
				string tsname = "";
				int tstation = 0;
				string toretrieve = null;
				try
				{
					WiRNSMain.WiRNSLogger.Log("Adding additional channels.");
			
					test.CommandText = "SELECT id from programs where id = '" + tprogram + "'";
					IDataReader dr = test.ExecuteReader();
					if (dr.Read())
					{
						dr.Close();
					}
					else
					{
						dr.Close();
						test.CommandText = "INSERT INTO programs (id, title, description) VALUES ('" + 
							tprogram + "','" + tdesc + "','" + tdesc + "')";
						test.ExecuteNonQuery();
					}
					StreamReader sr = new StreamReader(fn);
		
					
					while((toretrieve = sr.ReadLine()) != null)
					{
						if (toretrieve.StartsWith("#") == false && toretrieve.Length > 0)
						{
							string[] toks = toretrieve.Split(',');
							// The station id is the channel text followed by the callsign digits.
							// For example, "101","CNN" gives "101677878", so tstation is 10167787.
							// tstation changes only when this text is longer than eight
							// characters; otherwise it keeps its earlier value.
							tmap = (toks[0]) + StringToInt(toks[1]);

							// The station name is everything after the callsign and its comma, so
							// the name may itself contain commas.
							tsname = toretrieve.Substring(toretrieve.IndexOf(toks[1]) + toks[1].Length + 1);
							if (tmap.Length > 8)
							{
								tstation = Convert.ToInt32(tmap.Substring(0, 8));
							}
							test.CommandText = "SELECT station from lineupmaps where name='" + tsname.Replace("'", "''") + "' AND " +
								"station=" + tstation + " AND channel='" + toks[0].Replace("'", "''") + "'";
							IDataReader dr2 = test.ExecuteReader();
							if (dr2.Read())
							{
								dr2.Close();
							}
							else
							{
								dr2.Close();
								SQLStuff.UpdateLineupMaps(test, tsname, tstation.ToString(), 
									toks[0], "NULL", tdate, "NULL", "NULL", "NULL", 
									"true", toks[0]);
								// The station row is replaced only when its lineup map row was
								// missing.
								test.CommandText = "DELETE FROM stations WHERE id=" + tstation + "";
								test.ExecuteNonQuery();
								SQLStuff.UpdateStations(test, tstation.ToString(), toks[1],
									"WiRNS: " + toks[1], "Satellite", "null", toks[1]);
							}
						}
						DateTime tday = DateTime.Today; 
						DateTime da = DateTime.Today;
						// Covers thirteen days from today, each at midnight of the UTC date. Rows
						// for station 0 are skipped, and existing rows are left alone.
						for (int z =0; z < 13; z++)
						{
							tday = DateTime.Today.AddDays(z).ToUniversalTime();
							da = new DateTime(tday.Year, tday.Month, tday.Day, 0,0,0,0);

							
							string pdate = String.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", da);
							test.CommandText = "select program from schedules where program='" +
								tprogram + "' AND station=" +
								tstation + " AND unixtime=" + WiRNSMain.MakeTime(da);
							IDataReader dr2 = test.ExecuteReader();
							if (dr2.Read())
							{
								dr2.Close();
							}
							else
							{
								dr2.Close();
								if (tstation != 0)
								{
									test.CommandText = "INSERT INTO schedules (program, station, unixtime, time, unixduration, duration) VALUES ('" +
										tprogram + "','" + tstation + "','" + WiRNSMain.MakeTime(da) + "','" + 
										pdate + "','" + tdurat + "','" + tpdurat + "')";
									test.ExecuteNonQuery();
								}
							}
						}
					}
					sr.Close();
					
					dbtrans.Commit();
					conn.Close(); 
				}
				catch(Exception ex)
				{
					// Committing here keeps the rows written before the error, and the error is
					// logged rather than rethrown.
					dbtrans.Commit();
					conn.Close(); 
					WiRNSMain.WiRNSLogger.Log("AddChannels(): " + ex.ToString());			
				}			
			}
		}
	}
}
