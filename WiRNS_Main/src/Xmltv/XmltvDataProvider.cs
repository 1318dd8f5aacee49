/*
 * Maps an XMLTV-style guide document onto classes for System.Xml.Serialization. Listings is the tv
 * root and holds channel and programme elements, and each Programme nests optional credits, video,
 * audio, subtitles, rating and star-rating objects. Listings keeps both collections in ArrayLists,
 * and the Channels and Programs array properties copy out of them and replace them on assignment,
 * which is how a serializer reads and fills them. GetChannelTuningByChannelID then looks up a
 * channel by its id and returns the leading token of its first display name.
 */
using System;
using System.Collections.Generic;

namespace WiRNS.Xmltv
{
    [System.Xml.Serialization.XmlRoot("tv")]
    public class Listings
    {
        /// <summary>
        /// Backing stores for Channels and Programs, created in the constructor so the counts and
        /// the lookup also work on an empty listing.
        /// </summary>
        private System.Collections.ArrayList channelList;
        private System.Collections.ArrayList programmeList;

        [System.Xml.Serialization.XmlAttribute("source-info-name")]
        public string source;

        [System.Xml.Serialization.XmlAttribute("generator-info-name")]
        public string generator;

        [System.Xml.Serialization.XmlElement("channel")]
        public Channel[] Channels
        {
            // Returns a fresh array copy, so changing the returned array does not alter the
            // listing.
            get
            {
                Channel[] channels = new Channel[channelList.Count];
                channelList.CopyTo(channels);
                return channels;

            }

            set 
            {
                // A null assignment keeps the current channels. Anything else clears the list and
                // refills it in the array's order.
                if (value == null) return;
                Channel[] channels = (Channel[])value;
                channelList.Clear();
                foreach (Channel channel in channels)
                    channelList.Add(channel);

            }
        }

        [System.Xml.Serialization.XmlElement("programme")]
        public Programme[] Programs
        {
            get
            {
                Programme[] commercials = new Programme[programmeList.Count];
                programmeList.CopyTo(commercials);
                return commercials;

            }

            // Same copy-in behaviour as Channels: null is ignored, and any array replaces every
            // stored programme.
            set
            {
                if (value == null) return;
                Programme[] commercials = (Programme[])value;
                programmeList.Clear();
                foreach (Programme commercial in commercials)
                    programmeList.Add(commercial);

            }
        }

        public int ProgrammeSize
        {
            get { return programmeList.Count; }
        }

        public int ChannelSize
        {
            get { return channelList.Count; }
        }

        /// <summary>
        /// Scans channels in stored order and takes the first whose id attribute equals channelId
        /// exactly and case-sensitively; channelId2 is not checked. The result is the text before
        /// the first space of the first display-name, so "702 KABC" gives "702". If nothing
        /// matches, it returns null.
        /// </summary>
        public string GetChannelTuningByChannelID(string channelId)
        {
            Channel[] channels = new Channel[channelList.Count];
            channelList.CopyTo(channels);
            string retVal;
            string[] returns;

            foreach (Channel channel in channels)
            {
                if (channel.channelId != null && channel.channelId.Equals(channelId))
                {
                    returns = channel.displayName[0].Split(' ');
 
                    retVal = returns[0];
                    return retVal;
                }

            }
            return null;
        }

        public Listings()
        {
            channelList = new System.Collections.ArrayList();
            programmeList = new System.Collections.ArrayList();
        }

    }

    public class Channel
    {
        [System.Xml.Serialization.XmlAttribute("id")]
        public string channelId;

        /// <summary>
        /// Bound to an uppercase ID attribute, separate from the lowercase id above because XML
        /// attribute names are case-sensitive.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("ID")]
        public string channelId2;

        /// <summary>
        /// Integer elements absent from the XML keep their default of 0.
        /// </summary>
        [System.Xml.Serialization.XmlElement("tmsid")]
        public int tmsid;

        [System.Xml.Serialization.XmlElement("channel-number")]
        public int channelnumber;

        [System.Xml.Serialization.XmlElement("channel-callletters")]
        public string callsign;

        [System.Xml.Serialization.XmlElement("display-name")]
        public string[] displayName;

        public Channel() { }

