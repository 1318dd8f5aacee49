/*
 * Downloads one day's guide for a slice of the station ids through the first login that has a
 * name. It then writes the reply in one transaction: each program's row, crew and genres are
 * replaced, and every schedule is inserted. The connection is closed whether or not the writes
 * succeed.
 */
using System;
using System.Collections;
using System.Data;
using System.Xml;
using Finisar.SQLite;
using WiRNS.DataDirect;

namespace WiRNS
{
	/// <summary>
	/// The listings of some stations for one day from the listings service, through the first
	/// configured login, into programs, productionCrew, programGenre and schedules.
	/// </summary>
	public class GetGuideData
	{
		/// <summary>
		/// The UTC date of day is asked for, for count stations of stationIds from start on. A
		/// program comes anew with its crew and genres; the schedules are added.
		/// </summary>
		public static void GetData(DateTime day, ArrayList stationIds, int start, int count)
		{
			// At least one entry of datadirectlogin must be non-empty, or this loop indexes past
			// the end of the array.
			int login = 0;
			while (String.IsNullOrEmpty(WiRNSMain.config.datadirectlogin[login]))
				login++;
			string[] stations = new string[count];
			// This takes stationIds[start] through stationIds[start + count - 1]. For example,
			// start 20 with count 10 takes ids 20 to 29, and the list must hold that many.
			stationIds.CopyTo(start, stations, 0, count);
			// The format writes day's own clock fields followed by Z, with no conversion, so day
			// must already be in UTC. The range runs from midnight of that date to midnight of the
			// next.
			Xtvd xtvd = new DataDirectListings(login, String.Format("request=guide&start={0:yyyy-MM-dd}T{0:HH:mm:ss}Z&end={1:yyyy-MM-dd}T{1:HH:mm:ss}Z&stations={2}",
				day.Date, day.Date.AddDays(1), String.Join(",", stations))).xtvdDocument.xtvd;

			SQLiteConnection conn = WiRNSMain.OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			try
			{
				// Commit is reached only after every statement has succeeded. An exception skips
				// it and goes straight to the finally block.
				IDbTransaction trans = conn.BeginTransaction();
				foreach (Program program in xtvd.programs)
				{
					// Deleting first means a program that is fetched again replaces its old row,
					// crew and genres instead of adding copies of them.
					SQLStuff.Execute(cmd, "DELETE FROM programs WHERE id = ?", program.id);
					SQLStuff.Execute(cmd, "DELETE FROM productionCrew WHERE id = ?", program.id);
					SQLStuff.Execute(cmd, "DELETE FROM programGenre WHERE id = ?", program.id);
					SQLStuff.Execute(cmd, "INSERT INTO programs (id, series, title, subtitle, description, mpaaRating, starRating, runtime, year, showType, colorCode, originalAirDate, syndicatedEpisodeNumber, advisories) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
						program.id, program.series, program.title, program.subtitle, program.description, program.mpaaRating, program.starRating, program.runtime,
						program.year, program.showType, program.colorCode, program.originalAirDate, program.syndicatedEpisodeNumber, program.advisories);
				}
				foreach (Member member in xtvd.productionCrew)
					SQLStuff.Execute(cmd, "INSERT INTO productionCrew (id, role, fullname) VALUES (?, ?, ?)", member.program, member.role, member.fullname);
				foreach (Genre genre in xtvd.genres)
					SQLStuff.Execute(cmd, "INSERT INTO programGenre (id, class, relevance) VALUES (?, ?, ?)", genre.program, genre.genreClass, genre.relevance);
				foreach (Schedule schedule in xtvd.schedules)
				{
					// The time is stored twice: as UnixTime's number and as the service's original
					// text.
					DateTime time = XmlConvert.ToDateTime(schedule.time, XmlDateTimeSerializationMode.Utc);
					// XmlConvert reads the ISO 8601 duration, so PT00H30M becomes 1800 seconds,
					// stored next to the original text.
					SQLStuff.Execute(cmd, "INSERT INTO schedules (program, station, unixtime, time, unixduration, duration, repeat, stereo, subtitled, hdtv, closeCaptioned, tvRating, partNumber, partTotal) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
						schedule.program, schedule.station, WiRNSMain.UnixTime(time), schedule.time, (int)XmlConvert.ToTimeSpan(schedule.duration).TotalSeconds, schedule.duration,
						schedule.repeat, schedule.stereo, schedule.subtitled, schedule.hdtv, schedule.closeCaptioned, schedule.tvRating, schedule.partNumber, schedule.partTotal);
				}
				trans.Commit();
			}
			finally
			{
				conn.Close();
			}
		}
	}
}
