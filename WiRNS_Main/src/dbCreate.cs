/*
 * Checks, creates and migrates the SQLite schema of wirns.db and of dnra.db, ivsxfer.db and
 * shows.db at startup. CreateDatabase(bool) snapshots the files, runs dbIntact and compares the
 * stored BuildDate with the write time of WiRNS_Main.dll, then calls CreateDatabase(bool, bool),
 * which declares every table and index through CheckTable and CheckIndex. CheckTable leaves a
 * "<table>_temp" copy of each declared table and CheckIndex builds "<index>_temp" on it. These
 * copies serve as the list of what should exist, so CleanupTables and CleanupIndexes drop
 * main-database objects that have no copy, and CleanTempTables must run after them. The static
 * integrityFailed flag, set by dbIntact, makes CheckIndex rebuild every index and drives the
 * repair retries.
 */
using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Finisar.SQLite;

namespace WiRNS
{
	/// <summary>
	/// Static helpers only; shared state lives in the static fields below and in the database
	/// files.
	/// </summary>
	internal class DBCreate
	{
		/// <summary>
		/// These three fields are computed once, when the class is first initialized, and never
		/// refreshed. So methodBase.Name, which every OpenDatabase call for the extra databases
		/// receives, names a frame of that initialization stack, not the method currently running.
		/// </summary>
		public static StackTrace stackTrace = new StackTrace();
		public static StackFrame stackFrame = stackTrace.GetFrame(1);
		public static MethodBase methodBase = stackFrame.GetMethod();

        /// <summary>
        /// Set by dbIntact and read by both CreateDatabase overloads and CheckIndex. While it is
        /// true, CheckIndex treats every table as changed, and an index it cannot create drops its
        /// whole table.
        /// </summary>
        public static bool integrityFailed = false;
		/// <summary>
		/// Entry point for startup checking. With createDB false, a failed integrity check or a
		/// BuildDate that no longer matches WiRNS_Main.dll sets tableChanged. With createDB true,
		/// tableChanged stays false and createDB alone triggers the schema pass.
		/// </summary>
		public static void CreateDatabase(bool createDB)
		{
			WiRNSMain.WiRNSLogger.Log("Checking Database...");
			bool tableChanged = false;
			// Make sure we have our log directory
			WiRNSMain.StartWiRNSLog();
			// Snapshots are taken before any schema work, so the .startup copies hold the files as
			// they were before this run touched them.
			if (!createDB)
			{
                // Let's backup our main database at Startup so it is as it was before this startup.
                WiRNSMain.BackupDatabase(WiRNSMain.aPath + @"\WiRNS.db.startup", false);
                WiRNSMain.BackupDatabase("dnra.db", "dnra.db.startup");
                WiRNSMain.BackupDatabase("ivsxfer.db", "ivsxfer.db.startup"); 
                WiRNSMain.BackupDatabase("shows.db", "shows.db.startup");

                // Integrity Check of the database. If failed we need to rebuild.
                if (dbIntact())
                {
                    SQLiteConnection _conn = WiRNSMain.OpenDatabase(createDB);
                    SQLiteCommand _cmd = _conn.CreateCommand();
                    // SQLite reads a double-quoted token that names no column as a string literal,
                    // so "BuildDate" here and in the other system queries compares as text.
                    _cmd.CommandText = "select value from system WHERE parameter = \"BuildDate\"";
                    IDataReader _dr = _cmd.ExecuteReader();

                    try
                    {
                        if (_dr.Read())
                        {
                            // BuildDate holds the DLL write time as formatted by
                            // DateTime.ToString() at the last schema pass, and the same formatting
                            // is used here. A new WiRNS_Main.dll with a different write time makes
                            // the strings differ and forces the pass.
                            if (_dr.GetString(0) != File.GetLastWriteTime(WiRNSMain.aPath + @"\WiRNS_Main.dll").ToString())
                            {
                                tableChanged = true;
                            }
                        }
                        else
                        {
                            // A missing BuildDate row also forces the pass, and so does any read
                            // error caught below, such as a missing system table.
                            tableChanged = true;
                        }
                    }
                    catch
                    {
                        tableChanged = true;
                    }

                    _dr.Close();
                    _conn.Close();
                }
                else
                {
                    // A failed check skips the BuildDate read and leaves integrityFailed true,
                    // which makes the forced schema pass rebuild every index.
                    WiRNSMain.WiRNSLogger.Log("Attempting database repair...");
                    tableChanged = true;
                }
            }

            // Does nothing unless createDB or tableChanged is true; otherwise it returns without
            // opening the database.
            CreateDatabase(createDB, tableChanged);

            // If integrityFailed is again true we will first try to restore from the backuped database and then try recovering.
            if (integrityFailed)
            {
                // integrityFailed still holds the first dbIntact result here, since the schema
                // pass never resets it. dbIntact runs again and resets the flag. If the file is
                // still damaged, BackupDatabase is called with the .bak and .startup names when
                // the .bak exists, a forced pass runs with integrityFailed true, and a third
                // failure falls back to CreateDatabase(true, false).
                if (!dbIntact())
                {
                    WiRNSMain.WiRNSLogger.Log("Attempting second database repair...");
                    if (File.Exists(WiRNSMain.aPath + @"\wirns.db.bak"))
                        WiRNSMain.BackupDatabase("wirns.db.bak", "wirns.db.startup");
                    CreateDatabase(false, true);

                    if (!dbIntact())
                    {
                        WiRNSMain.WiRNSLogger.Log("Database repair failed, rebuilding...");
                        CreateDatabase(true, false);
                    }
                }
                // VACUUM runs after any repair attempt, whether or not the later checks passed.
                WiRNSMain.VacuumDatabase();
            }

            // The same .startup names used at the start are passed to BackupDatabase again, now
            // with the flag set to true, after every check and repair has finished.
            WiRNSMain.BackupDatabase(WiRNSMain.aPath + @"\wirns.db.startup", true);
            WiRNSMain.BackupDatabase("dnra.db.startup", true);
            WiRNSMain.BackupDatabase("ivsxfer.db.startup", true);
            WiRNSMain.BackupDatabase("shows.db.startup", true);
            WiRNSMain.WiRNSLogger.Log("Done Checking Database");
         }

		