        public Channel(string DisplayName, string ChannelId, int TmsId, int ChannelNumber, string CallSign)
        {
            // Puts the channel number first so GetChannelTuningByChannelID returns it; channel 7
            // gives "7".
            this.displayName = new string[] { ChannelNumber.ToString(), CallSign, DisplayName };
            this.channelId = ChannelId;
            this.tmsid = TmsId;
            this.channelnumber = ChannelNumber;
            this.callsign = CallSign;
        }

    }

    public class Programme
    {
        /// <summary>
        /// Start and stop are kept as the raw attribute strings; nothing here parses them into
        /// times.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("start")]
        public string startTime;

        [System.Xml.Serialization.XmlAttribute("stop")]
        public string stopTime;

        [System.Xml.Serialization.XmlAttribute("channel")]
        public string channelId;

        [System.Xml.Serialization.XmlElement("title")]
        public string programmeTitle;

        [System.Xml.Serialization.XmlElement("length")]
        public int programmeLength;

        [System.Xml.Serialization.XmlElement("sub-title")]
        public string episodeTitle;

        [System.Xml.Serialization.XmlElement("tivo_prog_id")]
        public int programId;

        [System.Xml.Serialization.XmlElement("tivo_series_id")]
        public int seriesId;

        [System.Xml.Serialization.XmlElement("tivo_db_key")]
        public string dbKey;

        [System.Xml.Serialization.XmlElement("desc")]
        public string programmeDescription;

        [System.Xml.Serialization.XmlElement("credits")]
        public Credits credits;

        [System.Xml.Serialization.XmlElement("category")]
        public string programmeCategory;

        [System.Xml.Serialization.XmlElement("video")]
        public Video video;

        [System.Xml.Serialization.XmlElement("audio")]
        public Audio audio;

        [System.Xml.Serialization.XmlElement("previously-shown")]
        public string previouslyShown;

        [System.Xml.Serialization.XmlElement("subtitles")]
        public Subtitles subtitles;

        /// <summary>
        /// Each repeated rating element becomes one entry with its own system attribute.
        /// </summary>
        [System.Xml.Serialization.XmlElement("rating")]
        public Rating[] rating;

        [System.Xml.Serialization.XmlElement("star-rating")]
        public StarRating starrating;

        [System.Xml.Serialization.XmlElement("year")]
        public string year;

        [System.Xml.Serialization.XmlElement("date")]
        public string date;

        public Programme() { }

        /// <summary>
        /// Fills only the basic listing fields; numeric ids stay 0 and the nested objects stay
        /// null.
        /// </summary>
        public Programme(string StartTime, string StopTime, string ChannelId, string ProgrammeTitle, string EpisodeTitle, string ProgrammeDescription, string ProgrammeCategory)
        {
            this.startTime = StartTime;
            this.stopTime = StopTime;
            this.channelId = ChannelId;
            this.programmeTitle = ProgrammeTitle;
            this.episodeTitle = EpisodeTitle;
            this.programmeDescription = ProgrammeDescription;
            this.programmeCategory = ProgrammeCategory;
        }
    }

    /// <summary>
    /// Each repeated credit element becomes one array entry, so a programme can list several
    /// directors or actors.
    /// </summary>
    public class Credits
    {
        [System.Xml.Serialization.XmlElement("director")]
        public string[] director;

        [System.Xml.Serialization.XmlElement("actor")]
        public string[] actor;

        /// <summary>
        /// presenter elements are stored in host.
        /// </summary>
        [System.Xml.Serialization.XmlElement("presenter")]
        public string[] host;

        [System.Xml.Serialization.XmlElement("producer")]
        public string[] producer;

        public Credits() { }
    }

    public class Audio
    {
        [System.Xml.Serialization.XmlElement("stereo")]
        public string stereo;

        public Audio() { }
    }

    public class Video
    {
        [System.Xml.Serialization.XmlElement("aspect")]
        public string aspect;

        [System.Xml.Serialization.XmlElement("quality")]
        public string quality;

        public Video() { }
    }

    public class Subtitles
    {
        [System.Xml.Serialization.XmlAttribute("type")]
        public string type;

        public Subtitles() { }
    }

    public class Rating
    {
        [System.Xml.Serialization.XmlAttribute("system")]
        public string system;

        [System.Xml.Serialization.XmlElement("value")]
        public string value;

        public Rating() { }
    }

    public class StarRating
    {
        [System.Xml.Serialization.XmlElement("value")]
        public string value;

        public StarRating() { }
    }
}
