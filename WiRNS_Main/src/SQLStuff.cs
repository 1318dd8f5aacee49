using System;
using System.Data;
using Finisar.SQLite;

namespace WiRNS
{
	/// <summary>
	/// Rows of the listings tables (stations, lineups, lineupmaps) as the guide update, the added
	/// channels and the PPV parsers write them on the caller's command. Station and map values
	/// come as text, where "null" in any case stands for SQL NULL.
	/// </summary>
	public partial class SQLStuff
	{
		public static void UpdateStations(SQLiteCommand cmd, string id, string callSign, string name, string affiliate, string fccChannelNumber, string originalCallSign)
		{
			Execute(cmd, "INSERT INTO stations (id, callSign, name, affiliate, fccChannelNumber, originalCallSign) VALUES (?, ?, ?, ?, ?, ?)",
				NullText(id), NullText(callSign), NullText(name), NullText(affiliate), NullText(fccChannelNumber), NullText(originalCallSign));
		}

		public static void UpdateLineupMaps(SQLiteCommand cmd, string name, string station, string channel, string channelMinor, string datefrom, string dateto, string onAirFrom, string onAirTo, string included, string originalChannel)
		{
			Execute(cmd, "INSERT INTO lineupmaps (name, station, channel, channelMinor, datefrom, dateto, onAirFrom, onAirTo, Included, originalChannel) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
				NullText(name), NullText(station), NullText(channel), NullText(channelMinor), NullText(datefrom), NullText(dateto), NullText(onAirFrom), NullText(onAirTo), NullText(included), NullText(originalChannel));
		}

		/// <summary>
		/// A lineup of a listings source: a new one is added, not included; one already there
		/// keeps its included flag (set when a unit takes the lineup) and gets the new values. Its
		/// channel map is emptied for the source's new one.
		/// </summary>
		public static void UpdateLineups(SQLiteCommand cmd, string name, string device, string type, string postalCode, string headendid)
		{
			Execute(cmd, "UPDATE lineups SET device = ?, type = ?, postalCode = ?, headendid = ? WHERE name = ?", device, type, postalCode, headendid, name);
			Execute(cmd, "INSERT INTO lineups (name, device, type, postalCode, headendid) SELECT ?, ?, ?, ?, ? WHERE NOT EXISTS (SELECT name FROM lineups WHERE name = ?)",
				name, device, type, postalCode, headendid, name);
			Execute(cmd, "DELETE FROM lineupmaps WHERE name = ?", name);
		}

		/// <summary>
		/// Runs sql with the values bound to its '?' in order; null is SQL NULL.
		/// </summary>
		public static void Execute(SQLiteCommand cmd, string sql, params object[] values)
		{
			cmd.CommandText = sql;
			WiRNSMain.SetSqlParameters(cmd, values);
			cmd.ExecuteNonQuery();
			WiRNSMain.SetSqlParameters(cmd);
		}

		private static string NullText(string value)
		{
			return (value == null || value.ToLower() == "null") ? null : value;
		}
	}
}
