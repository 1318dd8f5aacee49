using System;
using System.Collections;
using System.Data;
using Microsoft.Win32;
using Finisar.SQLite;
using WiRNS.Replay;
using WiRNS.Logger;
using WiRNS.EventProcessing;

namespace WiRNS
{
	/// <summary>
	/// Just in time recording: the coming showings that the rules of table jitRecording match (the
	/// JIT list page shows them) and the JIT cycle that sends them to the units' boxes as one-time
	/// record requests, as the record popup does.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// The showings from fromTime to toTime (unix times) that an enabled rule matches on a unit
		/// in JIT, not among a unit's recordings (replayguide) and, for a rule with dnra 'Y', not on
		/// the do-not-record-again list (dnra.db, attached to the connection): unixtime,
		/// unixduration, channel, station, title, replay, startTime, endTime, tryAll, subtitle,
		/// description, partNumber, partTotal, repeat, priority, jit, quality, jitLimit; by time,
		/// priority and channel.
		/// </summary>
		public static string JITMatchQuery(int currentUnixTime, int endUnixTime)
		{
			return "select DISTINCT unixtime, " +
				"unixduration, channel, station, title, replay, startTime, endTime, tryAll, subtitle, description, " +
				"partNumber, partTotal, repeat, priority, jit, quality, jitLimit FROM " +
				"(select b.unixtime as unixtime, b.unixduration as unixduration, c.channel as channel, c.station as station, a.title as title, d.replay as replay, d.startTime as startTime, d.endTime as endTime, d.tryAll as tryAll, " +
				"CASE WHEN a.subtitle = '' THEN '-' ELSE a.subtitle END as subtitle, a.description as description, b.partNumber as partNumber, b.partTotal as partTotal, b.repeat as repeat, d.priority as priority, " +
				"d.jit as jit, d.quality as quality, d.jitLimit as jitLimit " +
				"from programs as a, schedules as b, lineupmaps as c, jitRecording as d, replays as h, lineups as j " +
				"left join replayguide as e on (e.program = a.title and e.episode = a.subtitle and e.episode != '' and e.episode IS NOT NULL and (e.partNumber = b.partNumber or b.partNumber = 0) and (e.partTotal = b.partTotal or b.partTotal = 0)) " +
				"left join productionCrew as f on (d.actor != '' and f.id = a.id and f.role IN ('Actor','Guest Star')) " +
				"left join dnra_programs as g on (g.title like a.title and a.subtitle like g.episode and ((g.description like a.description) or d.excludeDesc = 'Y') and (g.partNumber * 1 = b.partNumber * 1 or b.partNumber = 0) and (g.partTotal * 1 = b.partTotal * 1 or b.partTotal = 0)) " +
				"where d.enabled = 'Y' " +
				"  and (a.title like d.title or d.title IS NULL or d.title = '' or (d.title = 'MOVIES' and a.showType like 'Movie')) " +
				"  and ((a.subtitle||a.description like '%'||d.description||'%') or d.description IS NULL or d.description = '') " +
				"  and a.id = b.program " +
				"  and ((b.repeat IS NULL and d.firstRun = 'Y') or (d.firstRun != 'Y')) " +
				"  and " + currentUnixTime + " <= b.unixtime " +
				"  and b.unixtime <= " + endUnixTime + " " +
				"  and b.station = c.station " +
				"  and c.Included='true' " +
				"  and j.name = c.name AND j.included = 'true' " +
				"  and ((','||d.channels||',' like '%,'||c.channel||',%') or (d.channels IS NULL) or (d.channels = '') or (d.channels like '%-%' and d.lowChannel <= (c.channel*1) and (c.channel*1) <= d.highChannel)) " +
				"  and e.program IS NULL " +
				"  and ((d.actor IS NULL or d.actor = '') OR ((f.role = 'Actor' or f.role = 'Guest Star') and f.fullname like d.actor)) " +
				"  and h.doJIT LIKE 'True' " +
				"  and (d.replay = h.name or d.tryAll = 'Y') " +
				"  and (g.title IS NULL or d.dnra != 'Y')" +
				") ORDER BY unixtime, priority, channel";
		}

