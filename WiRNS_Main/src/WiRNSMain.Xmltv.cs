using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using Finisar.SQLite;
using WiRNS.Xmltv;

namespace WiRNS
{
	/// <summary>
	/// XMLTV listings: its times, and the guide of the xmlTV command.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// Unix time of an XMLTV time, "yyyyMMddHHmmss" or "yyyyMMddHHmm", then optionally a
		/// space and the offset from UTC, e.g. "20050118203000 -0500"; without one it is UTC.
		/// </summary>
		public static int UnixTimeFromXmlTv(string xmltvTime)
		{
			string[] parts = xmltvTime.Trim().Split(' ');
			DateTime time = DateTime.ParseExact(parts[0], new string[] { "yyyyMMddHHmmss", "yyyyMMddHHmm" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
			int unixTime = UnixTime(time);
			if (parts.Length > 1)
			{
				int offset = Convert.ToInt32(parts[1].Substring(1, 2)) * 3600 + Convert.ToInt32(parts[1].Substring(3, 2)) * 60;
				unixTime += parts[1].StartsWith("-") ? offset : -offset;
			}
			return unixTime;
		}

		/// <summary>
		/// Seconds from an XMLTV start to its stop.
		/// </summary>
		public static int UnixTimeFromXmlTvDuration(string start, string stop)
		{
			return UnixTimeFromXmlTv(stop) - UnixTimeFromXmlTv(start);
		}

		/// <summary>
		/// Runs the xmlTV command (registry xmlTVpath with xmlTVArguments) and puts the XMLTV
		/// listings it prints in place of the last ones: lineup "XMLTV" (postalCode 'XMLTV'), a
		/// station for each channel (id its tmsid, else its channel number, the first word of its
		/// first display name), and programs and schedules with ids from "XM".
		/// </summary>
		private static void GetXmltvGuide(string command, string arguments)
		{
			SetStatus("Running xmlTV", true);
			ProcessStartInfo start = new ProcessStartInfo(command, arguments);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			Process process = Process.Start(start);
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Ignore;
			Listings listings = (Listings)new XmlSerializer(typeof(Listings)).Deserialize(XmlReader.Create(process.StandardOutput.BaseStream, settings));
			process.WaitForExit();

			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			try
			{
				IDbTransaction trans = conn.BeginTransaction();
				SQLStuff.Execute(cmd, "DELETE FROM programs WHERE id like 'XM%'");
				SQLStuff.Execute(cmd, "DELETE FROM schedules WHERE program like 'XM%'");
				SQLStuff.UpdateLineups(cmd, "XMLTV", null, null, "XMLTV", "XMLTV");
				Hashtable stations = new Hashtable();
				foreach (Channel channel in listings.Channels)
				{
					string tuning = listings.GetChannelTuningByChannelID(channel.channelId);
					string station = (channel.tmsid != 0) ? channel.tmsid.ToString() : tuning;
					string callSign = (channel.callsign != null) ? channel.callsign : channel.displayName[0];
					stations[channel.channelId] = station;
					// channel, callsign and whether the channel is included, as remapchan.csv has them
					string[] remapped = HeadEndRemap.ReMapChan(tuning, callSign, "XMLTV").Split(',');
					SQLStuff.UpdateLineupMaps(cmd, "XMLTV", station, remapped[0], null, null, null, null, null, remapped[2].ToLower(), tuning);
					SQLStuff.Execute(cmd, "DELETE FROM stations WHERE id = ?", station);
					SQLStuff.UpdateStations(cmd, station, remapped[1], channel.displayName[0], null, null, callSign);
				}
				foreach (Programme programme in listings.Programs)
				{
					string station = (string)stations[programme.channelId];
					int time = UnixTimeFromXmlTv(programme.startTime);
					int duration = UnixTimeFromXmlTvDuration(programme.startTime, programme.stopTime);
					string id = "XM" + station + time;
					SQLStuff.Execute(cmd, "INSERT INTO programs (id, title, subtitle, description, showType, year) VALUES (?, ?, ?, ?, ?, ?)",
						id, programme.programmeTitle, programme.episodeTitle, programme.programmeDescription, programme.programmeCategory, programme.year);
					SQLStuff.Execute(cmd, "INSERT INTO schedules (program, station, unixtime, time, unixduration, duration, repeat, tvRating) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
						id, station, time, String.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", MakeTime(time)), duration, String.Format("PT{0:00}H{1:00}M", duration / 3600, duration / 60 % 60),
						(programme.previouslyShown != null) ? "true" : null, (programme.rating != null) ? programme.rating[0].value : null);
				}
				trans.Commit();
			}
			finally
			{
				conn.Close();
			}
			WiRNSLogger.Log("xmlTV: " + listings.ChannelSize + " channels, " + listings.ProgrammeSize + " programmes.");
		}
	}
}
