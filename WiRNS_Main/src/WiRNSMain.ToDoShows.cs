using System;
using System.Text;
using System.Data;
using System.Collections;
using System.Threading;
using Finisar.SQLite;

using Microsoft.Win32;
using System.Xml.Serialization;
using System.Windows.Forms;

using WiRNS.Replay;
using WiRNS.Logger;

// Contains all the globals/methods and functions applecable to WiRNS
namespace WiRNS
{
	public partial class WiRNSMain
	{
	    /// <summary>
	    /// Rebuilds every SR-prefixed program and schedule row from the in-memory guide entries of
	    /// each unit, so rows for entries that were removed or have already ended disappear. The
	    /// deletes and inserts share one transaction, which is committed even when a later step
	    /// throws, so whatever was inserted before a failure is kept.
	    /// </summary>
	    private static void AddOneTimeShows()
	    {
	        SQLiteConnection conn = OpenDatabase();
	        SQLiteCommand cmd = conn.CreateCommand();
	        IDbTransaction tranaction = conn.BeginTransaction();
	        //delete all the old shows
	        try
	        {
	            // Ids are matched on their first two characters. SR is the prefix this method
	            // gives every id it creates below, so only its own earlier rows are removed. A
	            // failure in either delete is ignored and the rebuild continues.
	            cmd.CommandText = "DELETE FROM programs WHERE substr(id,1,2) = 'SR'";
	            cmd.ExecuteNonQuery();
	            cmd.CommandText = "DELETE FROM schedules WHERE substr(program,1,2) = 'SR'";
	            cmd.ExecuteNonQuery();
	        } catch (Exception) {
	        }
	        // Counts the schedule rows inserted; the count is used only for the closing log line.
	        int i = 0;
	        WiRNSLogger.Log("Checking One-Time Recordings.");
	        try
	        {
	            // find all replays in db
	            for (int r = 0; r < replays.Count; r++)
	            {
	                ReplayType replay = replays.GetByIndex(r) as ReplayType;
	                // These type values are the ones AutoAdd stores for server devices, which it
	                // saves without lineups.
	                if (replay.rtvtype != 4998 && replay.rtvtype != 4999) // WiRNS server and DVArchive
	                {
	                    if (hasGuide(replay))
	                    {
	                        for (int rgi=0; rgi<replay.guideEntries.Count; rgi++)
	                        {
	                            ReplayGuideEntry rge = replay.guideEntries[rgi] as ReplayGuideEntry;
	                            // Only entries with autorecord 1 and channelType 3 are handled
	                            // here; every other guide entry is skipped by this method.
	                            if (rge.autorecord == 1 && rge.channelType == 3)
	                            {
	                                // show time
	                                DateTime st = MakeTime(rge.showTime);
	                                // calculate show duration in "P" format
	                                DateTime dur = MakeTime(rge.showDuration * 60);
	                                // Only the HH and mm fields are written, so the duration
	                                // appears as PT plus two-digit hours and minutes, and any
	                                // whole days in the DateTime are dropped.
	                                string showDuration = String.Format("PT{0:HH}H{0:mm}M", dur);
	                                
	                                // create pseudo unixtime for unique key
	                                DateTime showtime = DateTime.Today;
	                                
	                                // The start is moved to local time, cut to the whole minute
	                                // and converted back to UTC. That minute-aligned UTC value
	                                // feeds the day test, the unixtime column, the text time and
	                                // the program id. For example, a local start of 20:00:40
	                                // becomes 20:00:00 before the conversion.
	                                DateTime t1 = MakeTime(rge.showTime);
	                                DateTime t = t1.ToLocalTime();
	                                showtime = new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, 0).ToUniversalTime();
	                                // DayOfWeek counts from Sunday as 0, so bit n of daysOfWeek
	                                // stands for that weekday. A Wednesday start gives 3: a mask
	                                // of 8 (binary 0001000) passes the test and a mask of 7 does
	                                // not. The shift binds tighter than the &, so the test reads
	                                // bit n alone.
	                                int days_of_week = (int)showtime.ToLocalTime().DayOfWeek;
	                                // The nested check then keeps the entry only while its start
	                                // plus duration plus after-padding is still later than now, so
	                                // recordings that have already finished are not rebuilt.
	                                if ((rge.daysOfWeek >> days_of_week & 1) == 1)
	                                    if (t.AddMinutes(rge.showDuration+rge.afterPadding) > DateTime.Now)
	                                    {
                                            
	                                        string subtitled = "";
	                                        string teletextavailable = "";
	                                        string stereo = "";
	                                        // Bits 0, 1 and 2 of programFlags set the subtitled,
	                                        // teletext and stereo strings to true. An unset bit
	                                        // leaves the empty string, and that empty text is what
	                                        // the row receives.
	                                        if ((rge.programFlags & 1) == 1)
	                                            subtitled = "true";
	                                        if (((rge.programFlags >> 1) & 1) == 1)
	                                            teletextavailable = "true";
	                                        if (((rge.programFlags >> 2) & 1) == 1)
	                                            stereo = "true";
                                            
	                                        string partNumber = "";
	                                        string totalParts = "";
	                                        // Bit 6 (value 64) marks part information. A stored 0
	                                        // for either count becomes empty text rather than 0.
	                                        if ((rge.programFlags & 64) > 0)
	                                        {
	                                            partNumber = rge.PartNumber.ToString();
	                                            totalParts = rge.TotalParts.ToString();
	                                            if (partNumber == "0") partNumber = "";
	                                            if (totalParts == "0") totalParts = "";
	                                        }
                                            
	                                        string mpaaRating = "";
	                                        string starsRating = "";
	                                        string year = "";
	                                        string runtime = "";
	                                        string showType = "";
	                                        // Bit 5 (value 32) marks a movie and fills the
	                                        // movie-only fields; without it they all stay empty.
	                                        if ((rge.programFlags & 32) > 0)
	                                        {
	                                            showType = "Movie";
	                                            mpaaRating = GetMpaaRatings(rge.MpaaRating);
	                                            int nStars = rge.starsRating;
	                                            // Each full 10 of starsRating adds one star, and a
	                                            // remainder of exactly 5 adds a plus. So 35 gives
	                                            // ***+, 30 gives *** and 37 also gives ***, because
	                                            // a remainder of 7 adds nothing.
	                                            while (nStars >= 10) { starsRating += '*'; nStars -= 10; }
	                                            if (nStars == 5) starsRating += '+';
	                                            year = rge.Year.ToString();
	                                            if (year == "0") year = "";
	                                            runtime = rge.Runtime.ToString();
	                                        }
                                            
	                                        string tvRating = "";
	                                        tvRating = GetTVRatings(rge.programFlags);
	                                        // Written with a trailing Z because showtime was
	                                        // converted to UTC above.
	                                        string qstime = String.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", showtime);
	                                        // The id joins SR, the station id, the start in unix
	                                        // seconds, and the replay and entry loop indexes with
	                                        // no separators. The unit and entry indexes are
	                                        // therefore part of the key alongside the station and
	                                        // time.
	                                        String programID = "SR" + rge.tmsid + Convert.ToString(UnixTime(showtime)) + r + rgi;
	                                        // find if program exists
	                                        cmd.CommandText = "SELECT id from programs where id = '" + QuoteSql(programID) + "'";
	                                        IDataReader rdr = cmd.ExecuteReader();
	                                        if (!rdr.Read())
	                                        {
	                                            rdr.Close();
	                                            // Series, colorCode, originalAirDate and
	                                            // syndicatedEpisodeNumber are stored empty, and the
	                                            // advisories column receives the unit's serial
	                                            // number.
	                                            cmd.CommandText = "INSERT INTO programs (id, series, title, subtitle, description, mpaaRating, starRating, runtime, year, showType, colorCode, originalAirDate, syndicatedEpisodeNumber, advisories ) VALUES ('" +
	                                                QuoteSql(programID) + "','','" +
	                                                sqlEscape(rge.showTitle) + "','" + sqlEscape(rge.epTitle) + "','" +
	                                                sqlEscape(rge.description) + "','" +
	                                                mpaaRating + "','" +
	                                                starsRating + "','" +
	                                                runtime + "','" +
	                                                year + "','" + showType + "','','','','" + QuoteSql(replay.serial) + "')";
	                                            cmd.ExecuteNonQuery();
	                                        }
	                                        else
	                                            rdr.Close();
	                                        SQLLogger.Log("Added one-time recording: " + rge.showTitle +
	                                                      " scheduled for: " + showtime.ToLocalTime() + " Unix Start Time: " + UnixTime(showtime));
	                                        // A schedules row is added on every pass, even when
	                                        // the programs row already existed. unixduration is
	                                        // the duration in seconds, so a 30-minute entry stores
	                                        // 1800.
	                                        cmd.CommandText = "INSERT INTO schedules (program, station, unixtime, time, unixduration, duration, repeat, stereo, subtitled, hdtv, closeCaptioned, tvRating, partNumber, partTotal ) VALUES ('" +
	                                            QuoteSql(programID) + "','" +
	                                            QuoteSql(rge.tmsid) + "','" +
	                                            UnixTime(showtime) + "','" + qstime + "','" +
	                                            (rge.showDuration * 60) + "','" +
	                                            showDuration + "','" +
	                                            stereo + "','" +
	                                            teletextavailable + "','','','" +
	                                            subtitled + "','" +
	                                            tvRating + "','" +
	                                            partNumber + "','" + totalParts + "')";
	                                        cmd.ExecuteNonQuery();
	                                        i++;
	                                    }
	                            }
	                        }
	                    }
	                }
	            }
	            tranaction.Commit();
	            conn.Close();
	        }
	        catch (Exception) {
	            // The catch commits and closes just like the normal path, so an exception part-way
	            // through keeps the rows written before it, and the summary log line below still
	            // runs.
	            tranaction.Commit();
	            conn.Close();
	        }
	        if (i > 0) WiRNSLogger.Log("Added " + i + " One-Time Recordings to the database.");
	    }