		/// <summary>
		/// The showing (local time) starts within the rule's hours, startTime to endTime ("HH:mm"),
		/// which wrap over midnight when endTime is the earlier.
		/// </summary>
		public static bool InJITHours(DateTime recordTimeLocal, string startTime, string endTime)
		{
			DateTime dayStart = DateTime.Parse(recordTimeLocal.Date.ToShortDateString() + " " + startTime);

			DateTime dayEnd = DateTime.Parse(recordTimeLocal.Date.ToShortDateString() + " " + endTime);
			if (dayEnd >= recordTimeLocal && dayEnd <= dayStart)
				dayStart = dayStart.AddDays(-1);

			if (dayEnd <= dayStart)
				dayEnd = dayEnd.AddDays(1);

			return dayStart <= recordTimeLocal && dayEnd >= recordTimeLocal;
		}

		/// <summary>
		/// The record request for a slot (RecordRequest, or the first 72 bytes of SlotData) on the
		/// box at ip, at the quality in place of the slot's own.
		/// </summary>
		public static string RecordRequestURL(string ip, string slotdata, int quality)
		{
			string record_request = slotdata.Substring(0, 48);
			record_request += string.Format("{0:x" + 8 + "}", quality);
			record_request += slotdata.Substring(56, 88);
			return string.Format("http://{0}/http_replay_guide-record_show?record_request={1}", ip, record_request);
		}

		/// <summary>
		/// Sends the record request; true when the box took it (record_result=0x0). Throws when
		/// the box does not answer.
		/// </summary>
		public static bool SendRecordRequest(string url)
		{
			return HTTPClient.GetAsString(url).IndexOf("record_result=0x0") > -1;
		}