		/// <summary>
		/// Declares the full schema of all four databases in a fixed order. For each table,
		/// CheckTable rebuilds it on a definition mismatch; its result then forces CheckIndex to
		/// recreate that table's indexes and runs backfill updates for columns the stored rows
		/// lack. The tableChanged argument only gates entry, since the first CheckTable result
		/// overwrites it.
		/// </summary>
		public static void CreateDatabase(bool createDB, bool tableChanged)
		{
			string CommandText;

			if (createDB || tableChanged)
			{
				SQLiteConnection _conn;
				SQLiteCommand _cmd;


				CommandText = "";

				// Leftover _temp tables from an interrupted run are dropped first. Otherwise
				// CheckTable's CREATE TABLE x_temp would fail on the existing name and report the
				// table as unchecked.
				if (!createDB)
				{
					CleanTempTables();
				}

				_conn = WiRNSMain.OpenDatabase(createDB);
				_cmd = _conn.CreateCommand();
				// SQLite applies page_size only to a database with no content yet or at the next
				// VACUUM. On an existing file this statement alone does not change the page size.
				_cmd.CommandText = "PRAGMA page_size=4096";
				_cmd.ExecuteNonQuery();

				bool oldFormat = false;

				if (createDB)
				{
					WiRNSMain.WiRNSLogger.Log("Creating Database...");
				}
				else
				{
					// Version is the format marker set to "1" near the end of this method. Any
					// other value, a missing row or a read error marks the data as old format,
					// which turns on the conversions below.
					_cmd.CommandText = "select value from system WHERE parameter = \"Version\"";
					IDataReader _dr;

					_dr = _cmd.ExecuteReader();
					try
					{
						if (_dr.Read())
						{
							if (_dr.GetString(0) != "1")
							{
								 oldFormat = true;
							}
						}
						else
						{
							oldFormat = true;
						}
					}
					catch
					{
						oldFormat = true;
					}
					_dr.Close();

					if(oldFormat)
					{
						WiRNSMain.WiRNSLogger.Log("Upgrading Database...");
					}


				}

				CommandText = "CREATE TABLE stations " +
						"(id TEXT,callSign TEXT,name TEXT,affiliate TEXT,fccChannelNumber INTEGER,originalCallSign TEXT)";

				tableChanged = CheckTable(_cmd, CommandText);

				// After CheckTable returns true, the table has the declared columns and any rows
				// in it may have NULL in originalCallSign, so that column is seeded from callSign.
				// Errors are ignored so a failed backfill does not stop the pass.
				if (tableChanged) {
					try {
						_cmd.CommandText =
							"UPDATE stations " +
							"SET originalCallSign = callSign " +
							"WHERE originalCallSign IS NULL";
						_cmd.ExecuteNonQuery();
					} catch {
					}
				}

				CommandText = "CREATE INDEX idx_stations_id " +
						"ON stations(id)";
				// Passing this table's CheckTable result forces the index to be dropped and
				// recreated whenever the table was rebuilt.
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX idx_stations_name " +
				  "ON stations(name)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX idx_stations_callsign " +
				  "ON stations(callsign)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX idx_stations_affiliate " +
				  "ON stations(affiliate)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				if (oldFormat)
				{

					// Each '~' becomes a single quote, because '''' is an SQL literal holding one
					// quote character; a stored Don~t becomes Don't. The old-format blocks below
					// apply the same conversion to the text columns of each table.
					_cmd.CommandText = "Update stations set " +
						"callSign = replace(callSign, '~', '''')," +
						"name = replace(name, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				CommandText = "CREATE TABLE lineups " +
						"(name TEXT,device TEXT,type TEXT,postalCode TEXT,headendid TEXT,irb_data TEXT,included TEXT DEFAULT 'false',WiRNSHeadEnd TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);

				CommandText = "CREATE UNIQUE INDEX idx_lineups_name " +
						"ON lineups(name,headendid)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX idx_lineups_device " +
						"ON lineups(device)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX idx_lineups_type " +
						"ON lineups(type)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				if (oldFormat)
				{

					_cmd.CommandText = "Update lineups set " +
						"name = replace(name, '~', '''')," +
						"device = replace(device, '~', '''')," +
						"type = replace(type, '~', '''')," +
						"postalCode = replace(postalCode, '~', '''')," +
						"headendid = replace(headendid, '~', '''')," +
						"irb_data = replace(irb_data, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				CommandText = "CREATE TABLE lineupmaps " +
						"(name TEXT,station TEXT,channel TEXT,channelMinor TEXT,datefrom TEXT,dateto TEXT,onAirFrom TEXT,onAirTo TEXT,Included TEXT DEFAULT 'true',originalChannel TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);

				if (tableChanged) {
					try {
						_cmd.CommandText =
							"UPDATE lineupmaps " +
							"SET originalChannel = channel " +
							"WHERE originalChannel IS NULL";
						_cmd.ExecuteNonQuery();
					} catch {
					}
				}
	
				CommandText = "CREATE INDEX idx_lineupmaps_station " +
						"ON lineupmaps(station)";
				CheckIndex(_cmd, tableChanged,  CommandText);
	
				CommandText = "CREATE INDEX idx_lineupmaps_channel " +
						"ON lineupmaps(channel)";
				CheckIndex(_cmd, tableChanged,  CommandText);
	
				if (oldFormat)
				{
	
					_cmd.CommandText = "Update lineupmaps set " +
						"name = replace(name, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				CommandText = "CREATE TABLE schedules " +
						"(program TEXT,station TEXT,unixtime INTEGER,time TEXT,unixduration INTEGER,duration TEXT,repeat TEXT,stereo TEXT,subtitled TEXT,hdtv TEXT,closeCaptioned TEXT,tvRating TEXT,partNumber INTEGER DEFAULT 0,partTotal INTEGER DEFAULT 0,suzuki TEXT,sap TEXT,letterbox TEXT)";

				tableChanged = CheckTable(_cmd, CommandText);

				CommandText = "CREATE INDEX id_schedules_program " +
						"ON schedules(program)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX id_schedules_station " +
						"ON schedules(station)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX id_schedules_unixtime " +
						"ON schedules(unixtime)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX id_schedules_unixduration " +
						"ON schedules(unixduration)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				if (tableChanged) {
					try {
						// Rows without suzuki take the class of the programGenre row whose id
						// equals the program and whose relevance is NULL. programGenre is checked
						// only further down, so this reads whatever it holds now, and any error is
						// ignored.
						_cmd.CommandText =
							"UPDATE schedules " +
							"SET suzuki = (SELECT class FROM programGenre where id = program AND relevance is null) " +
							"WHERE suzuki is null";
						_cmd.ExecuteNonQuery();
					} catch {
					}
				}

				if (oldFormat)
				{
	
					_cmd.CommandText = "Update schedules set " +
						"program = replace(program, '~', '''')," +
						"station = replace(station, '~', '''')," +
						"time = replace(time, '~', '''')," +
						"duration = replace(duration, '~', '''')," +
						"tvRating = replace(tvRating, '~', '''')," +
						"partNumber = replace(partNumber, '~', '''')," +
						"partTotal = replace(partTotal, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				CommandText = "CREATE TABLE programs " +
						"(id TEXT,series TEXT,title TEXT,subtitle TEXT,description TEXT,mpaaRating TEXT,starRating TEXT,runtime TEXT,year INTEGER,showType TEXT,colorCode TEXT,originalAirDate TEXT,syndicatedEpisodeNumber TEXT,advisories TEXT)";

				tableChanged = CheckTable(_cmd, CommandText);

				CommandText = "CREATE UNIQUE INDEX idx_programs_id " +
						"ON programs(id)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX idx_programs_series " +
						"ON programs(series)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX idx_programs_title " +
						"ON programs(title)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX idx_programs_description " +
						"ON programs(description)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				if (oldFormat)
				{
	
					_cmd.CommandText = "Update programs set " +
						"id = replace(id, '~', '''')," +
						"series = replace(series, '~', '''')," +
						"title = replace(title, '~', '''')," +
						"subtitle = replace(subtitle, '~', '''')," +
						"description = replace(description, '~', '''')," +
						"mpaaRating = replace(mpaaRating, '~', '''')," +
						"starRating = replace(starRating, '~', '''')," +
						"runtime = replace(runtime, '~', '''')," +
						"year = replace(year, '~', '''')," +
						"showType = replace(showType, '~', '''')," +
						"colorCode = replace(colorCode, '~', '''')," +
						"originalAirDate = replace(originalAirDate, '~', '''')," +
						"syndicatedEpisodeNumber = replace(syndicatedEpisodeNumber, '~', '''')," +
						"advisories = replace(advisories, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				if (oldFormat)
				{
					// Collapse given/surname into fullname and remove non-standard characters at same time
					CommandText = "CREATE TABLE productionCrew  " +
							"(id TEXT,role TEXT,givenname TEXT,surname TEXT,provider TEXT,fullname TEXT)";
					// In old format, productionCrew is first checked against the six-column
					// layout, so stored rows keep givenname and surname while fullname is filled.
					// For givenname 'Ann' and surname NULL, the expression gives 'Ann ' and TRIM
					// leaves 'Ann'; givenname and surname are then cleared.
					tableChanged = CheckTable(_cmd, CommandText);
					if (tableChanged) {
						try {
							_cmd.CommandText =
								"UPDATE productionCrew " +
								"SET fullname = TRIM(CASE WHEN givenname IS NULL THEN '' ELSE givenname END || ' ' || CASE WHEN surname IS NULL THEN '' ELSE surname END), givenname = NULL, surname = NULL " +
								"WHERE fullname IS NULL";
							_cmd.ExecuteNonQuery();
						} catch {
						}
					}
					// To drop givenname and surname, the table is rebuilt in one transaction. Rows
					// are copied, with tildes converted, into a temporary table; the table is
					// dropped and recreated with four columns; the rows are copied back; and the
					// temporary table is dropped.
					_cmd.CommandText = "BEGIN TRANSACTION";
					_cmd.ExecuteNonQuery();
					_cmd.CommandText = "CREATE TEMPORARY TABLE productionCrew_backup  " +
						"(id TEXT,role TEXT,fullname TEXT,provider TEXT)";
					_cmd.ExecuteNonQuery();
					_cmd.CommandText =
						"INSERT INTO productionCrew_backup " +
						"SELECT replace(id, '~', ''''), replace(role, '~', ''''), replace(fullname, '~', ''''), provider FROM productionCrew";
					_cmd.ExecuteNonQuery();
					_cmd.CommandText = "DROP TABLE productionCrew";
					_cmd.ExecuteNonQuery();
					_cmd.CommandText = "CREATE TABLE productionCrew  " +
						"(id TEXT,role TEXT,fullname TEXT,provider TEXT)";
					_cmd.ExecuteNonQuery();
					_cmd.CommandText =
						"INSERT INTO productionCrew " +
						"SELECT id, role, fullname, provider FROM productionCrew_backup";
					_cmd.ExecuteNonQuery();
					_cmd.CommandText = "DROP TABLE productionCrew_backup";
					_cmd.ExecuteNonQuery();
					_cmd.CommandText = "COMMIT";
					_cmd.ExecuteNonQuery();
					// Forced true because the table was just rebuilt outside CheckTable, so
					// CheckIndex recreates idx_productionCrew_id instead of comparing it.
					tableChanged = true;
				} else {
					CommandText = "CREATE TABLE productionCrew  " +
							"(id TEXT,role TEXT,fullname TEXT,provider TEXT)";
					tableChanged = CheckTable(_cmd, CommandText);
				}

				CommandText = "CREATE INDEX idx_productionCrew_id " +
						"ON productionCrew(id)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE TABLE programGenre " +
						"(id TEXT,class TEXT,relevance INTEGER)";
				tableChanged = CheckTable(_cmd, CommandText);
	
				CommandText = "CREATE INDEX idx_programGenre_id " +
						"ON programGenre(id)";
				CheckIndex(_cmd, tableChanged,  CommandText);
	
				CommandText = "CREATE INDEX idx_programGenre_class " +
						"ON programGenre(class)";
				CheckIndex(_cmd, tableChanged,  CommandText);
	
				if (oldFormat)
				{
	
					_cmd.CommandText = "Update programGenre set " +
						"id = replace(id, '~', '''')," +
						"class = replace(class, '~', '''')," +
						"relevance = replace(relevance, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				CommandText = "CREATE TABLE replays " +
						"(name TEXT,serialnumber TEXT,lineup1 TEXT,lineup2 TEXT,lineup3 TEXT,ipaddress TEXT,type INTEGER,isn TEXT,port TEXT,ivsNickname TEXT,proxyGuide TEXT,doPoopli TEXT,doIVSBase TEXT,lastNetConnect TEXT,includeReceived TEXT,doJIT TEXT DEFAULT 'True',IVSIntercept TEXT DEFAULT 'False',RemoteReplay TEXT DEFAULT 'False',color TEXT,quality INTEGER DEFAULT 2,keep INTEGER DEFAULT 5,guaranteed INTEGER DEFAULT 0,category TEXT DEFAULT 'Uncategorized',doPhotoGuide TEXT DEFAULT 'True',enabled TEXT DEFAULT 'True',unit INTEGER DEFAULT 0)";
				tableChanged = CheckTable(_cmd, CommandText);

				CommandText = "CREATE INDEX idx_replays_serial " +
						"ON replays(serialnumber)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				if (oldFormat)
				{

					_cmd.CommandText = "Update replays set " +
						"lineup1 = replace(lineup1, '~', '''')," +
						"lineup2 = replace(lineup2, '~', '''')," +
						"lineup3 = replace(lineup3, '~', '''')";
					_cmd.ExecuteNonQuery();
				}
				else if (tableChanged) {
					// _unit value added after initial release, so we need to fill new empty field with default
					try {
						_cmd.CommandText =
							"UPDATE replays " +
							"SET unit = 0 " +
							"WHERE unit IS NULL";
						_cmd.ExecuteNonQuery();
					} catch {
					}
				}

				CommandText = "CREATE TABLE todo " +
						"(serialnumber TEXT,provider TEXT,program TEXT,station TEXT,unixtime INTEGER,tuning INTEGER,conflict INTEGER,priority REAL,PrePad INTEGER,PostPad INTEGER,channelType INTEGER,autorecord INTEGER,showduration INTEGER,guideduration INTEGER,guidetime INTEGER,showstart INTEGER,showend INTEGER,guidestart INTEGER,guideend INTEGER,channelID INTEGER,daysofweek INTEGER,category INTEGER,keep INTEGER,partNumber INTEGER,partTotal INTEGER,clawfoot TEXT,guaranteed INTEGER,quality INTEGER,repeat INTEGER,weight INTEGER)";
				tableChanged = CheckTable(_cmd, CommandText);
	
				CommandText = "CREATE INDEX idx_todo_serialnumbers " +
						"ON todo(serialnumber)";
				CheckIndex(_cmd, tableChanged,  CommandText);
	
				CommandText = "CREATE INDEX idx_todo_channelID " +
						"ON todo(channelID)";
				CheckIndex(_cmd, tableChanged,  CommandText);
	
				CommandText = "CREATE INDEX idx_todo_program " +
						"ON todo(program)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				if (oldFormat)
				{

					_cmd.CommandText = "Update todo set " +
						"provider = replace(provider, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				CommandText = "CREATE TABLE replayguide " +
						"(serialnumber TEXT,program TEXT,episode TEXT,description TEXT,recordtime TEXT,duration TEXT,quality TEXT,showid TEXT,channel TEXT,channelID TEXT,actors TEXT,gueststars TEXT,producers TEXT,director TEXT,GOPcount TEXT,tuning TEXT,tmsID TEXT,callSign TEXT,stationName TEXT,mpaaRating TEXT,tvRating TEXT,MovieRecord TEXT,Suzuki TEXT,Flags TEXT,Category TEXT,downloaded TEXT DEFAULT 'false',duplicate TEXT,partNumber INTEGER,partTotal INTEGER,ProgramFlag TEXT,timesSent INTEGER,startTimeGMT STRING,hidden STRING)";
				tableChanged = CheckTable(_cmd, CommandText);

				CommandText = "CREATE INDEX idx_replayguide_serialnumbers " +
						"ON replayguide(serialnumber)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX idx_replayguide_channelID " +
						"ON replayguide(channelID)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				if (oldFormat)
				{

					_cmd.CommandText = "Update replayguide set " +
						"program = replace(program, '~', '''')," +
						"episode = replace(episode, '~', '''')," +
						"description = replace(description, '~', '''')," +
						"channel = replace(channel, '~', '''')," +
						"actors = replace(actors, '~', '''')," +
						"gueststars = replace(gueststars, '~', '''')," +
						"producers = replace(producers, '~', '''')," +
						"director = replace(director, '~', '''')," +
						"stationName = replace(stationName, '~', '''')," +
						"Category = replace(Category, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				CommandText = "CREATE TABLE ppv " +
						"(driver TEXT,provider TEXT,timezone TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);

				CommandText = "CREATE TABLE PoopliHider " +
						"(serialnumber TEXT,type TEXT,id TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);
				CommandText = "CREATE TABLE downloadshows " +
						"(replay TEXT,showid TEXT,filename TEXT,category TEXT,program TEXT,description TEXT,actors TEXT,guests TEXT,producer TEXT,director TEXT,channelID TEXT,episode TEXT,xmlDate TEXT,tvRating TEXT,MovieRecord TEXT,xmlTime TEXT,ProgramFlag TEXT,MPEGtype TEXT,quality TEXT,durSecs TEXT,GOPcount TEXT,tuning TEXT,callSign TEXT,stationName TEXT,tmsID TEXT,Flags TEXT,Suzuki TEXT,mpgSize TEXT,totalSpace TEXT,channelName TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);

				if (oldFormat)
				{
					_cmd.CommandText = "Update downloadshows set " +
						"filename = replace(filename, '~', '''')," +
						"category = replace(category, '~', '''')," +
						"program = replace(program, '~', '''')," +
						"description = replace(description, '~', '''')," +
						"actors = replace(actors, '~', '''')," +
						"guests = replace(guests, '~', '''')," +
						"producer = replace(producer, '~', '''')," +
						"director = replace(director, '~', '''')," +
						"episode = replace(episode, '~', '''')," +
						"stationName = replace(stationName, '~', '''')," +
						"channelName = replace(channelName, '~', '''')";
					_cmd.ExecuteNonQuery();
				}
				CommandText = "CREATE TABLE categories " +
						"(serialnumber TEXT,categoryID INTEGER,categoryName TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);

				CommandText = "CREATE INDEX idx_categories_serial " +
						"ON categories(serialnumber)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				if (oldFormat)
				{	
					_cmd.CommandText = "Update categories set " +
						"categoryName = replace(categoryName, '~', '''')";
					_cmd.ExecuteNonQuery();
				}
				CommandText = "CREATE TABLE isn " +
						"(nickname TEXT,isn TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);

				CommandText = "CREATE UNIQUE INDEX idx_isn_isn " +
						"ON isn(isn)";
				CheckIndex(_cmd, tableChanged,  CommandText);
				CommandText = "CREATE TABLE favorites " +
						"(name TEXT,channels TEXT,provider TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);

				CommandText = "CREATE UNIQUE INDEX idx_favorites_name " +
						"ON favorites(name,provider)";
				CheckIndex(_cmd, tableChanged,  CommandText);
	
				CommandText = "CREATE TABLE sendRequests " +
						"(requester TEXT,title TEXT,episode TEXT,isn TEXT,showTime TEXT,status TEXT,source TEXT DEFAULT 'Poopli',localReplay TEXT,localISN TEXT,localSerial TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);
	
				CommandText = "CREATE UNIQUE INDEX idx_sendRequests " +
						"ON sendRequests(title,episode,isn,showTime)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				if (oldFormat)
				{
	
					_cmd.CommandText = "Update sendRequests set " +
						"requester = replace(requester, '~', '''')," +
						"title = replace(title, '~', '''')," +
						"episode = replace(episode, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				CommandText = "CREATE TABLE triggerEvents " +
						"(event TEXT,result TEXT,sequence INTEGER,process TEXT,arguments TEXT,frequency TEXT,timerType TEXT,year INTEGER,month INTEGER,day INTEGER,hour INTEGER,minute INTEGER,everyNumber INTEGER,everyPeriod TEXT,enabled TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);
	
				CommandText = "CREATE UNIQUE INDEX idx_triggerEvents " +
						"ON triggerEvents(event,result,sequence)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				// AUTOINCREMENT makes SQLite keep a sqlite_sequence table, which CleanupTables
				// skips by name.
				CommandText = "CREATE TABLE jitRecording " +
						"(jit INTEGER PRIMARY KEY AUTOINCREMENT, title TEXT,actor TEXT,description TEXT,channels TEXT,lowChannel INTEGER DEFAULT 0,highChannel INTEGER DEFAULT 999999,startTime TEXT,endTime TEXT,replay TEXT,tryAll TEXT DEFAULT 'N',priority INTEGER DEFAULT 1,firstRun TEXT DEFAULT 'N',dnra TEXT DEFAULT 'N',excludeDesc TEXT DEFAULT 'N',quality TEXT DEFAULT '2',jitLimit INTEGER DEFAULT 0,enabled TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);

				if (oldFormat)
				{

					_cmd.CommandText = "Update jitRecording set " +
						"title = replace(title, '~', '''')," +
						"description = replace(description, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				CommandText = "CREATE TABLE showPaths " +
						"(pathkey INTEGER PRIMARY KEY, path TEXT,enabled TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);
				CommandText = "CREATE TABLE replayShowPaths " +
						"(serialnumber TEXT, pathkey INTEGER,type TEXT DEFAULT \"guide\")";
				tableChanged = CheckTable(_cmd, CommandText);

				// We should only have to create a trigger if it does not exist.
				try {
					// Triggers are created after replays and showPaths are checked, because
					// dropping a table in SQLite also drops its triggers; a rebuilt table gets
					// them back here. They delete replayShowPaths rows whose replay serial number
					// or path key was deleted.
					_cmd.CommandText =
						"CREATE TRIGGER replay_delete " +
						"DELETE ON replays " +
						"BEGIN DELETE FROM replayShowPaths " +
						"WHERE serialnumber = old.serialnumber; END;";
					_cmd.ExecuteNonQuery();
				} catch (Exception) { // Trigger most likely already exists
				}
				// We should only have to create a trigger if it does not exist.
				try {
					_cmd.CommandText =
						"CREATE TRIGGER showPaths_delete " +
						"DELETE ON showPaths " +
						"BEGIN DELETE FROM replayShowPaths " +
						"WHERE replayShowPaths.pathkey=old.pathkey; END;";
					_cmd.ExecuteNonQuery();
				} catch (Exception) { // Trigger most likely already exists
				}


			
	
				CommandText = "CREATE TABLE tmsremap " +
						"(provider TEXT,channel TEXT,tmsID TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);
	
				CommandText = "CREATE TABLE system " +
						"(parameter TEXT,value TEXT)";
				tableChanged = CheckTable(_cmd, CommandText);
	
				CommandText = "CREATE UNIQUE INDEX idx_system " +
						"ON system(parameter,value)";
				CheckIndex(_cmd, tableChanged,  CommandText);
	
				// Records the DLL write time so the next startup skips the schema pass until the
				// DLL changes. When no row was updated, the row is inserted. Version is set to "1"
				// below the same way, which ends old-format handling on later runs.
				_cmd.CommandText = "update system set value = \"" +
					System.IO.File.GetLastWriteTime(WiRNSMain.aPath + @"\WiRNS_Main.dll").ToString() +
					"\" WHERE parameter = \"BuildDate\"";
				int i_Cnt = _cmd.ExecuteNonQuery();
				if(i_Cnt == 0)
				{
					_cmd.CommandText = "insert into system(parameter,value) values (\"BuildDate\",\"" +
						System.IO.File.GetLastWriteTime(WiRNSMain.aPath + @"\WiRNS_Main.dll").ToString() +
						"\")";
					_cmd.ExecuteNonQuery();
				}

				_cmd.CommandText = "update system set value = \"1\" WHERE parameter = \"Version\"";
				i_Cnt = _cmd.ExecuteNonQuery();
				if(i_Cnt == 0)
				{
					_cmd.CommandText = "insert into system(parameter,value) values (\"Version\",\"1\")";
					_cmd.ExecuteNonQuery();
				}

				// Each name is inserted as a system row with parameter Event. While the unique
				// index on system(parameter,value) exists, names already present are rejected, and
				// the empty catch ignores that, so each name is stored once.
				string[] events = new string[] {
					"Update Guide",
					"Update Guide Manual",
					"Update Guide Recovery",
					"Rebuild ToDo",
					"Refresh Replay",
					"Net Connect",
					"Download",
					"Poopli Email",
					"IVSBase Email",
					"Poopli Upload",
					"IVSBase Upload",
					"JIT Scheduled",
                    "ReplayTV Connected",
					"Timer"
					
				};

				foreach (string _event in events)
				{
					try
					{
						_cmd.CommandText = "insert into system(parameter,value) values (\"Event\",\"" + _event + "\")";
						_cmd.ExecuteNonQuery();
					}
					catch {}
				}

				try
				{
					// Removes the Download Later event, which the list above no longer contains,
					// from databases that still hold it.
					_cmd.CommandText = "DELETE FROM system WHERE parameter = 'Event' and value = 'Download Later'";
					_cmd.ExecuteNonQuery();
				}
				catch {}


				// The connection is closed before the cleanup helpers, which open their own. Order
				// matters: CleanupTables and CleanupIndexes find obsolete objects by the absence
				// of a _temp copy, so CleanTempTables, which drops the copies, has to run last.
				_conn.Close();

				CleanupTables();
				CleanupIndexes();
				CleanTempTables();

				// DNRA
				String _dnraPath = WiRNSMain.aPath + @"\dnra.db";
				// The other three files are handled in the same way, each on its own connection.
				// The first argument is true when the file does not exist yet. The _temp copies
				// CheckTable leaves in these files are dropped explicitly at the end of each
				// section.
				_conn = WiRNSMain.OpenDatabase(!File.Exists(_dnraPath), WiRNSMain.aPath + @"\dnra.db", 3, methodBase.Name);
				_cmd = _conn.CreateCommand();
				_cmd.CommandText = "PRAGMA page_size=4096";
				_cmd.ExecuteNonQuery();

				CommandText = "CREATE TABLE dnra_programs " +
						"(title TEXT,episode TEXT,description TEXT,recordDate TEXT,partNumber INTEGER DEFAULT 0,partTotal INTEGER DEFAULT 0)";
				// The file name reaches DBRestore.RestoreDatabase when the table is rebuilt.
				// oldFormat, read from the main database's Version, also decides the conversions
				// in this file.
				tableChanged = CheckTable(_cmd, CommandText, "dnra.db");

				CommandText = "CREATE UNIQUE INDEX idx_programs " +
						"ON dnra_programs(title,episode,description,partNumber,partTotal)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				CommandText = "CREATE INDEX idx_programs_episode " +
						"ON dnra_programs(episode)";
				CheckIndex(_cmd, tableChanged,  CommandText);

				if (oldFormat)
				{
					_cmd.CommandText = "Update dnra_programs set " +
						"title = replace(title, '~', '''')," +
						"episode = replace(episode, '~', '''')," +
						"description = replace(description, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				// Removes the scratch copy CheckTable made for dnra_programs, together with the
				// temp indexes built on it. This DROP is not wrapped in try, so it relies on that
				// copy existing.
				_cmd.CommandText = "DROP TABLE dnra_programs_temp";
				_cmd.ExecuteNonQuery();

				CommandText = "CREATE TABLE jitLimits " +
						"(jit INTEGER,replay TEXT,program TEXT,recordtime TEXT,scheduletime TEXT,tmsID TEXT,channelID INTEGER DEFAULT 0,showID INTEGER DEFAULT 0)";
				tableChanged = CheckTable(_cmd, CommandText, "dnra.db");

                _cmd.CommandText = "DROP TABLE jitLimits_temp";
                _cmd.ExecuteNonQuery();

				_conn.Close(_dnraPath);

				// IVSXFER
				String _ivsxferPath = WiRNSMain.aPath + @"\ivsxfer.db";
				_conn = WiRNSMain.OpenDatabase(!File.Exists(_ivsxferPath), WiRNSMain.aPath + @"\ivsxfer.db", 3, methodBase.Name);
				_cmd = _conn.CreateCommand();
				_cmd.CommandText = "PRAGMA page_size=4096";
				_cmd.ExecuteNonQuery();

				CommandText = "CREATE TABLE ivsxfer " +
						"(xferKey INTEGER PRIMARY KEY AUTOINCREMENT, showID TEXT,showTitle TEXT,showEpisode TEXT,showDescription TEXT,showDuration TEXT,showQuality TEXT,ShowSent TEXT,ReplayIP TEXT,ReplayPort TEXT,ReplayISN TEXT,ReplayNickName TEXT,MPGBytes TEXT,MPGSize TEXT,Percent TEXT,MPGStart TEXT,LastUpdate TEXT,EstCompletion TEXT,RecipientIP TEXT,RecipientPort TEXT,RecipientNickName TEXT,RecipientISN TEXT,RecipientRealISN TEXT,Action TEXT,Paused TEXT default 'False',Denied TEXT default 'False',Deleted TEXT default 'False',xferRate INTEGER default 0)";
				tableChanged = CheckTable(_cmd, CommandText, "ivsxfer.db");
				// In old format, a rebuilt ivsxfer first loses rows marked Deleted = 'True' and
				// then gets the tilde conversion. Otherwise, a rebuilt table has RecipientRealISN
				// seeded from RecipientISN.
				if (oldFormat)
				{
					if (tableChanged) {
						try {
							_cmd.CommandText = "DELETE FROM ivsxfer WHERE Deleted = 'True'";
							_cmd.ExecuteNonQuery();
						} catch {
						}
					}

					_cmd.CommandText = "Update ivsxfer set " +
						"showTitle = replace(showTitle, '~', '''')," +
						"showEpisode = replace(showEpisode, '~', '''')," +
						"showDescription = replace(showDescription, '~', '''')";
					_cmd.ExecuteNonQuery();
				}
				else if (tableChanged) {
					// RecipientRealISN value added after initial release, so we need to fill new empty field with default
					try {
						_cmd.CommandText =
							"UPDATE ivsxfer " +
							"SET RecipientRealISN = RecipientISN " +
							"WHERE RecipientRealISN IS NULL";
						_cmd.ExecuteNonQuery();
					} catch {
				}
				}

				CommandText = "CREATE TABLE IVSShow " +
						"(IVSShow INTEGER PRIMARY KEY AUTOINCREMENT, program TEXT,episode TEXT,description TEXT,recordtime TEXT,duration TEXT,quality TEXT,showid TEXT,channel TEXT,channelID TEXT,actors TEXT,gueststars TEXT,producers TEXT,director TEXT,GOPcount TEXT,tuning TEXT,tmsID TEXT,callSign TEXT,stationName TEXT,mpaaRating TEXT,tvRating TEXT,MovieRecord TEXT,Suzuki TEXT,Flags TEXT,Category TEXT,partNumber INTEGER,partTotal INTEGER,ProgramFlag TEXT,timesSent INTEGER,startTimeGMT STRING,MPGSize STRING,NDXSize STRING,downloadPath STRING,ISN STRING,NickName STRING)";
				tableChanged = CheckTable(_cmd, CommandText, "ivsxfer.db");

				if (tableChanged) {
					try {
						// Rows without ISN or NickName take ReplayISN and ReplayNickName from the
						// ivsxfer row with the same showID and MPGSize whose Action is 'Receive'
						// and whose EstCompletion is not 'Complete'. With no such row, the
						// subquery yields NULL and the column stays empty.
						_cmd.CommandText =
							"UPDATE IVSShow SET ISN = (SELECT ReplayISN FROM ivsxfer WHERE ivsxfer.showID = IVSShow.showid AND ivsxfer.MPGSize = IVSShow.MPGSize " +
													  "AND ivsxfer.EstCompletion != 'Complete' AND ivsxfer.Action = 'Receive') " +
							"WHERE ISN IS NULL";
						_cmd.ExecuteNonQuery();
						_cmd.CommandText =
							"UPDATE IVSShow SET NickName = (SELECT ReplayNickName FROM ivsxfer WHERE ivsxfer.showID = IVSShow.showid AND ivsxfer.MPGSize = IVSShow.MPGSize " +
								"AND ivsxfer.EstCompletion != 'Complete' AND ivsxfer.Action = 'Receive') " +
							"WHERE NickName IS NULL";
						_cmd.ExecuteNonQuery();
					} catch {
					}

				}

				if (oldFormat)
				{

					_cmd.CommandText = "Update IVSShow set " +
						"program = replace(program, '~', '''')," +
						"episode = replace(episode, '~', '''')," +
						"description = replace(description, '~', '''')," +
						"channel = replace(channel, '~', '''')," +
						"actors = replace(actors, '~', '''')," +
						"gueststars = replace(gueststars, '~', '''')," +
						"producers = replace(producers, '~', '''')," +
						"director = replace(director, '~', '''')," +
						"Category = replace(Category, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				_cmd.CommandText = "DROP TABLE ivsxfer_temp";
				_cmd.ExecuteNonQuery();
				_cmd.CommandText = "DROP TABLE IVSShow_temp";
				_cmd.ExecuteNonQuery();

				_conn.Close(_ivsxferPath);

				// shows.db
				String _showsPath = WiRNSMain.aPath + @"\shows.db";
				_conn = WiRNSMain.OpenDatabase(!File.Exists(_showsPath), WiRNSMain.aPath + @"\shows.db", 3, methodBase.Name);
				_cmd = _conn.CreateCommand();
				_cmd.CommandText = "PRAGMA page_size=4096";
				_cmd.ExecuteNonQuery();

				CommandText = "CREATE TABLE localfiles " +
						"(ReplayChannelID INTEGER,ReplayChannelName TEXT,EventTime INTEGER,Seconds INTEGER,Duration INTEGER,ShowID INTEGER,Title TEXT,Episode TEXT,Description TEXT,Actors TEXT,Guests TEXT,Suzuki TEXT,Producer TEXT,Director TEXT,Quality TEXT,GOPCount INTEGER,IndexSize INTEGER,MpegSize INTEGER,tuning INTEGER,tmsID INTEGER,stationName TEXT,stationID TEXT,tvRating INTEGER,programFlag TEXT,movieRecord TEXT,flags INTEGER,ReplayCategory TEXT,MpegType TEXT,FileName TEXT,Path TEXT)";
				tableChanged = CheckTable(_cmd, CommandText, "shows.db");

				CommandText = "CREATE UNIQUE INDEX idx_localfiles " +
						"ON localfiles(ShowID)";
				CheckIndex(_cmd, tableChanged,  CommandText);

					if (oldFormat)
				{

					_cmd.CommandText = "Update localfiles set " +
						"ReplayChannelName = replace(ReplayChannelName, '~', '''')," +
						"Title = replace(Title, '~', '''')," +
						"Episode = replace(Episode, '~', '''')," +
						"Description = replace(Description, '~', '''')," +
						"Actors = replace(Actors, '~', '''')," +
						"Guests = replace(Guests, '~', '''')," +
						"Producer = replace(Producer, '~', '''')," +
						"Director = replace(Director, '~', '''')," +
						"stationName = replace(stationName, '~', '''')," +
						"ReplayCategory = replace(ReplayCategory, '~', '''')," +
						"FileName = replace(FileName, '~', '''')," +
						"Path = replace(Path, '~', '''')";
					_cmd.ExecuteNonQuery();
				}

				_cmd.CommandText = "DROP TABLE localfiles_temp";
				_cmd.ExecuteNonQuery();

				_conn.Close(_showsPath);

				if (createDB)
				{
					WiRNSMain.WiRNSLogger.Log("Done Creating Database");
				}
				else if (oldFormat)
				{
					WiRNSMain.WiRNSLogger.Log("Done Upgrading Database");
				}
			}
		}

		/// <summary>
		/// Shorthand for main-database tables, which are named wirns.db for the restore step.
		/// </summary>
		public static bool CheckTable(SQLiteCommand _cmd, string CommandText)
		{
			return CheckTable(_cmd, CommandText, "wirns.db");
		}

		public static bool CheckTable(SQLiteCommand _cmd, string CommandText, string database)
		{
			string newCommand = CommandText.Trim();
			Regex newSpace = new Regex(" ");
			MatchCollection myMatches = newSpace.Matches(newCommand);
			// Takes the text between the second and third space, so CommandText must begin CREATE
			// TABLE <name> with single spaces. For "CREATE TABLE stations (id ..." the spaces are
			// at 6, 12 and 21, so Substring(12, 9) gives " stations", trimmed to "stations". The
			// double space after productionCrew still works, because the remainder starts at the
			// third space.
			string tableName = newCommand.Substring(myMatches[1].Index, (myMatches[2].Index - myMatches[1].Index)).Trim();

			// For stations this builds "CREATE TABLE stations_temp (id TEXT,...)" with the same
			// column list.
			string CreateTempTable = "CREATE TABLE " + tableName + "_temp " + newCommand.Substring(myMatches[2].Index);

			try
			{
				// If a stale stations_temp already exists, this CREATE fails and the outer catch
				// reports the table as unchecked and returns false.
				_cmd.CommandText = CreateTempTable;
				_cmd.ExecuteNonQuery();
				
				StringBuilder tempTableFields = new StringBuilder();
				_cmd.CommandText = "PRAGMA table_info(" + tableName + "_temp)";
				IDataReader _dr = _cmd.ExecuteReader();
				while(_dr.Read())
				{
					for(int i = 0; i < _dr.FieldCount; i++)
					{
						tempTableFields.Append(_dr.GetString(i));
					}
				}
				_dr.Close();

				StringBuilder mainTableFields = new StringBuilder();
				try
				{
					// A missing real table yields no rows, or an error the catch absorbs, so
					// mainTableFields stays empty, differs from the temp description and leads to
					// creation.
					_cmd.CommandText = "PRAGMA table_info(" + tableName + ")";
					_dr = _cmd.ExecuteReader();
					while(_dr.Read())
					{
						for(int i = 0; i < _dr.FieldCount; i++)
						{
							mainTableFields.Append(_dr.GetString(i));
						}
					}
					_dr.Close();
				}
				catch
				{}

				// Equal descriptions mean the stored table already has the declared layout, so it
				// is kept with its data and false is returned.
				if(tempTableFields.Equals(mainTableFields))
				{
					return false;
				}
				else
				{
					WiRNSMain.WiRNSLogger.Log("Creating the " + tableName + " table.");
					try
					{
						// A drop failure is ignored for a table that does not exist yet. This
						// method copies no rows itself; once the new table exists, it calls
						// DBRestore.RestoreDatabase with the file and table name.
						_cmd.CommandText = "DROP TABLE " + tableName;
						_cmd.ExecuteNonQuery();
					}
					catch
					{
					}

					try
					{
						_cmd.CommandText = newCommand;
						_cmd.ExecuteNonQuery();

						DBRestore.RestoreDatabase(database, tableName);
						return true;
					}
					catch (Exception _ex)
					{
						WiRNSMain.DebugLogger.Log("CheckTable()1: " + _ex);
						WiRNSMain.WiRNSLogger.Log("Error creating table " + tableName);

						// On failure, false tells the caller to skip index rebuild and backfill
						// for this table.
						return false;
					}
				}
			}
			catch(Exception _ex)
			{
				WiRNSMain.DebugLogger.Log("CheckTable()2: " + _ex);
				WiRNSMain.WiRNSLogger.Log("Error checking table " + tableName);
				return false;
			}
		}

		public static void CheckIndex(SQLiteCommand _cmd, bool tableChanged, string CommandText)
		{
			string CreateTempIndex = CommandText;
			// For "CREATE INDEX idx_stations_id ON stations(id)", this line and the name
			// replacement below give "CREATE INDEX idx_stations_id_temp ON stations_temp(id)".
			string CreateIndex = CreateTempIndex.Replace("(","_temp(");

			// indexLocation points just past " INDEX ". In the example it is 6 + 7 = 13, and " ON
			// " at 28 gives indexLength 15 and indexName idx_stations_id.
			int indexLocation = CreateTempIndex.IndexOf(" INDEX ") + 7;
			int indexLength = CreateTempIndex.IndexOf(" ON ") - indexLocation;
			string indexName = CreateTempIndex.Substring(indexLocation, indexLength).Trim();
			string tempIndexName = indexName + "_temp";
			CreateIndex = CreateIndex.Replace(indexName,tempIndexName);


			// tableLength holds the absolute position of "(", not a length. The name runs from
			// just past " ON " (28 + 4 = 32) to "(" at 40, giving stations. It is used only to
			// drop the table after a failed rebuild under integrityFailed.
			int tableLocation = indexLocation + indexLength + 4;
			int tableLength = CreateTempIndex.IndexOf("(");
			string tableName = CreateTempIndex.Substring(tableLocation, tableLength - tableLocation).Trim();
			try
			{
				// A temp index left by an earlier call is dropped first so that the CREATE below
				// does not fail on the name.
				_cmd.CommandText = "DROP INDEX " + tempIndexName;
				_cmd.ExecuteNonQuery();
			}
			catch
			{}

			try
			{
				_cmd.CommandText = CreateIndex;
				_cmd.ExecuteNonQuery();
			}
			catch(Exception _ex)
			{
				WiRNSMain.DebugLogger.Log("CheckIndex(): " + _ex);
			}

			// After a failed integrity check, every index is rebuilt rather than trusted.
			if(integrityFailed)
			{
				tableChanged = true;
			}

			if(!tableChanged)
			{
				StringBuilder tempIndexDesc = new StringBuilder();
				// When the table was not rebuilt, its _temp copy has the same column layout, so
				// equal definitions give identical index_info rows (seqno, cid, name). A missing
				// real index gives an empty description, which differs and leads to creation.
				_cmd.CommandText = "PRAGMA index_info(" + tempIndexName + ")";
				IDataReader _dr = _cmd.ExecuteReader();
				while(_dr.Read())
				{
					for(int i = 0; i < _dr.FieldCount; i++)
					{
						tempIndexDesc.Append(_dr.GetString(i));
					}
				}
				_dr.Close();
				StringBuilder mainIndexDesc = new StringBuilder();
				try
				{
					_cmd.CommandText = "PRAGMA index_info(" + indexName + ")";
					_dr = _cmd.ExecuteReader();
					while(_dr.Read())
					{
						for(int i = 0; i < _dr.FieldCount; i++)
						{
							mainIndexDesc.Append(_dr.GetString(i));
						}
					}
					_dr.Close();
				}
				catch
				{}

				if(!mainIndexDesc.Equals(tempIndexDesc))
				{
					tableChanged = true;
				}
			}

			if(tableChanged)
			{
				int _cnt = 0;

				try
				{
					// A drop failure is ignored for an index that does not exist yet.
					_cmd.CommandText = "DROP INDEX " + indexName;
					_cmd.ExecuteNonQuery();
				}
				catch
				{}

				try
				{
					_cmd.CommandText = CommandText;
					_cmd.ExecuteNonQuery();
				}
				catch(Exception _ex)
				{
					WiRNSMain.WiRNSLogger.Log("Error creating index " + indexName);
					WiRNSMain.DebugLogger.Log("Error creating index " + indexName + ": " + _ex);
					_cnt++;
				}

				// Under integrityFailed, an index that cannot be created takes its table with it,
				// so the table named in CommandText is dropped.
				if ( integrityFailed ) 
				{
					// Remove the tables cause we had a major error
					if(_cnt != 0)
					{
						try
						{
							_cmd.CommandText = "DROP TABLE " + tableName;
							_cmd.ExecuteNonQuery();
						}
						catch(Exception _ex)
						{
							WiRNSMain.WiRNSLogger.Log("Error dropping table " + tableName);
							WiRNSMain.DebugLogger.Log("Error dropping table " + tableName + ": " + _ex);
							_cnt++;
						}
					}
				}
			}
		}

		/// <summary>
		/// Drops each main-database table that has no &lt;name&gt;_temp copy, meaning tables this
		/// pass did not declare, or whose CheckTable call failed before creating the copy. It must
		/// run before CleanTempTables, or every table would be dropped. Names are collected first,
		/// and drops run after each reader closes. Both arrays hold 40 entries, so no more than 40
		/// such tables may exist.
		/// </summary>
		public static void CleanupTables()
		{
			SQLiteConnection _conn = WiRNSMain.OpenDatabase();
			SQLiteCommand _cmd = _conn.CreateCommand();

			string[] Tables = new string[40];
			int TotalTables = 0;
			string[] DropCommand = new string[40];
			int DropCounter = -1;

			// sqlite_sequence belongs to SQLite's AUTOINCREMENT bookkeeping and has no _temp copy,
			// so it is excluded here.
			_cmd.CommandText = "select tbl_name from sqlite_master WHERE type = \"table\" and tbl_name not like \"%_temp\" and upper(tbl_name) != \"SQLITE_SEQUENCE\"";
			IDataReader _dr;

			_dr = _cmd.ExecuteReader();

			while(_dr.Read())
			{
				Tables[TotalTables] = _dr.GetString(0);
				TotalTables++;
			}
			_dr.Close();

			for(int i = 0; i < TotalTables; i++)
			{
				_cmd.CommandText = "select distinct tbl_name from sqlite_master WHERE type = \"table\" and tbl_name = \"" + Tables[i] + "_temp\"";
				_dr = _cmd.ExecuteReader();
				if(!_dr.Read())
				{
					DropCounter++;
					DropCommand[DropCounter] = "DROP TABLE " + Tables[i];
				}
				_dr.Close();
			}

			for(int i = 0; i <= DropCounter; i++)
			{
				_cmd.CommandText = DropCommand[i];
				_cmd.ExecuteNonQuery();
			}

			_conn.Close();
		}

		/// <summary>
		/// Drops each index on a main-database table that has no &lt;index&gt;_temp counterpart,
		/// meaning it was not declared through CheckIndex in this pass. Like CleanupTables, it
		/// relies on the _temp copies still existing and has room for 40 tables and 40 indexes.
		/// </summary>
		public static void CleanupIndexes()
		{
			SQLiteConnection _conn = WiRNSMain.OpenDatabase();
			SQLiteCommand _cmd = _conn.CreateCommand();
			
			string[] DropCommand = new string[40];
			int DropCounter = -1;
			string[] ListCommand = new string[40];
			int ListCounter = 0;

			_cmd.CommandText = "select tbl_name from sqlite_master WHERE type = \"table\" and tbl_name not like \"%_temp\"";
			IDataReader _dr;

			_dr = _cmd.ExecuteReader();
			while(_dr.Read())
			{
				ListCommand[ListCounter] = "PRAGMA index_list(" + _dr.GetString(0) + ")";
				ListCounter++;
			}
			_dr.Close();

			string[] IndexName = new string[40];
			int TotalIndexes = 0;

			for(int i = 0; i < ListCounter; i++)
			{
				_cmd.CommandText = ListCommand[i];
				IDataReader _dri = _cmd.ExecuteReader();
				while(_dri.Read())
				{
					IndexName[TotalIndexes] = _dri.GetString(1);
					TotalIndexes++;
				}
				_dri.Close();
			}

			for(int i = 0; i < TotalIndexes; i++)
			{
				_cmd.CommandText = "PRAGMA index_info(" + IndexName[i] + "_temp)";

				_dr = _cmd.ExecuteReader();
				try
				{
					if(!_dr.Read())
					{
						DropCounter++;
						DropCommand[DropCounter] = "DROP INDEX " + IndexName[i];
					}
				}
				catch
				{
					// An error while reading the temp index is treated the same as its absence.
					DropCounter++;
					DropCommand[DropCounter] = "DROP INDEX " + IndexName[i];
				}
				_dr.Close();
			}

			for(int i = 0; i <= DropCounter; i++)
			{
				_cmd.CommandText = DropCommand[i];
				_cmd.ExecuteNonQuery();
			}

			_conn.Close();
		}

		/// <summary>
		/// Drops every table whose name ends in _temp, together with the temp indexes built on
		/// them. It runs before a schema pass to clear copies left by an interrupted run, and again
		/// after cleanup, once the copies have served as the list of declared objects. A drop error
		/// is logged and the loop continues. The 40-entry array limits how many copies it can
		/// handle.
		/// </summary>
		public static void CleanTempTables()
		{
			SQLiteConnection _conn = WiRNSMain.OpenDatabase();
			SQLiteCommand _cmd = _conn.CreateCommand();

			_cmd.CommandText = "select tbl_name from sqlite_master WHERE type = \"table\" and tbl_name like \"%_temp\"";
			IDataReader _dr = _cmd.ExecuteReader();

			string[] TempTables = new string[40];
			int TempTotal = 0;

			while(_dr.Read())
			{
				TempTables[TempTotal] = _dr.GetString(0);
				TempTotal++;
			}
			_dr.Close();

			for(int i = 0; i < TempTotal; i++)
			{
				try
				{
					_cmd.CommandText = "DROP TABLE " + TempTables[i];
					_cmd.ExecuteNonQuery();
				}
				catch (Exception _ex)
				{
					WiRNSMain.DebugLogger.Log("Drop temp error: " + _ex);
				}
			}

			_conn.Close();
			_cmd.Dispose();
		}


	//	****************************************************** //
	//  Method to do a quick integrity check of the database   //
	//  This is called to determine if the database needs to   //
	//  be rebuilt.                                            //
	//  ****************************************************** //

		public static bool dbIntact()
		{

			WiRNSMain.WiRNSLogger.Log("Checking WiRNS database integrity...");
			integrityFailed = false;
			try
			{
				SQLiteConnection _conn = WiRNSMain.OpenDatabase(false);
				SQLiteCommand		_cmd = _conn.CreateCommand();

				_cmd.CommandText = "PRAGMA integrity_check";

				try 
				{
					IDataReader _dr = _cmd.ExecuteReader();
					
					// Once we get back a value we set our return value.
					if (_dr.Read())
					{
						if(_dr.GetString(0).ToUpper() != "OK")
						{
							// Only the first result row is read and logged.
							WiRNSMain.DebugLogger.Log("Integrity Check: " + _dr.GetString(0));
							integrityFailed = true;
						}
					}
					else
					{
						integrityFailed = true;
					}
					_dr.Close();

				}
				catch{integrityFailed = true;}
				
				_conn.Close();
				_cmd.Dispose();
			}
			catch
			{
				WiRNSMain.DebugLogger.Log("Failed to open database");
				integrityFailed = true;
			}

			if(integrityFailed)
			{
				WiRNSMain.WiRNSLogger.Log("WiRNS database Integrity Check: Failed.");
			}
			else
			{
				WiRNSMain.WiRNSLogger.Log("WiRNS database Integrity Check: Passed.");
			}
			return (!integrityFailed);

		}
	}
}