	    /// <summary>
	    /// Runs one candidate query for the guide entry at index on the given unit and appends each
	    /// usable row to entries as an object array. It returns how many rows it added, and the
	    /// same number is added to that entry's numScheduled. The query is sqlSelect, then
	    /// sqlSearch, then a fixed AND filter, then sqlExtra, so sqlSearch must leave the text
	    /// ready for an AND clause. The type string is only logged.
	    /// </summary>
	    private static int AddThemeShows(string type, SQLiteCommand _cmd, string sqlSelect, string sqlSearch, string sqlExtra,
	        int index, ReplayType replayType, ArrayList entries)
	    {
	        int numscheduled = 0;

	        ReplayGuideEntry ge = replayType.guideEntries[index] as ReplayGuideEntry;
	        SQLLogger.Log(type);
            
	        // Programs whose ids start with SR are dropped, so one-time rows built by
	        // AddOneTimeShows never come back as theme matches; ids starting with MR are dropped
	        // too.
	        _cmd.CommandText = (sqlSelect +
	                            sqlSearch
	                            + " AND a.program NOT LIKE 'MR%' AND a.program NOT LIKE 'SR%'" // no one-time recordings
	                            + sqlExtra);
            
	        // Columns are read by position: 0 channel number, 1 start in seconds, 2 duration in
	        // seconds, 3 title, 4 description, 5 TV rating, 6 channel station, 7 input, 8 tuner
	        // id, 12 part number, 13 total parts and 14 the kids flag. sqlSelect must return them
	        // in this order.
	        IDataReader rdr = _cmd.ExecuteReader();
	        while (rdr.Read())
	        {
	            bool canRecord = true;
	            int tunerID = rdr.GetInt32(8);
	            string input = rdr.GetString(7);
	            int channelNumberOffset = 0;
	            // The row's input is compared with the unit's three inputs to pick the matching
	            // configured channel offset. A row whose input matches none of them is skipped and
	            // not counted.
	            if (replayType.input1 == input)
	                channelNumberOffset = config.Offset1;
	            else if (replayType.input2 == input)
	                channelNumberOffset = config.Offset2;
	            else if (replayType.input3 == input)
	                channelNumberOffset = config.Offset3;
	            else
	                canRecord = false;

	            if (canRecord)
	            {
	                int channelNumber = rdr.GetInt32(0) + channelNumberOffset;
	                int startTime = rdr.GetInt32(1); // show time - 946713600
	                double priority = ge.Priority;  // Priority is a value 1..10
	                // A fraction below 1 is added to the entry's priority to break ties. For a 4K
	                // entry, lower channel numbers win: priority 5 on channel 200 becomes 5 +
	                // 9800/10000 = 5.98. Otherwise earlier starts win, with the channel as a far
	                // smaller tiebreak. A start of 1,000,000,000 adds (10^10 - 10^9)/10^10 = 0.9,
	                // and channel 200 adds 9800/10^14. The literal 10000000000 is a long, so the
	                // subtraction cannot overflow int.
	                if (ge.is4K)
	                    priority += (10000 - channelNumber) / 10000d;
	                else
	                    priority += (10000000000 - startTime) / 10000000000d + (10000 - channelNumber) / 100000000000000d;
	                int duration = rdr.GetInt32(2);
	                // A row counts as a repeat when its duration in seconds exceeds the entry's
	                // minutes times 60. With minutes set to 30, a 3600-second airing is flagged
	                // and an 1800-second one is not.
	                bool repeat = duration > ge.minutes * 60;
	                // Each value is identified only by its slot in this 35-element array, so
	                // inserting, removing or reordering a slot changes the meaning of every later
	                // slot. Slots 0 and 22 both hold the start, and slots 19 and 21 both hold the
	                // duration in whole minutes. The secondary priority is text: themePriority 3
	                // gives 96.
	                entries.Add(new Object[] {
	                    rdr.GetInt32(1),		//startTime
	                    rdr.GetInt32(0) + channelNumberOffset,	// channelNumber + offset
	                    sqlUnEscape(rdr.GetString(3)),				// title
	                    MakeTime(rdr.GetInt32(1)).ToLocalTime(),	// datetime
	                    MakeTime(rdr.GetInt32(1)).ToLocalTime().Month.ToString(), // month
	                    MakeTime(rdr.GetInt32(1)).ToLocalTime().Day,	// day
	                    rdr.GetInt32(2),		// duration
	                    0,						// space used
	                    ge.createTime,			// original date
	                    rdr.GetString(5),		// TV rating
	                    rdr.GetString(4),		// Description
	                    priority,		    // priority + Probability to break ties!!! Highest first
	                    rdr.GetString(6),		// chanstation
	                    index,					// replayTypeindex
	                    tunerID,				// rdr.GetInt32(8)
	                    ge.beforePadding,
	                    ge.afterPadding,
	                    ge.channelType,
	                    ge.autorecord,
	                    rdr.GetInt32(2) / 60,
	                    input,
	                    rdr.GetInt32(2) / 60,
	                    rdr.GetInt32(1),	// startTime
	                    ge.channelID,		// channelID
	                    ge.daysOfWeek,		// days of week to record
	                    ge.category,			// category
	                    ge.keep,				// keep
	                    rdr.GetInt32(12),		// part number
	                    rdr.GetInt32(13),		// total parts
	                    Convert.ToString(99 - ge.themePriority),	// secondary priority
	                    ge.spaceAllocated,		// space allocated
	                    ge.Quality,				// HDTV?
	                    ge.repeat,				// repeats are OK
	                    repeat,					// repeat is true
	                    rdr.GetInt32(14)		// iskids
	                });
	                ((ReplayGuideEntry)replayType.guideEntries[index]).numScheduled++;
	                // numScheduled on the guide entry accumulates across calls, while this local
	                // count covers only the rows from this call.
	                numscheduled++;
	            }
	        }
	        rdr.Close();
	        return numscheduled;
	    }
	    
