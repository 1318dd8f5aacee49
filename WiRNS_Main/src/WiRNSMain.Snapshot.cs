using System;
using System.Collections;
using System.IO;
using System.Text;
using Finisar.SQLite;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// The units' guide snapshots: their files in aPath\serial, the big-endian numbers and codes
	/// inside them, and the snapshot this server builds from its own shows.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// The snapshot last built by GetGuideInfo, its bytes held as a string.
		/// </summary>
		public static string ReplayGuide = "";
		public static bool guideIsSaving;

		/// <summary>
		/// The big-endian number of length bytes at offset.
		/// </summary>
		public static int ReplayByteToInt(byte[] data, int offset, int length)
		{
			return (int)ReplayByteToLong(data, offset, length);
		}

		public static long ReplayByteToLong(byte[] data, int offset, int length)
		{
			long value = 0;
			for (int i = 0; i < length; i++)
				value = (value << 8) | data[offset + i];
			return value;
		}

		/// <summary>
		/// A unit's ISN ("00004-12345-12345") from its six bytes, given low word first.
		/// </summary>
		public static string DecodeISN(byte[] isn)
		{
			return String.Format("{0:00000}-{1:00000}-{2:00000}", BitConverter.ToUInt16(isn, 4), BitConverter.ToUInt16(isn, 2), BitConverter.ToUInt16(isn, 0));
		}

		/// <summary>
		/// The name of a recording quality (0 high, 1 medium, 2 standard).
		/// </summary>
		public static string GetQuality(int quality)
		{
			return GetQuality(quality, false);
		}

		/// <summary>
		/// inText gives the name as it reads within a sentence ("high").
		/// </summary>
		public static string GetQuality(int quality, bool inText)
		{
			string[] names = { "High", "Medium", "Standard" };
			string name = (quality >= 0 && quality < names.Length) ? names[quality] : "Standard";
			return inText ? name.ToLower() : name;
		}

		public static string GetMpaaRatings(int rating)
		{
			string[] ratings = { "", "G", "PG", "PG-13", "R", "NC-17", "AO", "NR" };
			return (rating > 0 && rating < ratings.Length) ? ratings[rating] : "";
		}

		/// <summary>
		/// The TV rating carried in bits 8-10 of a show's program flags.
		/// </summary>
		public static string GetTVRatings(long flags)
		{
			string[] ratings = { "", "TV-Y", "TV-Y7", "TV-G", "TV-PG", "TV-14", "TV-MA", "" };
			return ratings[(flags >> 8) & 7];
		}

		/// <summary>
		/// Text that a unit sent as UTF-8 but that was read byte for byte: decoded again as UTF-8
		/// where its bytes are valid UTF-8, else as it is.
		/// </summary>
		public static string ReplaceUTF8InString(string text)
		{
			try
			{
				return new UTF8Encoding(false, true).GetString(Encoding.Default.GetBytes(text));
			}
			catch (ArgumentException)
			{
				return text;
			}
		}

		/// <summary>
		/// The folder of a unit's guide files: aPath\serial.
		/// </summary>
		public static string GetGuideDirName(string serial)
		{
			return aPath + @"\" + serial;
		}

		/// <summary>
		/// The Unix time of the newest guide snapshot kept in dir, or 0.
		/// </summary>
		public static int GetGuideFileTime(string dir)
		{
			int newest = 0;
			if (Directory.Exists(dir))
			{
				foreach (string file in Directory.GetFiles(dir, "*.guide"))
				{
					int time;
					if (Int32.TryParse(Path.GetFileNameWithoutExtension(file), out time) && time > newest)
						newest = time;
				}
			}
			return newest;
		}

		/// <summary>
		/// A snapshot is kept as dir\time.guide, time being the one the unit gave it.
		/// </summary>
		public static string GetGuideFileName(string dir, int time)
		{
			return dir + @"\" + time + ".guide";
		}

		public static string GetGuidePathName(string serial)
		{
			string dir = GetGuideDirName(serial);
			return GetGuideFileName(dir, GetGuideFileTime(dir));
		}

		/// <summary>
		/// Builds aPath\serial\guide.dat (and ReplayGuide) from the shows in the unit's show
		/// paths (table localfiles of shows.db): one channel per ReplayChannelID, in the 4000
		/// format for rtvVer 1, else in the 5000 format.
		/// </summary>
		public static void GetGuideInfo(int rtvVer, string serial)
		{
			ArrayList paths = (ArrayList)ShowPaths[serial];
			ArrayList shows = new ArrayList();
			SortedList channels = new SortedList();
			SortedList categories = new SortedList();
			SQLiteConnection conn = OpenDatabase(aPath + @"\shows.db");
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT ReplayChannelID, ReplayChannelName, EventTime, Seconds, Duration, ShowID, Title, Episode, Description, Actors, Guests, Suzuki, Producer, Director, " +
				"Quality, GOPCount, IndexSize, MpegSize, tuning, tmsID, stationName, stationID, tvRating, programFlag, movieRecord, flags, ReplayCategory, Path FROM localfiles ORDER BY ReplayChannelID, EventTime";
			SQLiteDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				if (paths == null || !paths.Contains(reader.GetString(27).TrimEnd('\\', '/')))
					continue;
				string[] show = new string[27];
				for (int i = 0; i < show.Length; i++)
					show[i] = sqlUnEscape(reader.GetString(i));
				shows.Add(show);
				int channelID = Convert.ToInt32(show[0]);
				if (!channels.ContainsKey(channelID))
					channels.Add(channelID, show);
				if (show[26] != "" && show[26] != "Uncategorized" && !categories.ContainsKey(show[26]) && categories.Count < 32)
					categories.Add(show[26], 0);
			}
			reader.Close();
			conn.Close();
			for (int i = 0; i < categories.Count; i++)
				categories.SetByIndex(i, i);

			bool is4000 = rtvVer == 1;
			StringBuilder guide = new StringBuilder(is4000 ? Create4_5ReplayGuide.GetHeaders(channels.Count, shows.Count, categories) : CreateReplayGuide.GetHeaders(channels.Count, shows.Count, categories));
			for (int i = 0; i < channels.Count; i++)
			{
				string[] show = (string[])channels.GetByIndex(i);
				int stored = 0;
				foreach (string[] s in shows)
				{
					if (s[0] == show[0])
						stored++;
				}
				int category = categories.IndexOfKey(show[26]);
				string[] info = { show[1], stored.ToString(), show[2], show[18], show[21], show[20], show[3], show[19], category.ToString(), "true" };
				guide.Append(is4000 ? Create4_5ReplayGuide.GetReplayChannel(0, 0, (int)channels.GetKey(i), 0, "", "", "", "", "", "", "", "", "", 0, 0, 0, 0, info)
					: CreateReplayGuide.GetReplayChannel(0, 0, (int)channels.GetKey(i), 0, "", "", "", "", "", "", "", "", "", 0, 0, 0, 0, info));
			}
			for (int i = 0; i < shows.Count; i++)
			{
				string[] s = (string[])shows[i];
				int[] n = new int[27];
				foreach (int column in new int[] { 0, 2, 3, 4, 5, 15, 16, 18, 19, 22, 25 })
					n[column] = Convert.ToInt32(s[column]);
				long programFlag = (s[23] == "") ? 0 : Convert.ToInt64(s[23]);
				long movieRecord = (s[24] == "") ? 0 : Convert.ToInt64(s[24]);
				guide.Append(is4000 ? Create4_5ReplayGuide.GetReplayShows(n[2], n[4], n[0], n[5], s[6], s[7], s[8], s[9], s[10], s[11], s[12], s[13], s[14], n[3], n[15], n[16], Convert.ToInt64(s[17]), i, s[1], n[18], n[19], s[20], s[21], n[22], (int)programFlag, movieRecord, n[25])
					: CreateReplayGuide.GetReplayShows(n[2], n[4], n[0], n[5], s[6], s[7], s[8], s[9], s[10], s[11], s[12], s[13], s[14], n[3], n[15], n[16], Convert.ToInt64(s[17]), i, s[1], n[18], n[19], s[20], s[21], n[22], (int)programFlag, movieRecord, n[25]));
			}
			ReplayGuide = guide.ToString();
			Directory.CreateDirectory(GetGuideDirName(serial));
			File.WriteAllBytes(GetGuideDirName(serial) + @"\guide.dat", Encoding.Default.GetBytes(ReplayGuide));
			WiRNSLogger.Log("Built the guide of " + shows.Count + " local shows for " + serial + ".");
		}
	}
}
