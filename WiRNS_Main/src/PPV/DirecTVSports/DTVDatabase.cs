/*
 * Loads sports program and episode data from static collections on DTVSports into the programs,
 * schedules, stations and lineupmaps tables of a SQLite database. ImportPPVData runs four steps in
 * a fixed order. First it deletes schedule rows for a set of package programs, then it replaces
 * program rows. Next it inserts schedule rows for episodes whose channel already has a lineup map,
 * and last it removes stations on channels 700 to 799 that have no schedule rows left. Each step
 * opens its own connection through WiRNSMain.OpenDatabase and closes it itself, and the program
 * and episode steps each wrap their writes in one transaction and log errors rather than rethrow
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Finisar.SQLite;

namespace WiRNS.PPV.DirecTVSports
{
    public class DTVDatabase
    {
        public static string connectionLock = "0";

        public DTVDatabase()
        {


        }
        /// <summary>
        /// Order matters: old package schedules are cleared before new episode rows go in, and
        /// station cleanup runs last so that stations given schedule rows by ProcessEpisodeTable
        /// are kept. A failure in ProcessProgramTable is only logged, so the episode step still
        /// runs.
        /// </summary>
        public void ImportPPVData()
        {
            CleanSched();
            ProcessProgramTable();
            ProcessEpisodeTable();
            CleanStations();


        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; null stays null, which String.Format and string concatenation then
        /// render as an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Deletes schedule rows whose program id matches one of seven fixed titles in programs,
        /// one title after another on a single command. For each title the id from the last
        /// returned row is kept, and the delete runs only when that id is longer than two
        /// characters, so an empty id deletes nothing.
        /// </summary>
        private void CleanSched()
        {

            string s_id = "";


            SQLiteConnection oConn = WiRNSMain.OpenDatabase();
            SQLiteCommand oCmd = oConn.CreateCommand();

            oCmd.CommandText = "SELECT id from programs where title = 'NBA League Pass'";
            IDataReader dr = oCmd.ExecuteReader();
            while (dr.Read())
            {
                s_id = dr.GetString(0);
            }


            dr.Close();


            if (s_id.Length > 2)
            {

                oCmd.CommandText = ("DELETE from schedules where program  = '" + EscapeSql(s_id) + "'");
                oCmd.ExecuteNonQuery();

            }




            oCmd.CommandText = "SELECT id from programs where title = 'Mega March Mania'";
            dr = oCmd.ExecuteReader();
            while (dr.Read())
            {
                s_id = dr.GetString(0);
            }


            dr.Close();


            if (s_id.Length > 2)
            {

                oCmd.CommandText = ("DELETE from schedules where program  = '" + EscapeSql(s_id) + "'");
                oCmd.ExecuteNonQuery();

            }


            dr.Close();
            oCmd.CommandText = "SELECT id from programs where title = 'NHL Center Ice'";
            dr = oCmd.ExecuteReader();
            while (dr.Read())
            {
                s_id = dr.GetString(0);
            }


            dr.Close();


            if (s_id.Length > 2)
            {

                oCmd.CommandText = ("DELETE from schedules where program  = '" + EscapeSql(s_id) + "'");
                oCmd.ExecuteNonQuery();

            }
            dr.Close();
            oCmd.CommandText = "SELECT id from programs where title = 'MLB Extra Innings'";
            dr = oCmd.ExecuteReader();
            while (dr.Read())
            {
                s_id = dr.GetString(0);
            }


            dr.Close();


            if (s_id.Length > 2)
            {

                oCmd.CommandText = ("DELETE from schedules where program  = '" + EscapeSql(s_id) + "'");
                oCmd.ExecuteNonQuery();

            }



            dr.Close();

            oCmd.CommandText = "SELECT id from programs where title = 'ESPN GamePlan'";
            dr = oCmd.ExecuteReader();
            while (dr.Read())
            {
                s_id = dr.GetString(0);
            }


            dr.Close();


            if (s_id.Length > 2)
            {

                oCmd.CommandText = ("DELETE from schedules where program  = '" + EscapeSql(s_id) + "'");
                oCmd.ExecuteNonQuery();

            }


            dr.Close();

            oCmd.CommandText = "SELECT id from programs where title = 'ESPN Full Court'";
            dr = oCmd.ExecuteReader();
            while (dr.Read())
            {
                s_id = dr.GetString(0);
            }


            dr.Close();


            if (s_id.Length > 2)
            {

                oCmd.CommandText = ("DELETE from schedules where program  = '" + EscapeSql(s_id) + "'");
                oCmd.ExecuteNonQuery();

            }



            dr.Close();

            oCmd.CommandText = "SELECT id from programs where title = 'MLS Shootout'";
            dr = oCmd.ExecuteReader();
            while (dr.Read())
            {
                s_id = dr.GetString(0);
            }


            dr.Close();


            if (s_id.Length > 2)
            {

                oCmd.CommandText = ("DELETE from schedules where program  = '" + EscapeSql(s_id) + "'");
                oCmd.ExecuteNonQuery();

            }


            dr.Close();
            oConn.Close();
        }

        /// <summary>
        /// Walks channels 700 through 799, stopping before 800. For each one it takes the station
        /// of the last matching lineupmaps row and checks schedules for any row of that station. If
        /// there is none, the station's rows in stations and lineupmaps are deleted, which is why
        /// this runs after ProcessEpisodeTable has inserted new schedules.
        /// </summary>
        private void CleanStations()
        {
            string s_id = "";
            int n_channel = 700;                                                                        // n_channel is the starting PPV channel

            SQLiteConnection oConn = WiRNSMain.OpenDatabase();

            SQLiteCommand oCmd = oConn.CreateCommand();



            for (; n_channel < 800;)
            {
                oCmd.CommandText = "SELECT station from lineupmaps where channel = '" + n_channel + "'";
                IDataReader dr = oCmd.ExecuteReader();
                while (dr.Read())
                {
                    s_id = dr.GetString(0);
                }


                dr.Close();


                oCmd.CommandText = "SELECT program,station,unixtime,time,unixduration,duration,repeat,stereo,subtitled,hdtv,closeCaptioned,tvRating,partNumber,partTotal from schedules where station = '" + EscapeSql(s_id) + "'";
                dr = oCmd.ExecuteReader();

                // Only whether a first row exists matters; the selected columns are never read.
                if (!dr.Read())
                {
                    dr.Close();
                    //no programs with station, so delete extraneous station entries


                    oCmd.CommandText = ("DELETE from stations where id  = '" + EscapeSql(s_id) + "'");
                    oCmd.ExecuteNonQuery();

                    oCmd.CommandText = ("DELETE from lineupmaps where station  = '" + EscapeSql(s_id) + "'");
                    oCmd.ExecuteNonQuery();


                }
                dr.Close();


                n_channel = n_channel + 1;
            }

            oConn.Close();

            return;
        }





        /// <summary>
        /// Rebuilds the lineupmaps entry for each station in DTVSports.aStations while keeping the
        /// channel's original datefrom. It uses its own connection and logs any exception instead
        /// of rethrowing it.
        /// </summary>
        private void ProcessStationTable()
        {



            WiRNSMain.WiRNSLogger.Log("Processing Station Table...");

            try
            {
                string sID = "";
                string sLineupName = "";
                string sDateTime = "";
                string sTitle = "";

                SQLiteConnection oConn = WiRNSMain.OpenDatabase();

                SQLiteCommand oCmd = oConn.CreateCommand();

                oCmd.CommandText = "SELECT name from lineups";


                IDataReader dr = oCmd.ExecuteReader();

                // A lineup matches when the first space-separated word of its name is directv in
                // any letter case. When several match, the last one read wins, and sLineupName
                // stays empty if none match.
                while (dr.Read())
                {

                    sTitle = dr.GetString(0);

                    string[] test_string = sTitle.Split(' ');

                    if (test_string[0].ToLower() == "directv")                                          // This string is hardcoded as DirectV sports service is typically used with DirectV STB  lineup
                        sLineupName = dr.GetString(0);
                }

                dr.Close();

                foreach (PPVStations pStation in DTVSports.aStations)
                {

                    oCmd.CommandText = "SELECT id FROM stations WHERE callSign = '" + EscapeSql(pStation.sStationCallSign) + "'";
                    dr = oCmd.ExecuteReader();

                    // The last matching stations.id is kept.
                    while (dr.Read())
                    {

                        sID = dr.GetString(0);
                    }

                    dr.Close();

                    char[] PVCharToTrim = { 'P', 'V' };

                    // TrimStart removes any leading run of P and V characters, so a call sign like
                    // PPV701 becomes 701 and PV705 becomes 705; the result is used as the channel
                    // number.
                    pStation.sStationNum = pStation.sStationCallSign.TrimStart(PVCharToTrim);



                    oCmd.CommandText = "SELECT datefrom from lineupmaps where channel = '" + EscapeSql(pStation.sStationNum) + "'";
                    dr = oCmd.ExecuteReader();

                    // Only channels that already have a lineupmaps row are rebuilt. The first
                    // row's datefrom is saved and every row for the channel is deleted. Then
                    // SQLStuff.UpdateLineupMaps is called with the lineup name, station id, saved
                    // datefrom and the station number, passed twice.
                    if (dr.Read())
                    {
                        sDateTime = dr.GetString(0);
                        dr.Close();

                        //delete old mini lineup
                        oCmd.CommandText = ("DELETE from lineupmaps where channel = '" + EscapeSql(pStation.sStationNum) + "'");
                        oCmd.ExecuteNonQuery();

                        //update lineupmaps
                        SQLStuff.UpdateLineupMaps(oCmd, sLineupName, sID.ToString(), pStation.sStationNum, "NULL", sDateTime, "NULL", "NULL", "NULL", "true", pStation.sStationNum);

                    }
                    dr.Close();
                }

                oConn.Close();
            }


            catch (Exception e)
            {
                WiRNSMain.WiRNSLogger.Log(String.Format("Error processing stations: {0}", e.Message));

            }
            WiRNSMain.WiRNSLogger.Log("Done.");
        }

        /// <summary>
        /// Replaces rows in programs with the entries of DTVSports.aPrograms inside one
        /// transaction: each entry's existing row is deleted by id, then a new row is inserted. Any
        /// exception rolls back the whole batch, closes the connection and rethrows to the outer
        /// handler, which only logs it, so one bad entry leaves programs unchanged.
        /// </summary>
        private void ProcessProgramTable()
        {

            string sOldID = "";
            string sNewID = "";



            WiRNSMain.WiRNSLogger.Log("Processing Program Table...");

            try
            {
                IEnumerator Enumerator = DTVSports.aPrograms.GetEnumerator();
                {
                    SQLiteConnection oConn = WiRNSMain.OpenDatabase();

                    SQLiteCommand oCmd = oConn.CreateCommand();
                    IDbTransaction transaction = oConn.BeginTransaction();
                    try
                    {
                    while (Enumerator.MoveNext())
                    {

                        PPVPrograms pProg = (PPVPrograms)Enumerator.Current;


                        sNewID = pProg.sProgramID;




                        // Consecutive entries sharing an id trigger only one delete, before the
                        // first of them.
                        if (sNewID != sOldID)
                        {

                            string sCommand2 = String.Format("DELETE FROM programs WHERE id = '{0}'", EscapeSql(pProg.sProgramID));



                            oCmd.CommandText = sCommand2;
                            oCmd.ExecuteNonQuery();

                            sOldID = sNewID;
                        }


                        // The series value is the EPG id minus its first character; an empty or
                        // null sEPGID throws here and rolls back the batch.
                        string test_sEPGID = pProg.sEPGID.Substring(1);


                        string strSQLFormat = "VALUES ('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}')";


                        // Argument order must match the column list in the insert: id, series,
                        // title, subtitle, description, mpaaRating, starRating, runtime, year,
                        // showType, colorCode. Subtitle, runtime and colorCode get a single space,
                        // and every row is rated PG-13 with show type Sports.
                        var sPart = String.Format(strSQLFormat,
                                                    EscapeSql(pProg.sProgramID),                        // 0 ProgramID
                                                    EscapeSql(test_sEPGID),                             // 1
                                                    pProg.sTitle,                                       // DTVSports doubled its quotes
                                                    " ",
                                                    pProg.sDescription,
                                                    "PG-13",
                                                    EscapeSql(pProg.sStars),
                                                    " ",
                                                    EscapeSql(pProg.sProgramYear),
                                                    "Sports",                                           // 9 show type
                                                    " "
                                                 );

                        oCmd.CommandText = ("INSERT into programs (id, series, title, subtitle, description, mpaaRating, starRating, runtime, year, showType, colorCode)") + sPart;

                        oCmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        oConn.Close();
                        throw;
                    }
                    oConn.Close();
                }


            }
            catch (Exception e)
            {
                // On failure the transaction has already been rolled back and the connection
                // closed.
                WiRNSMain.WiRNSLogger.Log(String.Format("Error processing PROGRAM_TABLE: {0}", e.Message));

            }
            WiRNSMain.WiRNSLogger.Log("Done.");
        }

        /// <summary>
        /// Inserts one schedules row per entry of DTVSports.aEpisodes, all in one transaction that
        /// is rolled back, closed and rethrown to the logging handler on any error. Episodes whose
        /// channel has no lineupmaps station are skipped, so channels must already be mapped before
        /// this runs.
        /// </summary>
        private void ProcessEpisodeTable()
        {
            string sChannelName = "";

            WiRNSMain.WiRNSLogger.Log("Processing Episode Table...");

            try
            {


                SQLiteConnection oConn = WiRNSMain.OpenDatabase();
                SQLiteCommand oCmd = oConn.CreateCommand();
                IDbTransaction transaction = oConn.BeginTransaction();
                try
                {
                IEnumerator Enumerator = DTVSports.aEpisodes.GetEnumerator();




                while (Enumerator.MoveNext())
                {
                    PPVEpisode pEpis = (PPVEpisode)Enumerator.Current;

                    // sDate counts whole days and sStartTime seconds; e.g. sDate 15000 and
                    // sStartTime 3600 give 15000 * 86400 + 3600 = 1296003600. Non-numeric text
                    // makes Convert.ToInt32 throw and rolls back the batch.
                    int n_startingUnix = Convert.ToInt32(pEpis.sDate) * 86400 + Convert.ToInt32(pEpis.sStartTime);

                    // The getMyTimeZoneOffset value less 0.5, times 3600, is added; with a value
                    // of -5 that is -5.5 * 3600 = -19800, moving the example to 1295983800.
                    n_startingUnix = n_startingUnix + Convert.ToInt32((WiRNSMain.getMyTimeZoneOffset() - 0.5) * 60 * 60);

                    DateTime dtStarting = WiRNSMain.MakeTime(n_startingUnix);
                    // The Z is literal text; the digits are whatever MakeTime returned, with no
                    // conversion applied here.
                    string sStarting = string.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", dtStarting);




                    //get station ID out of LineupMaps, as this will be used later when we're inserting Episodes.
                    oCmd.CommandText = "SELECT name,station,channel,channelMinor,datefrom,dateto,onAirFrom,onAirTo FROM lineupmaps where channel = '" + EscapeSql(pEpis.sChannel.Substring(3)) + "'";
                    // The channel looked up is sChannel minus its first three characters; a value
                    // shorter than three characters throws and rolls back the batch.
                    IDataReader dr = oCmd.ExecuteReader();

                    sChannelName = "";

                    while (dr.Read())
                    {
                        // Column 1 is station; when several rows match, the last one's station is
                        // used.
                        sChannelName = dr.GetString(1);
                    }
                    dr.Close();


                    // A station id of one character or less counts as not found, and the episode
                    // is skipped without error.
                    if (sChannelName.Length > 1)
                    {



                        //generate duration
                        int n_DurationSeconds = Convert.ToInt32(pEpis.sDuration);
                        // The duration in seconds is passed through MakeTime and only the hour and
                        // minute fields of the result are printed, giving text such as PT01H30M;
                        // any day part of the result does not appear.
                        DateTime dt = WiRNSMain.MakeTime(n_DurationSeconds);

                        string sDuration = String.Format("PT{0:HH}H{0:mm}M", dt);



                        string strSQLFormat2 = "VALUES ('{0}','{1}','{2}','{3}','{4}','{5}')";
                        // unixtime gets the computed second count and unixduration the raw
                        // sDuration text; the other schedules columns are left out of the insert.
                        var sEpis = String.Format(strSQLFormat2,
                                                                    EscapeSql(pEpis.sProgramID),
                                                                    EscapeSql(sChannelName),
                                                                    n_startingUnix,
                                                                    sStarting,
                                                                    EscapeSql(pEpis.sDuration),
                                                                    sDuration
                                                                    );

                        oCmd.CommandText = ("INSERT into schedules (program, station, unixtime, time, unixduration, duration)") + sEpis;


                        oCmd.ExecuteNonQuery();
                    }
                }


                transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    oConn.Close();
                    throw;
                }
                oConn.Close();
            }
            catch (Exception e)
            {
                WiRNSMain.WiRNSLogger.Log(String.Format("Error processing episodes: {0}", e.Message));

            }
            WiRNSMain.WiRNSLogger.Log("Done.");
        }









    }













}
