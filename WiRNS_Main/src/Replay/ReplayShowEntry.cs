/*
 * Holds one recorded show's details as public fields, filled by a single constructor that copies
 * most values as given. It supplies "WiRNS" for a missing station ID or name. It also parses the
 * program flag and movie record, which arrive as text, into numbers.
 */
using System;
using System.Windows.Forms;

namespace WiRNS.Replay
{
    /// <summary>
    /// Call this when reading from the database because there are a few things that need converting.
    /// </summary>
    public class ReplayShowEntry
    {
        public int ReplayChannelID;
        public string ReplayChannelName;
        public int EventTime;
        public int Seconds;
        public int Duration;
        public int ShowID;
        public string Title;
        public string Episode;
        public string Description;
        public string Actors;
        public string Guests;
        public string Suzuki;
        public string Producer;
        public string Director;
        public string Quality;
        public int GOPCount;
        public int IndexSize;
        public long MpegSize;
        /// <summary>
        /// Real tuning.
        /// </summary>
        public int Tuning;
        public int TmsID;
        public string StationID;
        public string StationName;
        /// <summary>
        /// The constructor takes no MpaaRating argument, so this starts at 0.
        /// </summary>
        public int MpaaRating;
        public int TvRating;
        public int ProgramFlag;
        public long MovieRecord;
        public long Flags;
        public int replayCategoryId;
        public int SortHint;
        public bool isDownload;


        /// <summary>
        /// The arguments come in the order stationName then stationID, while the assignments below
        /// handle the ID first. A swap at a call site is not caught, because both are strings.
        /// </summary>
        public ReplayShowEntry(int ReplayChannelID, string ReplayChannelName, int EventTime, int Seconds, int Duration, int ShowID, string Title, string Episode,
            string Description, string Actors, string Guests, string Suzuki, string Producer, string Director, string Quality, int GOPCount,
            int IndexSize, long MpegSize, int tuning, int tmsID, string stationName, string stationID,
            int tvRating, string programFlag, string movieRecord, long flags, int replayCategoryId, int SortHint, bool isDownload)
        {
            this.ReplayChannelID = ReplayChannelID;
            this.ReplayChannelName = ReplayChannelName;
            this.EventTime = EventTime;
            this.Seconds = Seconds;
            this.Duration = Duration;
            this.ShowID = ShowID;
            this.Title = Title;
            this.Episode = Episode;
            this.Description = Description;
            this.Actors = Actors;
            this.Guests = Guests;
            this.Suzuki = Suzuki;
            this.Producer = Producer;
            this.Director = Director;
            this.Quality = Quality;
            this.GOPCount = GOPCount;
            this.IndexSize = IndexSize;
            this.MpegSize = MpegSize;
            this.Tuning = tuning;
            this.TmsID = tmsID;
            // Null and empty both fall back to "WiRNS"; a string of spaces counts as present and
            // is kept.
            if (stationID != null && stationID.Length > 0)
                this.StationID = stationID;
            else
                this.StationID = "WiRNS";

            if (stationName != null && stationName.Length > 0)
                this.StationName = stationName;
            else
                this.StationName = "WiRNS";
            this.TvRating = tvRating;
            // Null or empty text leaves ProgramFlag at 0. Otherwise Convert.ToInt32 parses it, so
            // "42" gives 42 and non-numeric text throws FormatException.
            if (programFlag != null && programFlag.Length > 0)
                this.ProgramFlag = Convert.ToInt32(programFlag);
            // The same rule applies to MovieRecord as a 64-bit value; text outside the long range
            // throws OverflowException.
            if (movieRecord != null && movieRecord.Length > 0)
                this.MovieRecord = Convert.ToInt64(movieRecord);
            this.Flags = flags;

            this.replayCategoryId = replayCategoryId;
            
            this.SortHint = SortHint;

            this.isDownload = isDownload;
        }
    }
}