	    /// <summary>
	    /// Renders a priority as signed text: 3 becomes +3, while 0 and every negative value
	    /// collapse to -1.
	    /// </summary>
	    private static string makeShowPriority(int priority)
	    {
	        if (priority <= 0)
	            return "-1";

	        return ("+" + priority);
	    }
	    
	    private static void ResolveToDoConflicts(ReplayType replayType, SQLiteConnection _conn, SQLiteCommand _cmd)
	    {
	        string rtv_str = "";
	        string rtv_log = "";
	        if (replayType != null)
	        {
	            // The filter is appended after each statement's closing subquery parenthesis. It
	            // therefore restricts the outer statement's rows, not the rows they are compared
	            // against.
	            rtv_str = " and serialnumber = '" + QuoteSql(replayType.serial) + "'";
	            rtv_log = " for " + replayType.name;
	        }
	        IDbTransaction transaction = _conn.BeginTransaction();
	        
	        System.DateTime cnow = System.DateTime.Now;
	        
	        long stime = cnow.Ticks;
	        
	        WiRNSLogger.Log("Determining conflicts" + rtv_log + "...");
	        SQLLogger.Log("Delete duplicate schedules.");
	        // Keeps only the lowest rowid among rows that agree on serial number, provider,
	        // program, station, start time and tuning. A row is deleted only when such an earlier
	        // twin has channelType 1 or 3.
	        _cmd.CommandText = "DELETE from todo where rowid > (select min(b.rowid) from todo as b where " +
	            "(todo.serialnumber = b.serialnumber) and (todo.provider = b.provider) and " +
	            "(todo.program = b.program) and (todo.station = b.station) and (todo.unixtime = b.unixtime) " +
	            "and (todo.tuning = b.tuning) and (b.channelType = 1 or b.channelType = 3))" + rtv_str;
	        
	        _cmd.ExecuteNonQuery();
	        
	        // Set already recorded flag 
	        SQLLogger.Log("Setting 'already recorded' flag.");
	        // Sets -2 on rows whose program matches a recording already in replayguide for the
	        // same unit, part and channel. Titles must agree on their first 37 characters, and
	        // episode against subtitle and the two descriptions on their first 126. A recording
	        // with an empty or null episode or description never matches, so it never causes this
	        // flag.
	        _cmd.CommandText = "update todo set conflict = -2 where program = (select c.id from replayguide as a, programs as c " +
	            "where a.serialnumber = todo.serialnumber and a.partNumber = todo.partNumber and " +
	            "a.channelID = todo.channelID and todo.program = c.id and " +
	            "substr(a.program,1,37) = substr(c.title,1,37) and a.episode is not null and " +
	            "a.episode != \"\" and " +
	            "substr(a.episode,1,126) = substr(c.subtitle,1,126) and a.description is not null and a.description != \"\" " +
	            "and substr(a.description,1,126) = substr(c.description,1,126) )" + rtv_str;
	        _cmd.ExecuteNonQuery();
	        
	        // Set lowest conflicting conflict value flag 
	        SQLLogger.Log("Setting 'no conflict' to highest priority.");
	        // A row still at 1 becomes 0 when it holds the highest priority among the rows
	        // overlapping its guidestart..guideend window on the same unit; a row overlaps itself,
	        // so its own priority is included. Example: A runs 20:00-21:00 at 5.9 and B runs
	        // 20:30-21:30 at 5.4. A's maximum is its own 5.9, so A becomes 0; B's maximum is 5.9,
	        // so B stays 1. Rows tied at the top all become 0.
	        _cmd.CommandText = "update todo set conflict = 0 where conflict = 1 and priority = " +
	            "(select max(b.priority) from todo as b where (todo.serialnumber = b.serialnumber) " +
	            "and (((todo.guidestart <= b.guidestart)   AND (todo.guideend > b.guidestart)) or " +
	            "((todo.guidestart  < b.guideend)   AND (todo.guideend >= b.guideend)) or " +
	            "((b.guidestart  <= todo.guidestart)   AND (b.guideend > todo.guidestart)) or " +
	            "((b.guidestart  < todo.guideend)   AND (b.guideend >= todo.guideend))))" + rtv_str;
	        _cmd.ExecuteNonQuery();
	        
	        // Set already scheduled flag and a warning flag 
	        SQLLogger.Log("Setting 'already scheduled to record' flag.");
	        // Sets -3 on a row at 0 whose start is later than another row at 0 for the same unit,
	        // channel, program and part, so only the earliest airing keeps 0. Program ids starting
	        // with SH are exempt. When getXML is set, the match uses title, subtitle and
	        // description text with the same 37 and 126 character prefixes instead of the program
	        // id, and any row at 0 or above can be marked.
	        if (!getXML)
	            _cmd.CommandText = "update todo set conflict = -3 where conflict = 0 and program not like 'SH%' and " +
	                "unixtime > (select distinct unixtime from todo as b where " +
	                "b.serialnumber = todo.serialnumber and " +
	                "b.channelID = todo.channelID and " +
	                "b.program = todo.program and " +
	                "b.partNumber = todo.partNumber and b.partTotal = todo.partTotal and " +
	                "b.conflict = 0)" + rtv_str;
	        else
	            _cmd.CommandText = "update todo set conflict = -3 where program = " +
	                "(select todo.program from programs as a where todo.conflict >= 0 and todo.program not like 'SH%' and " +
	                "todo.program = a.id " +
	                "and todo.unixtime > " +
	                "(select distinct unixtime from todo as b, programs as c where " +
	                "b.serialnumber = todo.serialnumber and " +
	                "b.channelID = todo.channelID and " +
	                "b.partNumber = todo.partNumber and b.partTotal = todo.partTotal and " +
	                "b.conflict = 0 and b.program = c.id and " +
	                "substr(c.title,1,37) = substr(a.title,1,37) and c.subtitle is not null and c.subtitle != \"\" and " +
	                "substr(c.subtitle,1,126) = substr(a.subtitle,1,126) and c.description is not null " +
	                "and c.description != \"\" and " +
	                "substr(c.description,1,126) = substr(a.description,1,126)))" + rtv_str;
	        _cmd.ExecuteNonQuery();
	        
	        // Cascading set conflict value 
	        int i = 1;
	        int result = 0;
	        // The loop runs at most ten passes, with i going from 1 to 10.
	        do
	        {
	            SQLLogger.Log("Cascading conflict resolution.");
	            // Promotes a row at 1 when its priority is the highest among overlapping rows that
	            // are already 0 or share its own priority, so higher rows still at 1 no longer
	            // block it. Example: A(9) overlaps B(7), B overlaps C(5), and A and C do not
	            // overlap. The first pass set only A to 0. Here B still sees A's 9 and stays 1,
	            // but C sees only itself and becomes 0. A and C then record, and B loses.
	            _cmd.CommandText = "update todo set conflict = 0 where conflict = 1 and priority = " +
	                "(select max(b.priority) from todo as b where (b.serialnumber = todo.serialnumber) and " +
	                "((b.conflict = 0 or b.priority = todo.priority) and " +
	                "(((todo.guidestart <= b.guidestart)   AND (todo.guideend > b.guidestart)) or " +
	                "((todo.guidestart  < b.guideend)   AND (todo.guideend >= b.guideend)) or " +
	                "((b.guidestart  <= todo.guidestart)   AND (b.guideend > todo.guidestart)) or " +
	                "((b.guidestart  < todo.guideend)   AND (b.guideend >= todo.guideend)))))" + rtv_str;
	            result = _cmd.ExecuteNonQuery();
	            // The demotion step always runs on the first pass, and after that only when the
	            // promotion changed rows.
	            if (i <= 1 || result != 0)
	            {
	                SQLLogger.Log("Cascading conflict resolution left-overs.");
	                // check the others in the list
	                _cmd.CommandText = "update todo set conflict = 1 where conflict = 0 and priority < " +
	                    "(select max(b.priority) from todo as b where (b.serialnumber = todo.serialnumber) and " +
	                    "((b.conflict = 0) and " +
	                    "(((todo.guidestart <= b.guidestart)   AND (todo.guideend > b.guidestart)) or " +
	                    "((todo.guidestart  < b.guideend)   AND (todo.guideend >= b.guideend)) or " +
	                    "((b.guidestart  <= todo.guidestart)   AND (b.guideend > todo.guidestart)) or " +
	                    "((b.guidestart  < todo.guideend)   AND (b.guideend >= todo.guideend)))))" + rtv_str;
	                result = _cmd.ExecuteNonQuery();
	            }
	            // The loop stops as soon as the last statement run changed nothing. If the tenth
	            // pass still changed rows, result stays positive, the message below is logged, and
	            // the table is left as it is.
	            if (result <= 0) break;
	        } while (i++ < 10);
	        if (result > 0)
	            DebugLogger.Log("Too many cascading conflict resolutions");
	            
	        // Set warning flag 
	        SQLLogger.Log("Setting warning flag.");
	        // Applies the same rule as the earlier -3 pass again, because the cascade may have set
	        // more rows to 0.
	        if (!getXML)
	            _cmd.CommandText = "update todo set conflict = -3 where conflict = 0 and program not like 'SH%' and " +
	                "unixtime > (select distinct unixtime from todo as b where " +
	                "b.serialnumber = todo.serialnumber and " +
	                "b.channelID = todo.channelID and " +
	                "b.program = todo.program and " +
	                "b.partNumber = todo.partNumber and b.partTotal = todo.partTotal and " +
	                "b.serialnumber = todo.serialnumber and " +
	                "b.conflict = 0)" + rtv_str;
	        else
	            _cmd.CommandText = "update todo set conflict = -3 where program = " +
	                "(select todo.program from programs as a where todo.conflict >= 0 and todo.program not like 'SH%' and " +
	                "todo.program = a.id " +
	                "and todo.unixtime > " +
	                "(select distinct unixtime from todo as b, programs as c where " +
	                "b.serialnumber = todo.serialnumber and " +
	                "b.channelID = todo.channelID and " +
	                "b.partNumber = todo.partNumber and b.partTotal = todo.partTotal and " +
	                "b.conflict = 0 and b.program = c.id and " +
	                "substr(c.title,1,37) = substr(a.title,1,37) and c.subtitle is not null and c.subtitle != \"\" and " +
	                "substr(c.subtitle,1,126) = substr(a.subtitle,1,126) and c.description is not null and c.description != \"\" " +
	                "and " +
	                "substr(c.description,1,126) = substr(a.description,1,126)))" + rtv_str;
	        _cmd.ExecuteNonQuery();
	        
	        // Set duration warning 
	        SQLLogger.Log("Setting warning flag for duration.");
	        // Rows still at 1 become -1 when they rank first among rows overlapping their
	        // showstart..showend window on the same unit. These rows lost under the guide times
	        // but lead under the show times.
	        _cmd.CommandText = "update todo set conflict = -1 where conflict = 1 and priority = " +
	            "(select max(b.priority) from todo as b where (b.serialnumber = todo.serialnumber) " +
	            "and (((todo.showstart <= b.showstart)   AND (todo.showend > b.showstart)) or " +
	            "((todo.showstart  < b.showend)   AND (todo.showend >= b.showend)) or " +
	            "((b.showstart  <= todo.showstart)   AND (b.showend > todo.showend)) or " +
	            "((b.showstart  < todo.showend)   AND (b.showend >= todo.showend))))" + rtv_str;
	        _cmd.ExecuteNonQuery();
	        
	        // Remove duplicate recordings 
	        SQLLogger.Log("Delete duplicate recordings.");
	        // Deletes a row when a twin with the same serial, provider, program, station, start
	        // and tuning is at 0 on a different channelID. When no twin is at 0, the subquery
	        // yields NULL, the comparison is not true, and the row is kept.
	        _cmd.CommandText = "DELETE from todo where channelID != " +
	            "(select b.channelID from todo as b where " +
	            "(todo.serialnumber = b.serialnumber) and (todo.provider = b.provider) and " +
	            "(todo.program = b.program) and (todo.station = b.station) and (todo.unixtime = b.unixtime) " +
	            "and (todo.tuning = b.tuning) and (b.conflict = 0))" + rtv_str;
	        _cmd.ExecuteNonQuery();
	        transaction.Commit();
	        
	        System.DateTime dnow = System.DateTime.Now;
	        long etime = dnow.Ticks;
	        
	        // Ticks are 100-nanosecond units, so dividing by 10,000,000 gives seconds; 25,000,000
	        // ticks is logged as 2.5.
	        WiRNSLogger.Log("Completed conflict determination" + rtv_log + " in " + (float)((etime - stime) / 10000000.0) + " seconds.");
	    }
	    
