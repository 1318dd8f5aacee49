/*
 * Refreshes the program guide schedule day by day and returns 0 whenever it completes. It first
 * picks the day offsets to rebuild, then gathers the included, non-PPV stations of every lineup
 * named in the replays table. For each day up to the configured count, a rebuilt day has its
 * schedules deleted and every station downloaded again, while any other day downloads only the
 * stations that have no non-MR schedule rows in it. On success it resets the shared retry counters
 * and, when configured, records the update time in the registry.
 */
using System;
using System.Collections;
using System.Data;
using Microsoft.Win32;
using Finisar.SQLite;

namespace WiRNS {
	public class GetDNNAData
	{
		public static int DoDNNAGuideUpdate(bool replayStyle)
		{
            // With no zip code, an empty zip list or a first entry of "0", nothing is touched: no
            // database, no download and no registry write.
            if (WiRNSMain.config.ZipCode == null || WiRNSMain.config.ZipCode.Length == 0 || WiRNSMain.config.ZipCode[0] == "0" )
            {
                return 0;
            }
            if (! WiRNSMain.skipZip)
            {
                GetZipCodeData.GetZipCode();
            }
            ArrayList stationIDList = new ArrayList();
            ArrayList lineupName = new ArrayList();
            // existingDays holds date strings already in the schedule; daysToPull holds day
            // offsets from today that must be deleted and fully downloaded again.
            SortedList existingDays = new SortedList();
            SortedList daysToPull = new SortedList();
            int Loop;
            // In replay style, offsets 0, 1, 2, 4, 8, 12 and 13 are always rebuilt; any of them at
            // or beyond datadirectdays is never reached by the day loop below, so with 7 days 8,
            // 12 and 13 have no effect.
            if (replayStyle)
            {
                daysToPull.Add(0, 0);
                daysToPull.Add(1, 1);
                daysToPull.Add(2, 2);
                daysToPull.Add(4, 4);
                daysToPull.Add(8, 8);
                daysToPull.Add(12, 12);
                daysToPull.Add(13, 13);
            }
            else
            {
                for (Loop = 0;Loop < WiRNSMain.config.datadirectdays; Loop ++)
                {
                    daysToPull.Add(Loop, Loop); ;
                }
            }
            SQLiteConnection cnn = WiRNSMain.OpenDatabase(); 
            SQLiteCommand cmd = cnn.CreateCommand();
            DateTime now = DateTime.Now;
            DateTime starttime = now.ToUniversalTime();

            if (replayStyle)
            {
                // Only non-MR programs count, so a day holding nothing but MR rows is treated as
                // missing.
                cmd.CommandText = "select distinct substr(time,1,10) as time from schedules where program NOT LIKE 'MR%'";
                IDataReader rdr;
                rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    existingDays.Add(rdr.GetString(0), rdr.GetString(0));
                }
                rdr.Close();
                for ( Loop = 0; Loop < WiRNSMain.config.datadirectdays; Loop ++)
                {
                    // The day counts as present only if some stored time begins with this
                    // yyyy-MM-dd text of the UTC date.
                    string GuideDate = starttime.AddDays(Loop).ToString("yyyy-MM-dd");
                    
                    if (! existingDays.ContainsKey(GuideDate))
                    {
                        // SortedList.Add throws on a duplicate key; the empty catch skips offsets
                        // already in the fixed set. With 14 days and data only for days 0 to 6,
                        // offsets 7, 9, 10 and 11 are added.
                        try
                        {
                            daysToPull.Add(Loop, Loop);
                        }
                        catch
                        {

                        }
                    }
                }
            }
            // Build list of stations from lineups in replays 

            cmd.CommandText = "select lineup1 from replays where lineup1 IS NOT NULL AND lineup1 != '' UNION select lineup2 from replays where lineup2 IS NOT NULL AND lineup2 != '' UNION select lineup3 from replays where lineup3 IS NOT NULL AND lineup3 != '' ";
            IDataReader replayRdr;
            replayRdr = cmd.ExecuteReader();
            while (replayRdr.Read())
            {
                if (! replayRdr.IsDBNull(0) && replayRdr.GetString(0).Length > 0)
                {
                    lineupName.Add(replayRdr.GetString(0));
                }
            }
            replayRdr.Close();
            for (int i = 0; i < lineupName.Count; i ++)
            {
                // Each lineup's stations are read separately; lineupName is kept because the
                // per-day check below queries by lineup again.
                cmd.CommandText = "select distinct station from lineupmaps as a, lineups as b, stations as c where a.Included='true' AND c.id = a.station AND a.name='" + WiRNSMain.sqlEscape(lineupName[i].ToString()) + "' AND a.name=b.name AND b.included = 'true' AND c.callSign NOT LIKE 'PPV%';";
                replayRdr = cmd.ExecuteReader();
                while (replayRdr.Read())
                {
                    // A station shared by several lineups is listed once, so it is downloaded once
                    // per day.
                    if (! stationIDList.Contains(replayRdr.GetString(0)))
                    {
                        stationIDList.Add(replayRdr.GetString(0));
                    }
                }
                replayRdr.Close();

            }
            cnn.Close();

