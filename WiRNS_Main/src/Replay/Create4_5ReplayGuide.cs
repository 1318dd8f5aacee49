/*
 * Serializes guide data into fixed-size binary records and hands each back as a string decoded
 * with Encoding.Default. GetHeaders produces the 808-byte front section, which is a 32-byte
 * snapshot header plus a 776-byte category table. GetReplayChannel produces one 624-byte channel
 * entry, and GetReplayShows produces one 444-byte show record. Each public call first copies its
 * inputs into the shared static fields, and the private builders then read those fields:
 * ReplayChannel embeds ReplayShow, which in turn embeds the 80-byte Channel record and the
 * 272-byte FixedProgramRecord. Every multi-byte number is written most significant byte first, and
 * the header's show offset assumes the channel entries follow the front section back to back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.ComponentModel;

namespace WiRNS.Replay {
    /// <summary>
    /// All record state lives in static fields that each Get call overwrites, so only one record
    /// can be built at a time.
    /// </summary>
    public class Create4_5ReplayGuide
    {
        public static string GetHeaders(int channels, int numshows, SortedList categories)
        {
            // The header's channel count and show offset, and the category table, are taken from
            // these fields, so they must be set before the two builders below run.
            numChannels = channels;
            numShows = numshows;
            categoryList = categories;

            // The 32-byte header comes first and the 776-byte table follows, giving 808 bytes, the
            // same value GuideSnapshotHeader writes as the channel offset.
            string buffer = GuideSnapshotHeader();
            buffer += GroupData();

            return buffer;
        }

        public static string GetReplayChannel(int eventTime, int duration, int channelID, int showID, string title, string episode,
                                                string description, string actors, string guests, string suzuki, string producer, string director,
                                                string quality, int seconds, int gopCount, int indexSize, Int64 mpegSize, string[] replayChannelInfo)
        {

            // Channel values come from replayChannelInfo by position: [0] title, [1] Stored and
            // Keep, [2] event time, [3] tuning, [4] station ID, [5] station name, [6] seconds, [7]
            // TmsID, [8] category tab and [9] download flag.
            ReplayChannelTitle = replayChannelInfo[0];
            ChannelID = channelID;
            EventTime = Convert.ToInt32(replayChannelInfo[2]);
            Seconds = Convert.ToInt32(replayChannelInfo[6]);
            // Duration is in whole minutes, so 5400 seconds gives 90, and so does 5430.
            Duration = Seconds / 60;
            // The embedded show record's ID field at offset 4 therefore carries the event time.
            ShowID = EventTime;
            Title = ReplayChannelTitle;
            categoryTab = Convert.ToInt32(replayChannelInfo[8]);
            Episode = "";
            Description = "";
            Actors = "";
            Guests = "";
            Suzuki = "";
            Producer = "";
            Director = "";
            Quality = "Standard";
            // Seconds is cleared only after Duration has been taken from it, so the embedded show
            // record's seconds field at 392 is 0 while its duration keeps the minutes.
            Seconds = 0;
            GOPCount = 0;
            IndexSize = 0;
            MpegSize = 0;
            Stored = Convert.ToInt16(replayChannelInfo[1]);
            Keep = Stored;
            Tuning = Convert.ToInt32(replayChannelInfo[3]);
            StationID = replayChannelInfo[4];
            StationName = replayChannelInfo[5];
            TmsID = Convert.ToInt32(replayChannelInfo[7]);
            isDownload = Convert.ToBoolean(replayChannelInfo[9]);
     
            // These three are reset on every call because the static fields keep whatever the
            // previous record set, such as a line-input channel's InputSource.
            InputSource = 3;
            UseTuner = 1;
            ChannelFlag = 4;
            // The show fields a channel record does not set are cleared, so none is left from the
            // last show record built.
            SortHint = 0;
            TvRating = 0;
            ProgramFlag = 0;
            MovieRecord = 0;
            Flags = 0;
                       

            // Tuning 65535 with a station ID beginning "Line" marks a line input, and the last
            // character gives the input number. For example, "Line2" gives InputSource 2, UseTuner
            // 0 (written as the channel record's source) and ChannelFlag 4 | 9 = 13. A last
            // character that is not a digit makes Convert.ToInt32 throw here, before any record is
            // built.
            if ((Tuning == 65535) && StationID.StartsWith("Line"))
            {
                InputSource = Convert.ToInt32(StationID.Substring(StationID.Length - 1, 1));
                UseTuner = 0;
                ChannelFlag |= 9;
            }
            if (isDownload)
            {
                // Download adds bit 2, so a line-input download channel ends with flag 15 and a
                // tuner one with 6.
                ChannelFlag |= 2;
            }


            // A failure inside the builders yields "0" instead of 624 characters.
            string buffer = ReplayChannel();

            return buffer;
        }

        /// <summary>
        /// Returns one 444-byte show record as a string. Title is sql-unescaped here, but the other
        /// text fields are used exactly as passed.
        /// </summary>
        public static string GetReplayShows(int eventTime, int duration, int channelID, int showID, string title, string episode,
                                    string description, string actors, string guests, string suzuki, string producer, string director,
                                    string quality, int seconds, int gopCount, int indexSize, Int64 mpegSize, int sortHint,
                                    string replayChannelTitle, int tuning, int tmsID, string stationName, string stationID, int tvRating,
                                    int programFlag, Int64 movieRecord, Int64 flags)
        {

            EventTime = eventTime;
            Duration = duration;
            ChannelID = channelID;
            ShowID = showID;
            Title = WiRNSMain.sqlUnEscape(title);
            Episode = episode;
            Description = description;
            Actors = actors;
            Guests = guests;
            Suzuki = suzuki;
            Producer = producer;
            Director = director;
            Quality = quality;
            Seconds = seconds;
            GOPCount = gopCount;
            IndexSize = indexSize;
            MpegSize = mpegSize;
            SortHint = sortHint;
            ReplayChannelTitle = replayChannelTitle;
            Tuning = tuning;
            TmsID = tmsID;
            StationID = stationID;
            StationName = stationName;

            // These are reset on each call so that a previous line-input record does not leave a
            // digit in InputSource or 0 in UseTuner behind.
            InputSource = 3;
            UseTuner = 1;
            ChannelFlag = 4;

            // ProgramFlag and MovieRecord reach the output only when Flags has bit 0x40 or 0x20
            // set. FixedProgramRecord also replaces a zero Flags with TvRating.
            ProgramFlag = programFlag;
            MovieRecord = movieRecord;
            Flags = flags;

            Suzuki = suzuki;
            TvRating = tvRating;

            // The line-input rule is the same as for channels: "Line3" at tuning 65535 gives
            // InputSource 3 and UseTuner 0, and ChannelFlag is set outright to 13.
            if ((Tuning == 65535) && StationID.StartsWith("Line"))
            {
                InputSource = Convert.ToInt32(StationID.Substring(StationID.Length - 1, 1));
                UseTuner = 0;
                ChannelFlag = 13;
            }

            // On failure ReplayShow returns the single byte "0" rather than 444 bytes, so callers
            // see a much shorter string.
            string buffer = System.Text.Encoding.Default.GetString(ReplayShow());

            return buffer;
        }

        /// <summary>
        /// Builds the 32-byte snapshot header: two 2-byte version fields (5 and 1), then seven
        /// 4-byte fields for channel size, channel count twice, show size, channel offset, show
        /// offset and a final 1.
        /// </summary>
        private static string GuideSnapshotHeader()
        {
            byte[] majorVersion = new byte[2], minorVersion = new byte[2],
                sizeChannel = new byte[4], numChannel = new byte[4], maxChannel = new byte[4],
                sizeShow = new byte[4], offsetChannel = new byte[4], offsetShow = new byte[4],
                unusedBool = new byte[4];

            // 808 is the length GetHeaders returns (32 + 776), so channel entries start directly
            // after the front section.
            int offsetShowIndex = 808;      // 812 - 4
            majorVersion = ReplayIntToByte(5, 2);
            minorVersion = ReplayIntToByte(1, 2);
            sizeChannel = ReplayIntToByte(32, 4);
            numChannel = ReplayIntToByte(numChannels, 4);
            maxChannel = ReplayIntToByte(numChannels, 4);
            sizeShow = ReplayIntToByte(32, 4);
            offsetChannel = ReplayIntToByte(offsetShowIndex, 4);
            // Shows follow all the 624-byte channel records. For example, 3 channels give 808 + 3
            // * 624 = 2680.
            offsetShow = ReplayIntToByte(offsetShowIndex + (624 * numChannels), 4);
            unusedBool = ReplayIntToByte(1, 4);

            byte[] buffer = new byte[32];
            Array.Copy(majorVersion, 0, buffer, 0, 2);
            Array.Copy(minorVersion, 0, buffer, 2, 2);
            Array.Copy(sizeChannel, 0, buffer, 4, 4);
            Array.Copy(numChannel, 0, buffer, 8, 4);
            Array.Copy(maxChannel, 0, buffer, 12, 4);
            Array.Copy(sizeShow, 0, buffer, 16, 4);
            Array.Copy(offsetChannel, 0, buffer, 20, 4);
            Array.Copy(offsetShow, 0, buffer, 24, 4);
            Array.Copy(unusedBool, 0, buffer, 28, 4);

            return System.Text.Encoding.Default.GetString(buffer);
        }

        /// <summary>
        /// Builds the 776-byte category table. It holds a 4-byte offset (776), a 4-byte count, 128
        /// bytes of category numbers, 128 bytes of name offsets and a 512-byte pool of
        /// zero-terminated names; 4 + 4 + 128 + 128 + 512 = 776.
        /// </summary>
        private static string GroupData()
        {
            byte[] offsetGroup = new byte[4], numGroups = new byte[4], tempCategoryData = new byte[4],
                    categoryData = new byte[128], indexData = new byte[128], nameData = new byte[512];

            // The 128-byte number and offset arrays hold 32 four-byte entries each. More than 32
            // categories make Array.Copy throw, and since nothing here catches it, the exception
            // leaves GetHeaders.
            int numCat = categoryList.Count;
            int offsetGroupIndex = 776;      // 780 - 4
            offsetGroup = ReplayIntToByte(offsetGroupIndex, 4);
            numGroups = ReplayIntToByte(numCat, 4);

            int currentOffsetID = 0;
            for (int i = 0; i < numCat; i++)
            {
                // SortedList orders by key, so entries follow the category names. The value is the
                // number written, and the key is the name.
                int temp = Convert.ToInt32(categoryList.GetByIndex(i));
                tempCategoryData = ReplayIntToByte(temp, 4);
                Array.Copy(tempCategoryData, 0, categoryData, (4 * i), 4);

                tempCategoryData = ReplayIntToByte(currentOffsetID, 4);
                Array.Copy(tempCategoryData, 0, indexData, 4 * i, 4);

                string catString = Convert.ToString( categoryList.GetKey(i));
                // Names over 15 characters become 12 characters plus "...", so a 20-character name
                // becomes 15. With its terminator each name takes at most 16 bytes, so 32 names
                // fit the 512-byte pool exactly.
                if (catString.Length > 15)
                {
                    catString = catString.Substring(0, 12) + "...";
                }
                Array.Copy(Encoding.Default.GetBytes(catString), 0, nameData, currentOffsetID, catString.Length);

                // The +1 skips one still-zero byte as a terminator. Names "News" and "Sports" get
                // offsets 0 and 5, and the next name would start at 12.
                currentOffsetID += catString.Length + 1;
            }

            byte[] buffer = new byte[offsetGroupIndex];
            Array.Copy(offsetGroup, 0, buffer, 0, 4);
            Array.Copy(numGroups, 0, buffer, 4, 4);
            Array.Copy(categoryData, 0, buffer, 8, 128);
            Array.Copy(indexData, 0, buffer, 136, 128);
            Array.Copy(nameData, 0, buffer, 264, 512);

            return System.Text.Encoding.Default.GetString(buffer);
        }

        /// <summary>
        /// Builds the 272-byte program record: a 44-byte fixed part followed by a 228-byte data
        /// area. The fixed part holds size, version, channel number, tuning, flags, event time,
        /// TmsID, duration, reserved bytes, and eight one-byte text lengths at 36 to 43. The data
        /// area holds the optional 4-byte program flag and 8-byte movie record, then eight
        /// zero-terminated strings in a fixed order. The text is cut to fit the area, and the cut
        /// strings are written back into the static fields.
        /// </summary>
        private static byte[] FixedProgramRecord()
        {
            byte[] outBuf = new byte[272];
            try
            {
                byte[] recordSize = new byte[4], version = new byte[4], channelNumber = new byte[4],
                    tuning = new byte[4], flags = new byte[4], eventTime = new byte[4], tmsID = new byte[4],
                    duration = new byte[2], showFlag = new byte[1], reserved1 = new byte[1], reserved2 = new byte[1],
                    reserved3 = new byte[1];
                byte[] unused = new byte[2];
                byte[] lengths = new byte[1], episode = new byte[1], description = new byte[1], actors = new byte[1], guests = new byte[1],
                    suzuki = new byte[1], producer = new byte[1], director = new byte[1];
                byte[] progFlag = new byte[4];
                byte[] record = new byte[8];

                byte[] data = new byte[228];

                int size = 272;

                // A zero Flags is replaced by TvRating, so the rating value then decides whether
                // the 0x40 and 0x20 blocks below are included.
                if (Flags == 0)
                    Flags = TvRating;

                int used = 0;
                // 220 is the 228-byte data area less one terminator for each of the eight strings.
                // The optional program flag and movie record take 4 and 8 more.
                int available = 220;

                if ((Flags & 0x40) > 0)
                {
                    progFlag = ReplayIntToByte(ProgramFlag, 4);
                    available -= 4;
                }

                if ((Flags & 0x20) > 0)
                {
                    record = ReplayLongToByte(MovieRecord, 8);
                    available -= 8;
                }

                // A title over 40 characters becomes 37 characters plus "...", which is 40.
                if (Title.Length > 40)
                {
                    Title = Title.Substring(0, 37) + "...";
                }
                used += Title.Length;
                if (Episode.Length > 100)
                {
                    Episode = Episode.Substring(0, 97) + "...";
                }
                used += Episode.Length;
                // Description is cut to the space left, with "..." added. For example, with
                // available 220, a 40-character title and a 100-character episode leave used at
                // 140, so a 100-character description becomes 77 plus "...", 80 characters, and
                // used reaches 220. Descriptions of 3 characters or fewer are never cut. Even with
                // title and episode at their limits and both optional blocks present, 208 - 140
                // leaves 68, so the substring length stays positive.
                if (used + Description.Length > available && Description.Length > 3)
                {
                    Description = Description.Substring(0, available - used - 3) + "...";
                }
                used += Description.Length;
                // Each name list is cut to the remaining space and then back to its last comma,
                // dropping a partial name. For example, "Ann, Bobby" with 7 left becomes "Ann, Bo"
                // and then "Ann". With no space left the list becomes empty, and with no comma the
                // cut text stays. In the 220 example above, every list after the description
                // becomes empty.
                if (used + Actors.Length > available)
                {
                    if (available - used >= 1)
                        Actors = Actors.Substring(0, available - used);
                    else
                        Actors = "";
                    if (Actors.LastIndexOf(",") >= 0)
                        Actors = Actors.Substring(0, Actors.LastIndexOf(","));
                }
                used += Actors.Length;
                // Guests, Suzuki, Producer and Director follow the same rule in that order, so
                // earlier lists get space first.
                if (used + Guests.Length > available)
                {
                    if (available - used >= 1)
                        Guests = Guests.Substring(0, available - used);
                    else
                        Guests = "";
                    if (Guests.LastIndexOf(",") >= 0)
                        Guests = Guests.Substring(0, Guests.LastIndexOf(","));
                }
                used += Guests.Length;
                if (used + Suzuki.Length > available)
                {
                    if (available - used >= 1)
                        Suzuki = Suzuki.Substring(0, available - used);
                    else
                        Suzuki = "";
                    if (Suzuki.LastIndexOf(",") >= 0)
                        Suzuki = Suzuki.Substring(0, Suzuki.LastIndexOf(","));
                }
                used += Suzuki.Length;
                if (used + Producer.Length > available)
                {
                    if (available - used >= 1)
                        Producer = Producer.Substring(0, available - used);
                    else
                        Producer = "";
                    if (Producer.LastIndexOf(",") >= 0)
                        Producer = Producer.Substring(0, Producer.LastIndexOf(","));
                }
                used += Producer.Length;
                if (used + Director.Length > available)
                {
                    if (available - used >= 1)
                        Director = Director.Substring(0, available - used);
                    else
                        Director = "";
                    if (Director.LastIndexOf(",") >= 0)
                        Director = Director.Substring(0, Director.LastIndexOf(","));
                }

                // Each size counts the terminator and goes into a one-byte length slot.
                // Description, the longest, is at most 221, within a byte.
                int titleSize = Title.Length + 1;
                int episodeSize = Episode.Length + 1;
                int descriptionSize = Description.Length + 1;
                int actorsSize = Actors.Length + 1;
                int guestsSize = Guests.Length + 1;
                int suzukiSize = Suzuki.Length + 1;
                int producerSize = Producer.Length + 1;
                int directorSize = Director.Length + 1;

                recordSize = ReplayIntToByte(size, 4);
                version = ReplayIntToByte(1, 4);
                channelNumber = ReplayIntToByte(1, 4);
                tuning = ReplayIntToByte(Tuning, 4);
                // Only the low 32 bits of Flags are written.
                flags = ReplayLongToByte(Flags, 4);
                eventTime = ReplayIntToByte(EventTime, 4);
                tmsID = ReplayIntToByte(TmsID, 4);
                duration = ReplayIntToByte(Duration, 2);
                showFlag = ReplayIntToByte(0, 1);
                reserved1 = ReplayIntToByte(0, 1);
                reserved2 = ReplayIntToByte(0, 1);
                reserved3 = ReplayIntToByte(0, 1);
                unused = ReplayIntToByte(0, 2);
                lengths = ReplayIntToByte(titleSize, 1);
                episode = ReplayIntToByte(episodeSize, 1);
                description = ReplayIntToByte(descriptionSize, 1);
                actors = ReplayIntToByte(actorsSize, 1);
                guests = ReplayIntToByte(guestsSize, 1);
                suzuki = ReplayIntToByte(suzukiSize, 1);
                producer = ReplayIntToByte(producerSize, 1);
                director = ReplayIntToByte(directorSize, 1);

                Array.Copy(recordSize, 0, outBuf, 0, 4);
                Array.Copy(version, 0, outBuf, 4, 4);
                Array.Copy(channelNumber, 0, outBuf, 8, 4);
                Array.Copy(tuning, 0, outBuf, 12, 4);
                Array.Copy(flags, 0, outBuf, 16, 4);
                Array.Copy(eventTime, 0, outBuf, 20, 4);
                Array.Copy(tmsID, 0, outBuf, 24, 4);
                Array.Copy(duration, 0, outBuf, 28, 2);
                Array.Copy(showFlag, 0, outBuf, 30, 1);
                Array.Copy(reserved1, 0, outBuf, 31, 1);
                Array.Copy(reserved2, 0, outBuf, 32, 1);
                Array.Copy(reserved3, 0, outBuf, 33, 1);
                Array.Copy(unused, 0, outBuf, 34, 2);

                Array.Copy(lengths, 0, outBuf, 36, 1);
                Array.Copy(episode, 0, outBuf, 37, 1);
                Array.Copy(description, 0, outBuf, 38, 1);
                Array.Copy(actors, 0, outBuf, 39, 1);
                Array.Copy(guests, 0, outBuf, 40, 1);
                Array.Copy(suzuki, 0, outBuf, 41, 1);
                Array.Copy(producer, 0, outBuf, 42, 1);
                Array.Copy(director, 0, outBuf, 43, 1);

                // Strings are packed from offset 0 of the data area, or after 4, 8 or 12 bytes of
                // optional fields. Each step adds length + 1, so the zero byte left in data ends
                // each string.
                int currentLocation = 0;
                if ((Flags & 0x40) > 0)
                {
                    Array.Copy(progFlag, 0, data, currentLocation, 4);
                    currentLocation += 4;
                }
                if ((Flags & 0x20) > 0)
                {
                    Array.Copy(record, 0, data, currentLocation, 8);
                    currentLocation += 8;
                }
                Array.Copy(Encoding.Default.GetBytes(Title), 0, data, currentLocation, Title.Length);
                currentLocation += titleSize;
                Array.Copy(Encoding.Default.GetBytes(Episode), 0, data, currentLocation, Episode.Length);
                currentLocation += episodeSize;
                Array.Copy(Encoding.Default.GetBytes(Description), 0, data, currentLocation, Description.Length);
                currentLocation += descriptionSize;
                Array.Copy(Encoding.Default.GetBytes(Actors), 0, data, currentLocation, Actors.Length);
                currentLocation += actorsSize;
                Array.Copy(Encoding.Default.GetBytes(Guests), 0, data, currentLocation, Guests.Length);
                currentLocation += guestsSize;
                Array.Copy(Encoding.Default.GetBytes(Suzuki), 0, data, currentLocation, Suzuki.Length);
                currentLocation += suzukiSize;
                Array.Copy(Encoding.Default.GetBytes(Producer), 0, data, currentLocation, Producer.Length);
                currentLocation += producerSize;
                // Director is last, so the offset is not advanced after it.
                Array.Copy(Encoding.Default.GetBytes(Director), 0, data, currentLocation, Director.Length);

                // The data area starts at 44 (36 plus the eight length bytes) and fills the record
                // to 272.
                Array.Copy(data, 0, outBuf, 44, 228);

            }
            catch (Exception) { };

            // On any exception the catch discards it and the buffer is returned as filled so far,
            // which keeps the record at 272 bytes for ReplayShow.
            return outBuf;
        }

        /// <summary>
        /// Builds the 80-byte channel record: size 80, source (UseTuner, which is 1 for tuner and 0
        /// for line input), status 1, TmsID as the lcn, tuning in 2 bytes, a deletable byte of 1,
        /// then the text slots.
        /// </summary>
        private static byte[] Channel()
        {

            try
            {
                byte[] recordsize = new byte[4], source = new byte[4], status = new byte[4], lcn = new byte[4],
                        tuning = new byte[2], unused = new byte[1], deleteablepiped = new byte[1];
                string stationID = StationID;
                string stationName = StationName;
                string headendid = "HEADEND";
                int size = 80;
                recordsize = ReplayIntToByte(size, 4);
                source = ReplayIntToByte(UseTuner, 4);
                status = ReplayIntToByte(1, 4);
                lcn = ReplayIntToByte(TmsID, 4);
                tuning = ReplayIntToByte(Tuning, 2);
                unused = ReplayIntToByte(0, 1);
                deleteablepiped = ReplayIntToByte(1, 1);


                byte[] outBuf = new byte[size];
                byte[] tuning32 = new byte[4];
                tuning32 = ReplayIntToByte(Tuning, 4);

                Array.Copy(recordsize, 0, outBuf, 0, 4);
                Array.Copy(source, 0, outBuf, 4, 4);
                Array.Copy(status, 0, outBuf, 8, 4);
                Array.Copy(lcn, 0, outBuf, 12, 4);
                Array.Copy(tuning, 0, outBuf, 16, 2);
                Array.Copy(unused, 0, outBuf, 18, 1);
                Array.Copy(deleteablepiped, 0, outBuf, 19, 1);
                // The station ID goes at 20, the station name at 36, the fixed "HEADEND" at 68 and
                // the 4-byte tuning at 0x4C (76), leaving slots of 16, 32 and 8 bytes. Bytes not
                // written stay zero.
                Array.Copy(Encoding.Default.GetBytes(stationID), 0, outBuf, 20, stationID.Length);
                Array.Copy(Encoding.Default.GetBytes(stationName), 0, outBuf, 36, stationName.Length);
                Array.Copy(Encoding.Default.GetBytes(headendid), 0, outBuf, 68, headendid.Length);
                Array.Copy(tuning32, 0, outBuf, 0x4C, 4);

                return outBuf;
            }
            catch (Exception ex)
            {
                WiRNSMain.DebugLogger.Log("Channel: " + ex);
            };
            // The fallback is one byte, so ReplayShow's 80-byte copy from it throws, and
            // ReplayShow then fails with "0" as well.
            return Encoding.Default.GetBytes("0"); ;

        }

        /// <summary>
        /// Builds the 444-byte show record. It embeds the 80-byte channel record at 24 and the
        /// 272-byte program record at 104.
        /// </summary>
        private static byte[] ReplayShow()
        {
            try
            {
                byte[] replayChannelID = new byte[4], replayShowID = new byte[4], replayInputSource = new byte[4],
                        replayQuality = new byte[4], completed = new byte[4], unused = new byte[4], replayIndexSize = new byte[8],
                        replayMpegFilesize = new byte[8], replayTimeFail = new byte[4], replayNoTune = new byte[4],
                        replayNoTuner = new byte[4], replayAdPSecs = new byte[4],
                        replayPSecsAd = new byte[4], replaySecs = new byte[4],
                        replayGOPCount = new byte[4], replayIVSStatus = new byte[4], replayDroppedStreamFrame = new byte[4],
                        replayDupStreamFrame = new byte[4], replayDupDecodedFrame = new byte[4],
                        replaySortHint = new byte[4], replayStreamFlags = new byte[2], scrambled = new byte[1], reserved2 = new byte[1];

                byte[] programStruct = new byte[272],
                        channel = new byte[80];

                int size = 444;

                replayChannelID = ReplayIntToByte(ChannelID, 4);
                replayShowID = ReplayIntToByte(ShowID, 4);
                replayInputSource = ReplayIntToByte(InputSource, 4);
                replayQuality = ReplayIntToByte(GetQuality(Quality), 4);
                completed = ReplayIntToByte(0, 4);
                unused = ReplayIntToByte(0, 4);
                // Channel and FixedProgramRecord read the same static fields, and
                // FixedProgramRecord may shorten the text fields and replace Flags while doing so.
                channel = Channel();
                programStruct = FixedProgramRecord();
                replayIVSStatus = ReplayIntToByte(IVSStatus, 4);
                replayDroppedStreamFrame = ReplayIntToByte(0, 4);
                replayDupStreamFrame = ReplayIntToByte(0, 4);
                replayDupDecodedFrame = ReplayIntToByte(0, 4);
                replaySecs = ReplayIntToByte(Seconds, 4);
                replayGOPCount = ReplayIntToByte(GOPCount, 4);
                replayTimeFail = ReplayIntToByte(0, 4);
                replayNoTune = ReplayIntToByte(0, 4);
                // -1 writes FF FF FF FF in both ad fields, through the int and the long helper
                // alike.
                replayAdPSecs = ReplayIntToByte(-1, 4);
                replayPSecsAd = ReplayLongToByte(-1, 4);
                replayNoTuner = ReplayIntToByte(0, 4);
                replaySortHint = ReplayIntToByte(SortHint, 4);
                replayStreamFlags = ReplayIntToByte(0, 2);
                scrambled = ReplayIntToByte(0, 1);
                reserved2 = ReplayIntToByte(0, 1);
                // Index and MPEG sizes are written as 8-byte big-endian values, with IndexSize, an
                // int, widened to long.
                replayIndexSize = ReplayLongToByte(IndexSize, 8);
                replayMpegFilesize = ReplayLongToByte(MpegSize, 8);

                byte[] tempBuf = new byte[size];

                Array.Copy(replayChannelID, 0, tempBuf, 0, 4);
                Array.Copy(replayShowID, 0, tempBuf, 4, 4);
                Array.Copy(replayInputSource, 0, tempBuf, 8, 4);
                Array.Copy(replayQuality, 0, tempBuf, 12, 4);
                Array.Copy(completed, 0, tempBuf, 16, 4);
                Array.Copy(unused, 0, tempBuf, 20, 4);
                Array.Copy(channel, 0, tempBuf, 24, 80);
                Array.Copy(programStruct, 0, tempBuf, 104, 272);
                Array.Copy(replayIVSStatus, 0, tempBuf, 376, 4);
                Array.Copy(replayDroppedStreamFrame, 0, tempBuf, 380, 4);
                Array.Copy(replayDupStreamFrame, 0, tempBuf, 384, 4);
                Array.Copy(replayDupDecodedFrame, 0, tempBuf, 388, 4);
                Array.Copy(replaySecs, 0, tempBuf, 392, 4);
                Array.Copy(replayGOPCount, 0, tempBuf, 396, 4);
                Array.Copy(replayTimeFail, 0, tempBuf, 400, 4);
                Array.Copy(replayNoTune, 0, tempBuf, 404, 4);
                Array.Copy(replayAdPSecs, 0, tempBuf, 408, 4);
                Array.Copy(replayPSecsAd, 0, tempBuf, 412, 4);
                Array.Copy(replayNoTuner, 0, tempBuf, 416, 4);
                Array.Copy(replaySortHint, 0, tempBuf, 420, 4);
                Array.Copy(replayStreamFlags, 0, tempBuf, 424, 2);
                Array.Copy(scrambled, 0, tempBuf, 426, 1);
                Array.Copy(reserved2, 0, tempBuf, 427, 1);
                Array.Copy(replayIndexSize, 0, tempBuf, 428, 8);
                Array.Copy(replayMpegFilesize, 0, tempBuf, 436, 8);

                return tempBuf;
            }
            catch (Exception ex)
            {
                WiRNSMain.DebugLogger.Log("ReplayShow: " + ex);
            };

            return Encoding.Default.GetBytes("0");
        }

        /// <summary>
        /// Builds the 624-byte channel entry, which is the size the header uses to place the show
        /// area: 116 bytes of channel settings (type, quality, space, keep, stored, days, padding,
        /// flags, category bit, channel ID, seconds, title at 68 of up to 48 bytes), the 444-byte
        /// show record at 116, then 64 bytes left zero.
        /// </summary>
        private static string ReplayChannel()
        {
            try
            {
                byte[] replayShow = new byte[444], replayChannelID = new byte[4], replayTVRating = new byte[4],
                        replayCategories = new byte[4], replayQuality = new byte[4], replaySTORE = new byte[4], replayKEEP = new byte[4],
                        enabled = new byte[1], unused2 = new byte[1], readOnly = new byte[1], flags = new byte[1],
                        favoriteIndex = new byte[4], replayReserved64 = new byte[8];

                byte[] tempCategory = new byte[1];

                int size = 624;

                // A failed ReplayShow returns one byte, so the 444-byte copy further down throws
                // and this method returns "0".
                replayShow = ReplayShow();
                replayChannelID = ReplayIntToByte(ChannelID, 4);
                replayTVRating = ReplayIntToByte(0, 4);
                // categoryTab selects one bit in the big-endian 4-byte field at 28. tab / 8 picks
                // the byte counted from the least significant end, and the remainder picks the bit
                // within it. For example, 10 gives tab 1, remainder 2, byte index 3 - 1 = 2 and
                // value 4, i.e. 0x00000400, bit 10 of the field. -1 leaves the field zero, and
                // tabs above 31 give a negative byte index and throw.
                if (categoryTab != -1)
                {
                    int tab = categoryTab / 8;
                    // This overwrites the static categoryTab with the bit position, which
                    // GetReplayChannel re-reads from its input on the next call.
                    categoryTab -= tab * 8;
                    tab = 3 - tab;

                    tempCategory = ReplayIntToByte(Convert.ToInt32(Math.Pow(2, categoryTab)), 1);
                    Array.Copy(tempCategory, 0, replayTVRating, tab, 1);
                }
                replayCategories = ReplayIntToByte(3, 4);
                replayQuality = ReplayIntToByte(GetQuality(Quality), 4);
                replaySTORE = ReplayIntToByte(Stored, 4);
                replayKEEP = ReplayIntToByte(Keep, 4);
                enabled = ReplayIntToByte(0, 1);
                unused2 = ReplayIntToByte(0, 1);
                readOnly = ReplayIntToByte(0, 1);

                // Only the low byte of ChannelFlag is stored, and the values set above (4, 6, 13,
                // 15) all fit.
                flags = ReplayIntToByte(ChannelFlag, 1);

                favoriteIndex = ReplayIntToByte(0, 4);
                replayReserved64 = ReplayIntToByte(0, 8);

                byte[] outBuf = new byte[size];

                Array.Copy(replayCategories, 0, outBuf, 0, 4);
                Array.Copy(replayQuality, 0, outBuf, 4, 4);
                Array.Copy(replayReserved64, 0, outBuf, 8, 8);
                Array.Copy(replayKEEP, 0, outBuf, 16, 4);
                Array.Copy(replaySTORE, 0, outBuf, 20, 4);
                Array.Copy(enabled, 0, outBuf, 24, 1);
                Array.Copy(unused2, 0, outBuf, 25, 1);
                Array.Copy(readOnly, 0, outBuf, 26, 1);
                Array.Copy(flags, 0, outBuf, 27, 1);
                Array.Copy(replayTVRating, 0, outBuf, 28, 4);
                Array.Copy(replayChannelID, 0, outBuf, 32, 4);
                Array.Copy(favoriteIndex, 0, outBuf, 64, 4);
                Array.Copy(Encoding.Default.GetBytes(ReplayChannelTitle), 0, outBuf, 68, ReplayChannelTitle.Length);
                Array.Copy(replayShow, 0, outBuf, 116, 444);

                return Encoding.Default.GetString(outBuf);
            }
            catch (Exception ex)
            {
                WiRNSMain.DebugLogger.Log("ReplayChannel: " + ex);
            };
            return "0";
        }

        /// <summary>
        /// The match ignores case. "High" and any unknown text give 0, "Medium" gives 1 and
        /// "Standard" gives 2, so GetReplayChannel's fixed "Standard" writes 2.
        /// </summary>
        private static int GetQuality(string quality)
        {
            int retval = 0;

            switch (quality.ToLower())
            {
                case "high": retval = 0; break;
                case "medium": retval = 1; break;
                case "standard": retval = 2; break;
                default: retval = 0; break;
            }
            return retval;
        }

        /// <summary>
        /// Writes the low size bytes of val, most significant first. For example, 808 with size 4
        /// gives 00 00 03 28, and -1 gives all FF bytes because &gt;&gt; keeps the sign. Values too
        /// large for size are cut, so 300 in one byte gives 0x2C. For sizes over 4, C# masks an int
        /// shift count to five bits, so bytes repeat for nonzero values; the one 8-byte call passes
        /// 0.
        /// </summary>
        private static byte[] ReplayIntToByte(int val, int size)
        {
            byte[] buffer = new byte[size];
            int counter = 0;

            for (int i = size - 1; i >= 0; i--)
            {
                buffer[i] = (byte)(((val >> (counter * 8)) & 0xFF));
                counter++;
            }

            return buffer;
        }

        /// <summary>
        /// Works like ReplayIntToByte for 64-bit values. With size 4 only the low 32 bits are kept,
        /// as for Flags.
        /// </summary>
        private static byte[] ReplayLongToByte(Int64 val, int size)
        {
            byte[] buffer = new byte[size];
            int counter = 0;

            for (int i = size - 1; i >= 0; i--)
            {
                buffer[i] = (byte)(((val >> (counter * 8)) & 0xFF));
                counter++;
            }

            return buffer;
        }

        /// <summary>
        /// Gives zero-padded lowercase hex of at least len digits, so 255 with len 4 gives "00ff".
        /// </summary>
        internal string convertToHex(int toConvert, int len)
        {
            return string.Format("{0:x" + len + "}", toConvert);
        }

        internal string convertToHex(string toConvert, int len)
        {
            byte[] buff = new byte[len];
            Array.Copy(Encoding.Default.GetBytes(toConvert), 0, buff, 0, Encoding.Default.GetBytes(toConvert).Length);

            return string.Format("{0:x" + buff.Length + "}", buff);
        }

        /// <summary>
        /// GetHeaders sets this, and it is used for both channel count fields and the show offset.
        /// </summary>
        private static int numChannels = 0;
        private static int numShows = 1;

        private static int EventTime = 0;
        private static int Duration = 0;
        private static int ChannelID = 0;
        private static int ShowID = 0;
        private static string Title = "";
        private static string Episode = "";
        private static string Description = "";
        private static string Actors = "";
        private static string Guests = "";
        private static string Suzuki = "";
        private static string Producer = "";
        private static string Director = "";
        private static string Quality = "";
        private static int Seconds = 0;
        private static int GOPCount = 0;
        private static int IndexSize = 0;
        private static Int64 MpegSize = 0;
        private static int SortHint = 0;
        private static string ReplayChannelTitle = "";
        private static int Stored = 0;
        private static int Keep = 0;
        private static int Tuning = 0;
        private static int TmsID = 0;
        private static string StationID = "";
        private static string StationName = "";
        /// <summary>
        /// The defaults match the tuner case, and the Get methods reset InputSource, UseTuner and
        /// ChannelFlag on each call.
        /// </summary>
        private static int InputSource = 3;
        private static int UseTuner = 1;
        /// <summary>
        /// Written at 376 in every show record. Nothing shown assigns it, so it stays 1.
        /// </summary>
        private static int IVSStatus = 1;
        private static int ChannelFlag = 4;
        private static int TvRating = 0;
        private static int ProgramFlag = 0;
        private static Int64 MovieRecord = 0;
        /// <summary>
        /// Bits 0x40 and 0x20 decide whether FixedProgramRecord includes ProgramFlag and
        /// MovieRecord.
        /// </summary>
        private static Int64 Flags = 0;
        private static bool isDownload = false;
        private static SortedList categoryList = null;
        /// <summary>
        /// -1 means no category bit in the channel entry.
        /// </summary>
        private static int categoryTab = -1;
    }
}
