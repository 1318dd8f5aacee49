/*
 * Asks the listings service for the lineups of every configured postal code, once for each login
 * that has a name. Each reply is saved in its own transaction. Lineup names are first renamed from
 * remapProvider.txt, and each channel is passed through HeadEndRemap before the maps and stations
 * are written.
 */
using System;
using System.Collections;
using System.Data;
using System.Web;
using Finisar.SQLite;
using WiRNS.DataDirect;

namespace WiRNS
{
	/// <summary>
	/// The lineups that the listings service's logins have in the configured postal codes
	/// (config.ZipCode), into lineups, lineupmaps and stations: remapProvider.txt renames a
	/// lineup, remapchan.csv moves, renames or leaves out its channels.
	/// </summary>
	public class GetZipCodeData
	{
		public static void GetZipCode()
		{
			// The renames are read once and shared by every login and postal code.
			SortedList renames = RemapProvider.ProviderRenames();
			for (int login = 0; login < WiRNSMain.config.datadirectlogin.Length; login++)
			{
				if (String.IsNullOrEmpty(WiRNSMain.config.datadirectlogin[login]))
					continue;
				foreach (string zip in WiRNSMain.config.ZipCode)
				{
					// There is one request per login and postal code. For example, 2 logins and 3
					// codes give 6 requests and 6 saves.
					Xtvd xtvd = new DataDirectListings(login, "request=lineups&postalCode=" + HttpUtility.UrlEncode(zip)).xtvdDocument.xtvd;
					WiRNSMain.WiRNSLogger.Log("Lineups for " + zip + ": " + xtvd.lineups.Length);
					SaveLineups(xtvd, renames);
				}
			}
		}

		private static void SaveLineups(Xtvd xtvd, SortedList renames)
		{
			// Stations are indexed by id so that each lineup map can find its station.
			Hashtable stations = new Hashtable();
			if (xtvd.stations.station != null)
			{
				foreach (Station station in xtvd.stations.station)
					stations[station.id] = station;
			}
			SQLiteConnection conn = WiRNSMain.OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			try
			{
				IDbTransaction trans = conn.BeginTransaction();
				foreach (Lineup lineup in xtvd.lineups)
				{
					string name = lineup.name;
					string device = lineup.device;
					string type = lineup.type;
					// A match replaces the name, device and type together, looked up by the
					// service's own lineup name.
					if (renames.ContainsKey(name))
					{
						RemapProvider.ProviderRemap remap = (RemapProvider.ProviderRemap)renames[name];
						name = remap.name;
						device = remap.device;
						type = remap.type;
					}
					// The postal code is added after the rename, so "Cable" in 12345 becomes
					// "Cable 12345". That is the name the maps and ReMapChan receive.
					if (WiRNSMain.config.DDaddZIP)
						name += " " + lineup.postalCode;
					SQLStuff.UpdateLineups(cmd, name, device, type, lineup.postalCode, lineup.id);
					foreach (Map map in xtvd.lineupmaps)
					{
						if (map.lineup != lineup.id)
							continue;
						// A map naming a station that is absent from the reply gives null here.
						// Reading its callSign then throws before the transaction commits.
						Station station = (Station)stations[map.station];
						// channel, callsign and whether the channel is included
						string[] remapped = HeadEndRemap.ReMapChan(map.channel, station.callSign, name).Split(',');
						SQLStuff.UpdateLineupMaps(cmd, name, map.station, remapped[0], map.channelMinor, map.from, map.to, map.onAirFrom, map.onAirTo, remapped[2].ToLower(), map.channel);
						// The station row is rewritten for each map, so a station in several
						// lineups keeps the callsign from the last map written.
						SQLStuff.Execute(cmd, "DELETE FROM stations WHERE id = ?", station.id);
						SQLStuff.UpdateStations(cmd, station.id, remapped[1], station.name, station.affiliate, station.fccChannelNumber, station.callSign);
					}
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
