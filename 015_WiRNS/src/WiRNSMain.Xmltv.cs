using System;
using System.Globalization;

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
	}
}