	    /// <summary>
	    /// Replaces the schedules of the provider's included stations whose callsigns start with
	    /// PPV with events fetched by DishParser for the given timezone. When the fetch returns
	    /// null, the database is not touched. Any exception is logged and the connection is closed
	    /// if it was opened.
	    /// </summary>
	    private static void DoDishPPV(String providerName, String timezone) // parse Dish Network PPV programs
	    {
	        SetStatus("Processing Dish PPV", false);
	        SQLiteConnection conn = null;
	        try
	        {
	            WiRNSLogger.Log("Fetching DishNetwork PPV");
	            WiRNS.PPV.DishNetwork.DishParser dp = new WiRNS.PPV.DishNetwork.DishParser();
	            dp.Timezone = timezone;
	            WiRNS.Xmltv.Listings ppv_data = dp.FetchListings();
	            dp.FreeMemory();
	            if (ppv_data != null)
	            {
	                WiRNS.Xmltv.Programme[] programs = ppv_data.Programs;
	                waitForQueue(60);
	                conn = OpenDatabase();
	                SQLiteCommand cmd = conn.CreateCommand();
	                // Maps each channel number to its station id and callsign, kept sorted by
	                // channel number.
	                System.Collections.SortedList channels = new System.Collections.SortedList();
	                IDbTransaction trans = conn.BeginTransaction();
	                
	                String tvDishQ = "select DISTINCT a.station,a.channel,b.callsign from lineupmaps as a, stations as b where " +
	                    "a.included = 'true' AND a.name='" + QuoteSql(providerName) + "' and b.id=a.station and " +
	                    "b.callsign like 'PPV%'";

	                cmd.CommandText = tvDishQ;
	                IDataReader dataReader = cmd.ExecuteReader();
	                // build SQL statement for adding channels
	                while (dataReader.Read())
	                {
	                    int channelStation = dataReader.GetInt32(0);
	                    int channelNumber = dataReader.GetInt32(1);
	                    string channelCallsign = dataReader.GetString(2);
	                    //
	                    // It's OK to ignore the 'add' exception
	                    //
	                    try
	                    {
	                        // SortedList.Add throws on a key that is already present. When two
	                        // stations share a channel number, the first row read is kept and
	                        // later ones are dropped.
	                        channels.Add(channelNumber, new Object[] {
	                            channelStation, channelCallsign
	                        });
	                    }
	                    catch
	                    {
	                    }
	                }
	                dataReader.Close();

	                // Old schedules are removed for exactly the stations the query above selects,
	                // and that delete is committed before any insert. The inserts that follow run
	                // outside that transaction.
	                cmd.CommandText = "DELETE FROM schedules WHERE station IN " +
	                    "(SELECT a.station from lineupmaps as a, stations as b where a.included = 'true' AND a.name='" + QuoteSql(providerName) + "' and b.id=a.station and " +
	                    "b.callsign like 'PPV%')";

	                cmd.ExecuteNonQuery();
	                trans.Commit();

	                // Holds the id of the last program written or found to exist already, so
	                // consecutive events of the same program skip the programs insert.
	                // Non-consecutive repeats fall back on the not unique error instead.
	                int last_program_id = 0;
	                for (int n = 0; n < channels.Count; n++)
	                {
	                    int channel_no = (int)channels.GetKey(n);
	                    Object[] values = (Object[])channels.GetByIndex(n);
	                    int channel_station = (int)values[0];
	                    string callsign = (string)values[1];
	                    for (int p = 0; p < programs.Length; p++)
	                    {
	                        WiRNS.Xmltv.Programme an_event = programs[p];
	                        // An event belongs to the channel when its channel id starts with C
	                        // followed by the channel number; for example, channel 101 matches
	                        // C101.
	                        if (an_event.channelId.StartsWith("C" + channel_no))
	                        {
	                            // This event is on the channel listed in XML Data file
	                            if (an_event.programId != last_program_id)
	                            {
	                                //
	                                // It's OK to ignore the 'duplicate key' execption
	                                //
	                                try
	                                {
	                                    // A non-empty first rating marks the event as a movie.
	                                    // Otherwise showType stays null, which concatenates as
	                                    // empty text inside the quotes.
	                                    string rating = an_event.rating[0].value;
	                                    string showType = null;
	                                    if (rating != null && rating.Length > 0)
	                                        showType = "Movie";
	                                    // Insert into programs table (IGNORE)
	                                    cmd.CommandText =
	                                            "INSERT INTO programs (id, series, title, subtitle, description, mpaaRating, starRating, runtime, year, showType, colorCode)" +
	                                            "VALUES ('" + sqlEscape(String.Format("PV{0:0000000}000", an_event.programId)) + "','" + sqlEscape(an_event.seriesId.ToString()) + "','" +
	                                            sqlEscape(an_event.programmeTitle) + "',null,'" + sqlEscape(an_event.programmeDescription) + "','" + QuoteSql(rating) + "','" +
	                                                    QuoteSql(an_event.starrating.value) + "',null,'" + QuoteSql(an_event.year) + "','" +
	                                            showType /* showType */ + "',null)";
	                                    // Program ids are PV, then programId padded to seven
	                                    // digits, then 000, so programId 1234 gives PV0001234000.
	                                    // The schedules insert below builds the same id.
	                                    cmd.ExecuteNonQuery();
	                                    last_program_id = an_event.programId;
	                                }
	                                catch (Exception ex)
	                                {
	                                    // A uniqueness failure means the program row already
	                                    // exists, so it is treated like a successful insert. Any
	                                    // other error is logged and last_program_id is left
	                                    // unchanged, so the next event of that program tries the
	                                    // insert again.
	                                    if (ex.Message.Contains("not unique"))
	                                        last_program_id = an_event.programId;
	                                    else
	                                        DebugLogger.Log("PPV Error: " + ex);
	                                }
	                            }
	                            // Insert into schedule table
	                            cmd.CommandText =
	                                    "INSERT INTO schedules (program, station, unixtime, time, unixduration, duration, repeat, stereo, subtitled, hdtv, closeCaptioned, tvRating) VALUES ('" +
	                                    sqlEscape(String.Format("PV{0:0000000}000", an_event.programId)) +
	                                    "','" + sqlEscape(channel_station.ToString()) + "','" +
	                                    UnixTimeFromXmlTv(an_event.startTime) + "','" +
	                                    String.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", MakeTime(UnixTimeFromXmlTv(an_event.startTime))) + "','" +
	                                    UnixTimeFromXmlTvDuration(an_event.startTime, an_event.stopTime) +
	                                    "',null,null,null,NULL,null,null,null)";
	                            // A schedules row is written for every matching event, whether or
	                            // not its programs insert succeeded. Start and duration come from
	                            // the XMLTV times, and the remaining columns are NULL.
	                            cmd.ExecuteNonQuery();
	                        }
	                    }
	                }
	                conn.Close();
	                deQueue();
	                dp = null;
	                ppv_data = null;
	                channels = null;
	                WiRNSLogger.Log("Finished processing DishNetwork PPV");
	            }
	        }
	        catch (Exception ex)
	        {
	            WiRNSLogger.Log("DoDishPPV(): " + ex);
	            if (conn != null) conn.Close();
	        }
	    }
	    public static string GetRecordDays(int days_of_week)
	    {
	        // This is pretty funky code that builds up a compact Sunday-Saturday record days string
	        // This works by looking for sequences of 'true' bits when counting in binary and builds
	        // an output string such as "Sun, Mon, Wed-Sat" or simply "any day" as an abbrev. for all days.
	        String[] day = new String[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
	        String record_days = "";
	        if (days_of_week == 127)
	            record_days = "any day";
	        else
	        {
	            // The loop runs eight times for seven days, so a run ending on Saturday is written
	            // when the eighth, empty bit is read. A run of three or more days prints as
	            // first-last, a run of two as a pair, and a single day as one name. The separator
	            // before a run is " and " only when no bits remain and the run is not exactly two
	            // days. So 122 gives "Mon and Wed-Sat", 96 gives "Fri and Sat" and 0 gives an
	            // empty string.
	            int first_day = -1, no_of_days = 0;
	            days_of_week &= 127; // (just to make sure only seven bits will be used)
	            for (int n = 0; n < day.Length + 1; n++)
	            {
	                if ((days_of_week & 1) == 1)
	                {
	                    if (no_of_days == 0)
	                        first_day = n;
	                    no_of_days += 1;
	                }
	                else
	                {
	                    if (no_of_days > 0)
	                    {
	                        if (record_days.Length > 0)
	                            record_days += days_of_week == 0 && no_of_days != 2 ? " and " : ", ";
	                        record_days += day[first_day];
	                        if (no_of_days > 1)
	                        {
	                            if (no_of_days > 2) // if so many horses to shoe, it's worth punctuating the stretch
	                                record_days += "-";
	                            else if (days_of_week == 0) // but for good grammar, don't do "Sat, Fri" (vs. "Fri-Sat")
	                                record_days += " and ";
	                            else
	                                record_days += ", ";
	                            record_days += day[n - 1];
	                        }
	                        no_of_days = 0;
	                    }
	                }
	                days_of_week >>= 1; // shift ahead 1 bit for next day
	            }
	        }
	        return record_days;
	    }
	    
	    /// <summary>
	    /// Starts a background thread that polls the registry value running until it reads 1, then
	    /// exits; nothing else happens on that thread.
	    /// </summary>
	    public static void StartReplayPageThread()
	    {
	        Thread startThread = new Thread(new ThreadStart(StartReplayPage));
	        startThread.Start();
	    }
	    private static void StartReplayPage()
	    {
	        // Polls every 100 ms with no time limit, and a missing value counts as 0.
	        RegistryKey k = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
	        String strReady = (String)k.GetValue("running", "0");
	        while (strReady != "1")
	        {
	            Thread.Sleep(100);
	            strReady = (String)k.GetValue("running", "0");
	        }
	    }
	    
	    public static void AutoAddThread()
	    {
	        // Starts AutoAdd on a new thread unless IsReplayUpdating reports an update in
	        // progress, and keeps that thread in autoAddthread.
	        if (IsReplayUpdating()) { WiRNSLogger.Log("There's already an update.  Not starting another"); return; }
	        autoAddthread = new Thread(new ThreadStart(AutoAdd));
	        autoAddthread.Start();
	    }
	    /// <summary>
	    /// Discovers units over UPnP and inserts a replays row for each one whose friendly name is
	    /// not yet in the table. A discovery failure is logged and leaves nothing to add. Each
	    /// device gets its own connection, closed on success and on failure, so one failing device
	    /// does not stop the rest. The path list and the replay list are rebuilt only when at least
	    /// one unit was added.
	    /// </summary>
	    private static void AutoAdd()
	    {
	        SetStatus("Discovering Replays", false);
	        SortedList rtvs = null;
	        WiRNSLogger.Log("Attempting to auto-discover all ReplayTVs...");
	        try
	        {
	            rtvs = ReplayUPnP.DiscoverRTVs();
	        }
	        catch (Exception ex)
	        {
	            DebugLogger.Log(ex.Message);
	        }
	        
	        int NumAdded = 0;
	        if (rtvs != null)
	        {
	            for (int i = 0; i < rtvs.Count; i++)
	            {
	                ReplayDevice rtv = (ReplayDevice)rtvs.GetByIndex(i);
	                SQLiteConnection _conn = OpenDatabase();
	                SQLiteCommand _cmd = _conn.CreateCommand();
	                try
	                {
	                    // The lineup slots hold SQL literals: each is either one of the first
	                    // three lineup names read, quoted, or the word null. Any further lineups
	                    // are ignored.
	                    string[] insertLineups = new string[] { "null", "null", "null" };
	                    string rtvtype = "null";
	                    int x = 0;
	                    _cmd.CommandText = "SELECT name from lineups";
	                    IDataReader rdr = _cmd.ExecuteReader();
	                    while (rdr.Read())
	                    {
	                        if (x < insertLineups.Length)
	                            insertLineups[x] = "'" + QuoteSql(sqlUnEscape(rdr.GetString(0))) + "'";
	                        x++;
	                    }
	                    rdr.Close();
	                    // Existing units are recognised by friendly name, not by serial number.
	                    _cmd.CommandText = "SELECT serialnumber FROM replays where name='" + QuoteSql(rtv.friendlyName) + "'";
	                    rdr = _cmd.ExecuteReader();
	                    if (!rdr.Read())
	                    {
	                        rdr.Close();
	                        String deviceType = "Replay";
	                        rtvtype = "'" + QuoteSql(rtv.modelNumber) + "'";
	                        // Model numbers beginning with 4999 or 4998 are stored with that
	                        // four-character type, and all three of their lineups are set back to
	                        // null.
	                        if (rtv.modelNumber.Substring(0,4) == "4999")
	                        {
	                            rtvtype = "'4999'";
	                            deviceType = "DVArchive Server";
	                            insertLineups = new string[] { "null", "null", "null" };
	                        }
	                        if (rtv.modelNumber.Substring(0, 4) == "4998")
	                        {
	                            rtvtype = "'4998'";
	                            deviceType = "WiRNS Server";
	                            insertLineups = new string[] { "null", "null", "null" };
	                        }
	                        // num_active is the number of units before this device. It cycles
	                        // through colors and, plus one, fills the last column: with 2 units
	                        // loaded and none added yet, the color is colors[2 % colors.Length]
	                        // and the last value is 3.
	                        int num_active = replays.Count + NumAdded++;
	                        String result = String.Format("Found New "+deviceType+" {0} at IP {1}", rtv.friendlyName, rtv.ip);
	                        WiRNSLogger.Log(result);
	                        WiRNSLogger.Log("Adding " + rtv.friendlyName + " to database");
	                        _cmd.CommandText = "INSERT INTO replays VALUES ('" + QuoteSql(rtv.friendlyName) + "','" +
	                            QuoteSql(rtv.serialNumber) + "'," + insertLineups[0] + "," + insertLineups[1] +
	                            "," + insertLineups[2] + ",'" + QuoteSql(rtv.ip) + "'," + rtvtype + ",'" +
	                            QuoteSql(rtv.isn) + "','" + QuoteSql(rtv.port) + "','" + QuoteSql(rtv.ivsNickname) +
	                            "','false','false','false','','true','true','false','false','" + (colors[(num_active) % colors.Length]) + "',2,5,0,'Uncategorized','true','true'," + (num_active + 1) + ")";
	                        _cmd.ExecuteNonQuery();
	                    }
	                    else
	                    {
	                        rdr.Close();
	                    }
	                    _conn.Close();
	                }
	                catch (Exception ex)
	                {
	                    _conn.Close();
	                    DebugLogger.Log("AutoAdd: Exception: " + ex + " " + ex.Message);
	                }
	            }
	        }

	        WiRNSLogger.Log("Finished discovering ReplayTVs...");
	        SetStatus("IDLE", false);

	        if (NumAdded == 0)
	        {
	            WiRNSLogger.Log("No new ReplayTVs discovered");
	        }
	        else
	        {
	            BuildPathList();
	            RefreshReplays();
	        }
	    }
	    
	    // Given the cofig.serialNumber - figure out what type 
	    // the machinge is (Replay3000, Replay4000, Replay5000 or other)
	    public static int RTVVer()
	    {
	        return RTVVer(config.serialNumber);
	    }

	    // Given the 'serialNumber' figure out what type 
	    // the machinge is (Replay3000, Replay4000, Replay5000 or other)
	    public static int RTVVer(String serialNumber)
	    {
	        // Returns 1 for serials starting with rtv4, and 3 for everything else, including null,
	        // all, rtv5 and unknown prefixes; the prefix test ignores case. A serial starting with
	        // rtv4999 is replaced by config.serialNumber before the test, so it takes the
	        // configured unit's value. For example, RTV4080 gives 1.
	        int rtv_ver = 3; // unknown RTV - return 3000
	        if (serialNumber == null || serialNumber == "all")
	            return rtv_ver;
	        string s = serialNumber.ToLower();
	        if (s.StartsWith("rtv4999"))
	            s = config.serialNumber.ToLower();
	        if (s.StartsWith("rtv5"))
	            rtv_ver = 3;
	        else
	            if (s.StartsWith("rtv4"))
	                rtv_ver = 1;
	        return rtv_ver;
	    }
	    
		public static void GetGuideInfo()
		{
			// With no arguments, the refresh and the forced unit update are both included.
			GetGuideInfo(true, false);
		}

		public static void GetGuideInfo(bool refresh)
		{
		    GetGuideInfo(refresh, false);
		}

	    public static void GetGuideInfo(bool refresh, bool noIdle)
	    {
	        System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
	        System.Diagnostics.StackFrame sf = st.GetFrame(1);
	        System.Reflection.MethodBase mb = sf.GetMethod();

	        if (refresh)
	            SetStatus("Refreshing local shows", true);

	        // Each key of ShowPaths is a serial number. The key all is passed with version 0, and
	        // every other key with its RTVVer value.
	        for (int i = 0; i < ShowPaths.Count; i++)
	        {
	            string serialNumber = (string)ShowPaths.GetKey(i);
	            if (serialNumber != "all")
	                GetGuideInfo(RTVVer(serialNumber), serialNumber);
	            else
	                GetGuideInfo(0, serialNumber);
	        }
	        if (refresh)
	            ForceReplayUpdate(noIdle);
	    }
        /// <summary>
        /// A serial that FindReplay does not know is replaced by all. Unlike the loop above, it is
        /// then passed with RTVVer's value 3 rather than 0.
        /// </summary>
        public static void GetGuideInfo(bool refresh, String replaySerial)
	    {
            if (FindReplay(replaySerial) == null)
            {
                replaySerial = "all";
            }
            GetGuideInfo(RTVVer(replaySerial), replaySerial);
	        if (refresh)
	            ForceReplayUpdate();
	    }

	    // Doubles single quotes so a value can sit inside a quoted SQL literal
	    private static string QuoteSql(object value)
	    {
	        // A null value stays null, and inside a quoted literal that null concatenates as empty
	        // text, so the SQL receives ''. For example, O'Brien becomes O''Brien.
	        return value == null ? null : value.ToString().Replace("'", "''");
	    }
	}
}
