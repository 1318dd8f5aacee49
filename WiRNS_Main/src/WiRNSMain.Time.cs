using System;

namespace WiRNS
{
	/// <summary>
	/// Unix times and this machine's time zone.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// Seconds since 1970 of the time as given (no time zone conversion).
		/// </summary>
		public static int UnixTime(DateTime time)
		{
			return (int)(time - new DateTime(1970, 1, 1)).TotalSeconds;
		}

		public static int MakeTime(DateTime time)
		{
			return UnixTime(time);
		}

		/// <summary>
		/// The UTC time of a count of seconds since 1970.
		/// </summary>
		public static DateTime MakeTime(long unixTime)
		{
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTime);
		}

		/// <summary>
		/// This machine's time zone by its Unix name, e.g. America/Chicago.
		/// </summary>
		public static string GetUnixTimeZone()
		{
			return TimeZoneInfo.Local.Id;
		}

		/// <summary>
		/// Hours from UTC of local time at the given time, daylight saving included.
		/// </summary>
		public static int getMyTimeZoneOffset(DateTime time)
		{
			return (int)TimeZoneInfo.Local.GetUtcOffset(time).TotalHours;
		}

		public static int getMyTimeZoneOffset()
		{
			return getMyTimeZoneOffset(DateTime.Now);
		}

		/// <summary>
		/// Local time's offset from UTC as XMLTV writes it, e.g. -0500.
		/// </summary>
		public static string getMyTimeZoneString()
		{
			TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
			return ((offset < TimeSpan.Zero) ? "-" : "+") + offset.ToString("hhmm");
		}
	}
}