            // Day windows start at midnight of the current UTC date.
            DateTime startday = starttime.Date;
            
            for (Loop = 0; Loop < WiRNSMain.config.datadirectdays; Loop ++)
            {
                // Each day starts from a fresh copy, so stations removed for one day are still
                // fetched on the next.
                ArrayList localstationIDList = new ArrayList(stationIDList);

                if (daysToPull.ContainsKey(Loop))
                {
                    cnn = WiRNSMain.OpenDatabase(); 
                    cmd = cnn.CreateCommand();

                    IDbTransaction dbTrans = cnn.BeginTransaction();
                    try
                    {
                        // The delete covers the half-open window [day, day + 1) for every station
                        // mapped in any lineup, not only the stations about to be downloaded.
                        cmd.CommandText = "DELETE FROM schedules WHERE station IN (SELECT distinct(a.station) FROM lineupmaps as a, lineups as b WHERE a.name=b.name) AND unixtime < " + WiRNSMain.UnixTime(startday.AddDays(Loop + 1)) + " AND unixtime >= " + WiRNSMain.UnixTime(startday.AddDays(Loop));
                        cmd.ExecuteNonQuery();
                        
                    }
                    catch (Exception DeleteGuideDataException)
                    {
                        if (WiRNSMain.debugMode)
                        {
                            WiRNSMain.DebugLogger.Log("Guide Update Error, Schedule Delete");
                        }
                        // The exception leaves the transaction uncommitted and stops the whole
                        // update, so no later day is processed.
                        throw (DeleteGuideDataException);
                    }   
                    dbTrans.Commit();
                    cnn.Close();
                }
                else
                {
                    cnn = WiRNSMain.OpenDatabase(); 
                    cmd = cnn.CreateCommand();
                    for (int i = 0; i < lineupName.Count; i ++)
                    {
                        // For a day not being rebuilt, any station that already has a non-MR
                        // program in the window is dropped from the copy and keeps its existing
                        // rows.
                        cmd.CommandText = "select distinct a.station from lineupmaps as a, lineups as b, stations as c, schedules as d where a.Included='true' AND c.id = a.station AND a.name = '" + WiRNSMain.sqlEscape(lineupName[i].ToString()) + "' AND a.name = b.name AND b.included = 'true' AND c.callSign NOT LIKE 'PPV%' AND a.station = d.station AND d.program NOT LIKE 'MR%' AND d.unixtime < " + WiRNSMain.UnixTime(startday.AddDays(Loop + 1)) + " AND d.unixtime >= " + WiRNSMain.UnixTime(startday.AddDays(Loop));
                        replayRdr = cmd.ExecuteReader();
                        while (replayRdr.Read())
                        {
                            if (localstationIDList.Contains(replayRdr.GetString(0)))
                            {
                                localstationIDList.Remove(replayRdr.GetString(0));
                            }
                        }
                        replayRdr.Close();
                    }
                    cnn.Close();
                }
                if (localstationIDList.Count > 0)
                {
                    WiRNSMain.WiRNSLogger.Log("Downloading guide information for: " + string.Format("{0:ddd MMM dd}", startday.AddDays(Loop)) + " for " + localstationIDList.Count + " channels.");
                    int startingCopy = 0;
                    int neededCopy = localstationIDList.Count;
                    int actuallyCopied;
                    // actuallyCopied is set to the whole remaining count, so with 40 stations the
                    // first pass requests offset 0, count 40, leaves neededCopy at 0 and the loop
                    // ends.
                    do
                    {
                        actuallyCopied = neededCopy;
                        // The date passed is the current UTC time shifted by the offset, not the
                        // midnight that bounds the delete and the station check.
                        GetGuideData.GetData(starttime.AddDays(Loop), localstationIDList, startingCopy, actuallyCopied);
                        startingCopy += actuallyCopied;
                        neededCopy -= actuallyCopied;
                    } while (neededCopy > 0);
                }
            }
            // These counters are cleared only when every day finished without an exception.
            WiRNSMain.DDAttempt = 0;
            WiRNSMain.guideAttempt = 0;
            WiRNSMain.startDDTimer = false;
            if (WiRNSMain.config.configured)
            {
                DateTime lastDate = DateTime.Now;
                // Opened here: a key held open goes stale when other code writes the key meanwhile.
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration", true);
                // The stamp uses local time, while the guide days above are based on UTC.
                key.SetValue("GuideUpdated", string.Format("{0:yyyy-MM-dd} {1:HH:mm:ss}", lastDate, lastDate));
                key.Close();
            }

            return 0;		}					
	}
}