		/// <summary>
		/// The JIT cycle: each showing that the rules match from now to the end of the cycle
		/// (JITFactor x RefreshInterval hours), within its rule's hours, goes to a unit's box as a
		/// one-time record request at the rule's quality, the rules taken by priority (1 first)
		/// and time. Passed over are showings on the to-do, or sent already (jitLimits), and those
		/// of a rule whose limit (jitLimit, 0 none) of saved recordings is reached: its showings
		/// sent that are still to come or still among a unit's recordings. The rule's unit
		/// (replay) takes it unless it records something else then (to-do, or sent in this cycle);
		/// with tryAll 'Y' the next unit in JIT that is free does. Each showing sent is kept in
		/// jitLimits and logged in wirns.jit.log, and reported as event "JIT Scheduled".
		/// </summary>
		public static void RunJIT()
		{
			RegistryKey configKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			double hours = Convert.ToDouble((string)configKey.GetValue("RefreshInterval", "4")) * config.JITFactor;
			configKey.Close();
			int now = UnixTime(DateTime.UtcNow);
			FileLogger jitLog = new FileLogger(aPath + @"\wirns.jit.log", false, true);
			jitLog.Log("JIT cycle: " + hours + " hours from " + MakeTime(now).ToLocalTime().ToString("g", dtf));

			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "ATTACH DATABASE '" + aPath + "\\dnra.db' AS dnra";
			cmd.ExecuteNonQuery();
			cmd.CommandText = JITMatchQuery(now, now + (int)(hours * 3600));
			IDataReader reader = cmd.ExecuteReader();
			ArrayList rows = new ArrayList();
			while (reader.Read())
			{
				if (InJITHours(MakeTime(reader.GetInt32(0)).ToLocalTime(), reader.GetString(6), reader.GetString(7)))
				{
					string[] row = new string[reader.FieldCount];
					for (int i = 0; i < row.Length; i++)
						row[i] = reader.IsDBNull(i) ? "" : reader.GetString(i);
					rows.Add(row);
				}
			}
			reader.Close();
			string[][] matches = (string[][])rows.ToArray(typeof(string[]));
			Array.Sort(matches, delegate(string[] a, string[] b)
			{
				int order = Convert.ToInt32(a[14]).CompareTo(Convert.ToInt32(b[14]));
				return (order != 0) ? order : Convert.ToInt32(a[0]).CompareTo(Convert.ToInt32(b[0]));
			});

			ArrayList sent = new ArrayList();
			foreach (string[] match in matches)
			{
				int start = Convert.ToInt32(match[0]);
				int end = start + Convert.ToInt32(match[1]);
				string show = match[4] + " - " + match[9] + " at " + MakeTime(start).ToLocalTime().ToString("g", dtf) + " on " + match[2];
				try
				{
					if (JITQueryCount(cmd, "SELECT COUNT(*) FROM todo WHERE station = ? AND guidetime = ?", match[3], start) > 0 ||
						JITQueryCount(cmd, "SELECT COUNT(*) FROM jitLimits WHERE tmsID = ? AND showID = ?", match[3], start) > 0)
						continue;
					int limit = Convert.ToInt32(match[17]);
					if (limit > 0 && JITQueryCount(cmd, "SELECT COUNT(*) FROM jitLimits WHERE jit = ? AND (showID >= ? OR showID IN (SELECT showid + 0 FROM replayguide))", match[15], now) >= limit)
					{
						jitLog.Log("Limit of " + limit + " reached, not scheduled: " + show);
						continue;
					}

					ArrayList units = new ArrayList();
					for (int i = 0; i < replays.Count; i++)
					{
						ReplayType replay = (ReplayType)replays.GetByIndex(i);
						if (replay.rtvtype != 4998 && replay.rtvtype != 4999 && replay.rtvtype >= 4000 && replay.doJIT && replay.enabled)
						{
							if (replay.name == match[5])
								units.Insert(0, replay);
							else if (match[8] == "Y")
								units.Add(replay);
						}
					}
					bool scheduled = false;
					foreach (ReplayType replay in units)
					{
						bool busy = JITQueryCount(cmd, "SELECT COUNT(*) FROM todo WHERE serialnumber = ? AND conflict = 0 AND guidestart < ? AND guideend > ?", replay.serial, end, start) > 0;
						foreach (object[] other in sent)
							busy = busy || ((ReplayType)other[0] == replay && (int)other[1] < end && (int)other[2] > start);
						if (busy)
							continue;
						int tuning = Convert.ToInt32(match[2]);
						RecordRequest request = new RecordRequest(MakeTime(start), Convert.ToInt32(match[1]) / 60, Convert.ToInt32(match[16]), tuning, 3, 0, 0, 0, 0, 0, 0, tuning, 0, 0, 0, 0);
						string url = RecordRequestURL(replay.ip, request.ToString(), Convert.ToInt32(match[16]));
						string error = "";
						try
						{
							scheduled = SendRecordRequest(url);
						}
						catch (Exception e)
						{
							error = " (" + e.Message + ")";
						}
						Events.TriggerEvents("JIT Scheduled", scheduled);
						if (!scheduled)
						{
							jitLog.Log("Not taken by " + replay.name + ": " + url + error);
							continue;
						}
						sent.Add(new object[] { replay, start, end });
						cmd.CommandText = "INSERT INTO jitLimits (jit, replay, program, recordtime, scheduletime, tmsID, showID) VALUES (?, ?, ?, ?, ?, ?, ?)";
						SetSqlParameters(cmd, match[15], replay.name, match[4], MakeTime(start).ToLocalTime().ToString("yyyy/MM/dd hh:mm tt"), DateTime.Now.ToString("yyyy/MM/dd hh:mm tt"), match[3], start);
						cmd.ExecuteNonQuery();
						jitLog.Log("Scheduled on " + replay.name + ": " + show);
						break;
					}
					if (!scheduled)
						jitLog.Log("No unit free for: " + show);
				}
				catch (Exception e)
				{
					jitLog.Log("Error scheduling " + show + ": " + e.Message);
				}
			}
			SetSqlParameters(cmd);
			conn.Close();
			jitLog.Close();
		}

		/// <summary>
		/// The count that the query with its values for '?' gives.
		/// </summary>
		private static int JITQueryCount(SQLiteCommand cmd, string sql, params object[] values)
		{
			cmd.CommandText = sql;
			SetSqlParameters(cmd, values);
			return Convert.ToInt32(((IDbCommand)cmd).ExecuteScalar());
		}
	}
}
