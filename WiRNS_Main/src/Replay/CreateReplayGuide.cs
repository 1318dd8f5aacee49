/*
 * Builds a binary guide snapshot as strings: a 64-byte header, a 776-byte category block, 712-byte
 * channel records and 512-byte show records, with every integer written most significant byte
 * first. GetHeaders stores the channel and show counts and the category list, then emits the
 * header and the category block. The header's offsets assume the channel records start at byte 840
 * and the show records follow them. GetReplayChannel and GetReplayShows each load the shared
 * static fields from their inputs and then call the private builders, which read those fields
 * back. A channel record nests a show record from ReplayShow, which in turn nests the 80-byte
 * Channel block and the 272-byte FixedProgramRecord.
 */
using System;
using System.Collections;
using System.Text;


namespace WiRNS.Replay
{
	/// <summary>
	/// All state is static, so each record is built from whatever the last public call stored; the
	/// builders run right after the call that loaded the fields.
	/// </summary>
	public class CreateReplayGuide
	{
		/// <summary>
		/// Written into the header as the channel count and used to place the show area after
		/// numChannels 712-byte channel records.
		/// </summary>
		private static int numChannels = 0;
        /// <summary>
        /// Number of 512-byte show records the header's total size accounts for; it starts at 1
        /// until GetHeaders sets it.
        /// </summary>
        private static int numShows = 1;

        /// <summary>
        /// The fields from here to Quality describe the show being built; FixedProgramRecord
        /// truncates the text ones in place, so after a build they may be shorter than what was
        /// passed in.
        /// </summary>
        private static int EventTime=0;
        private static int Duration=0;
        private static int ChannelID=0;
        private static int ShowID=0;
        private static string Title="";
        private static string Episode="";
        private static string Description="";
        private static string Actors="";
        private static string Guests="";
        private static string Suzuki="";
        private static string Producer="";
        private static string Director="";
        private static string Quality="";
       
        /// <summary>
        /// These go into the show record's size fields; GetReplayChannel zeroes them after using
        /// Seconds to derive Duration.
        /// </summary>
        private static int Seconds=0;
        private static int GOPCount=0;
        private static int IndexSize=0;
        private static long MpegSize=0;
        
        private static int SortHint=0;        
        private static string ReplayChannelTitle="";
        private static int Stored=0;
        private static int Keep=0;
        private static int Tuning=0;
        private static int TmsID=0;
        private static string StationID="";
        private static string StationName="";
		/// <summary>
		/// Bit index into the channel record's 4-byte category mask; -1 leaves the mask zero.
		/// ReplayChannel reduces it in place while computing the byte.
		/// </summary>
		private static int categoryTab;
        /// <summary>
        /// InputSource 3 and UseTuner 1 are the tuner defaults; a line input (tuning 65535 with a
        /// station ID starting "Line") replaces them with the trailing digit and 0.
        /// </summary>
        private static int InputSource=3;
        private static int UseTuner=1;
        /// <summary>
        /// Written as the show record's enabled word; nothing in this class changes it from 1.
        /// </summary>
        private static int IVSStatus=1;
        /// <summary>
        /// Single byte at offset 599 of a channel record; GetReplayChannel starts it at 4, then ORs
        /// in 9 for a line input and 2 for a download.
        /// </summary>
        private static int ChannelFlag=4;
        private static int TvRating=0;
        private static int ProgramFlag=0;
        private static long MovieRecord=0L;
        /// <summary>
        /// When zero, FixedProgramRecord substitutes TvRating; bit 64 adds a 4-byte ProgramFlag
        /// block and bit 32 an 8-byte MovieRecord block ahead of the text.
        /// </summary>
        private static long Flags = 0L;

        private static bool isDownload = false;

        /// <summary>
        /// Keys are category names and values their numbers; because it is a SortedList, entries
        /// come out ordered by name. GroupData reads it, so GetHeaders must set it first.
        /// </summary>
        private static SortedList categoryList;


		/// <summary>
		/// The counts passed here must match the number of channel and show records appended after
		/// this text, because the header's offsets are computed from them.
		/// </summary>
		public static string GetHeaders(int channels, int numshows, SortedList categories)
		{
            numChannels = channels;
            numShows = numshows;
			categoryList = categories;

			string output="";

            // The header is 64 bytes and the group block 776, which is why the channel area starts
            // at 840.
            output+=GuideSnapshotHeader();
			output+=GroupData();

			return output;
		}


		/// <summary>
		/// Builds one 712-byte channel record from replayChannelInfo: [0] title, [1] stored count,
		/// [2] event time, [3] tuning, [4] station ID, [5] station name, [6] length in seconds, [7]
		/// TmsID, [8] category bit, [9] download flag. Every element is read, so the array needs at
		/// least ten entries, or an IndexOutOfRangeException escapes; ChannelID alone comes from
		/// the parameters.
		/// </summary>
		public static string GetReplayChannel(int eventTime, int duration,
			int channelID, int showID, string title, string episode, string description,
			string actors, string guests, string suzuki, string producer, string director, 
			string quality, int seconds, int gopCount, int indexSize, long mpegSize, string[] replayChannelInfo)
		{
			ReplayChannelTitle = WiRNSMain.sqlUnEscape(replayChannelInfo[0]);
            ChannelID=channelID;
            EventTime=Convert.ToInt32(replayChannelInfo[2]);
            Seconds = Convert.ToInt32(replayChannelInfo[6]);
            // Length in whole minutes, e.g. 5400 seconds gives 90; any remainder is dropped.
            Duration = Seconds/60;	
            // The event time doubles as the program ID, and the channel title as the show title.
            ShowID=EventTime;
            Title=ReplayChannelTitle;
			categoryTab = Convert.ToInt32(replayChannelInfo[8]);
            Episode="";
            Description="";
            Actors="";
            Guests="";
            Suzuki="";
            Producer="";
            Director="";
            Quality="Standard";
            // Seconds is cleared after Duration is taken from it, so the nested show record's
            // total-size field is 0.
            Seconds		=0;
            GOPCount	=0;
            IndexSize	=0;
            MpegSize	=0;
            Tuning = Convert.ToInt32(replayChannelInfo[3]);
            StationID = replayChannelInfo[4];
            StationName = replayChannelInfo[5];
			TmsID = Convert.ToInt32(replayChannelInfo[7]);
            // Convert.ToInt16 limits the stored count to -32768..32767; Keep copies it below.
            Stored = Convert.ToInt16(replayChannelInfo[1]);
			// Convert.ToBoolean accepts "True" or "False" in any case and throws FormatException
			// on other text.
			isDownload = Convert.ToBoolean(replayChannelInfo[9]);
            Keep=Stored;
            InputSource=3;
            UseTuner=1;
			ChannelFlag = 4;
            // The show fields a channel record does not set are cleared, so none is left from the
            // last show record built.
            SortHint=0;
            TvRating=0;
            ProgramFlag=0;
            MovieRecord=0L;
            Flags=0L;
            // For a line input the last character of the station ID must be a digit, since
            // Convert.ToInt32 throws FormatException otherwise; e.g. "Line2" gives input source 2.
            // ChannelFlag becomes 4 | 9 = 13.
            if (Tuning == 65535 && StationID.StartsWith("Line"))
            {
                InputSource = Convert.ToInt32(StationID.Substring(StationID.Length - 1, 1));
                UseTuner = 0;
                ChannelFlag |= 9;
            }
			// A download sets bit 2, giving 6 for a tuner channel or 15 for a line input.
			if (isDownload)
				ChannelFlag |= 2;
			
			// If any builder fails, the result is the one-character string "0" rather than a
			// 712-byte record.
			string output = ReplayChannel();

			return output;
		}


        /// <summary>
        /// Unlike GetReplayChannel, every show field is taken from the parameters, and only the
        /// title and the channel title are unescaped. Stored, Keep and categoryTab keep whatever
        /// the last channel call left; ReplayShow does not read them.
        /// </summary>
        public static string GetReplayShows(int eventTime, int duration,
            int channelID, int showID, string title, string episode, string description,
            string actors, string guests, string suzuki, string producer, string director,
            string quality, int seconds, int gopCount, int indexSize, long mpegSize, int sortHint,
            string replayChannelTitle, int tuning, int tmsID, string stationName, string stationID,
            int tvRating, int programFlag, long movieRecord, long flags)
		{
            EventTime = eventTime;
            Duration = duration;
            ChannelID = channelID;
            ShowID = showID;
            Title = WiRNSMain.sqlUnEscape(title);
            Episode=episode;
            Description=description;
            Actors=actors;
            Guests=guests;
            Suzuki=suzuki;
            Producer=producer;
            Director=director;
            Quality=quality;
            Seconds		=seconds;
            GOPCount	=gopCount;
            IndexSize	=indexSize;
            MpegSize	=mpegSize;
            SortHint	=sortHint;
            ReplayChannelTitle = WiRNSMain.sqlUnEscape(replayChannelTitle);
            Tuning		=tuning;
            TmsID		=tmsID;
            StationID	=stationID;
            StationName	=stationName;
            InputSource=3;
            UseTuner=1;
            // Shows carry a zero channel flag, and a line input adds no flag bits here; only
            // InputSource and UseTuner change.
            ChannelFlag=0;
            TvRating	=tvRating;
            ProgramFlag	=programFlag;
            MovieRecord	=movieRecord;
            Flags		=flags;
            if (Tuning == 65535 && StationID.StartsWith("Line"))
            {
                InputSource = Convert.ToInt32(StationID.Substring(StationID.Length - 1, 1));
                UseTuner = 0;
            }
			// Returns a 512-character string, or "0" if building failed.
			string output = Encoding.Default.GetString(ReplayShow());

			return output;
		}

        
        /// <summary>
        /// Lays out the 64-byte header field by field at fixed offsets; the arrays declared below
        /// are replaced by the encoder's results, so their initial sizes do not matter.
        /// </summary>
        private static string GuideSnapshotHeader()
        {
			byte[] programStart=new byte[2];
			byte[] programCount=new byte[2];
			byte[] fixedRecordSize=new byte[4];
			byte[] majorVersion=new byte[4];
			byte[] minorVersion=new byte[4];
			byte[] channelCount=new byte[4];
			byte[] programCount2=new byte[4];
            byte[] programOffset=new byte[4];
			byte[] blankBytes=new byte[4];
            byte[] groupOffset=new byte[4];
            byte[] groupsOffset=new byte[4];
			byte[] groupStructSize=new byte[4];
			byte[] guideVersion=new byte[8];
			byte[] guideType=new byte[4];
			byte[] blankBytes2=new byte[4];

			// 840 = 64-byte header + 776-byte group block.
			int programOffsetV=840;

            programStart= ReplayIntToByte(0, 2);
            programCount= ReplayIntToByte(2, 2);
            fixedRecordSize= ReplayIntToByte(64, 4);
            majorVersion= ReplayIntToByte(2, 4);
            minorVersion= ReplayIntToByte(5, 4);
            channelCount= ReplayIntToByte(numChannels, 4);
            // Both count fields, at offsets 16 and 20, hold the channel count; the 2-byte field at
            // offset 2 holds the constant 2.
            programCount2= ReplayIntToByte(numChannels, 4);
			blankBytes=ReplayIntToByte(0, 4);
            programOffset= ReplayIntToByte(64, 4);
            groupOffset= ReplayIntToByte(programOffsetV, 4);
            // Start of the show area, e.g. 3 channels give 840 + 3*712 = 2976.
            groupsOffset = ReplayIntToByte(programOffsetV + 712 * numChannels, 4);
            // End of all records, e.g. 3 channels and 2 shows give 2976 + 2*512 = 4000.
            groupStructSize= ReplayIntToByte(programOffsetV + 712 * numChannels + numShows * 512, 4);
            guideVersion= ReplayIntToByte(1, 4);
            guideType= ReplayLongToByte(0, 8);
            blankBytes2= ReplayIntToByte(2, 4);
            // blankBytes is written at both offset 24 and offset 60.
            blankBytes=ReplayIntToByte(0, 4);

            byte[] guideHeader = new byte[64];

            Array.Copy(programStart, 0, guideHeader, 0, 2);
            Array.Copy(programCount, 0, guideHeader, 2, 2);
            Array.Copy(fixedRecordSize, 0, guideHeader, 4, 4);
            Array.Copy(majorVersion, 0, guideHeader, 8, 4);
            Array.Copy(minorVersion, 0, guideHeader, 12, 4);
            Array.Copy(channelCount, 0, guideHeader, 16, 4);
            Array.Copy(programCount2, 0, guideHeader, 20, 4);
            Array.Copy(blankBytes, 0, guideHeader, 24, 4);
            Array.Copy(programOffset, 0, guideHeader, 28, 4);
            Array.Copy(groupOffset, 0, guideHeader, 32, 4);
            Array.Copy(groupsOffset, 0, guideHeader, 36, 4);
            Array.Copy(groupStructSize, 0, guideHeader, 40, 4);
            Array.Copy(guideVersion, 0, guideHeader, 44, 4);
            Array.Copy(guideType, 0, guideHeader, 48, 8);
            Array.Copy(blankBytes2, 0, guideHeader, 56, 4);
            Array.Copy(blankBytes, 0, guideHeader, 60, 4);

			return Encoding.Default.GetString(guideHeader);
        }  

		/// <summary>
		/// Builds the 776-byte category block: an 8-byte head (the value 776 and the entry count),
		/// 128 bytes of category numbers, 128 bytes of name offsets and a 512-byte area of
		/// zero-terminated names. Each table holds 4 bytes per entry, so at most 32 categories fit;
		/// a 33rd makes Array.Copy throw, and nothing here catches it.
		/// </summary>
		private static string GroupData()
		{
			byte[] groupOffset = new byte[4];
			byte[] groupCount = new byte[4];
			byte[] category = new byte[4];
			byte[] categoryOffset = new byte[4];
			byte[] categories1 = new byte[128];
			byte[] categories2 = new byte[128];
			byte[] categories3 = new byte[512];
			// With an empty list the tables stay zero and only the head is filled.
			int cat = categoryList.Count;
			int headerSize = 776;

			groupOffset = ReplayIntToByte(headerSize, 4);
			groupCount = ReplayIntToByte(cat, 4);
			int categoryOffsetPos = 0;

			for (int c = 0; c < cat; c++)
			{
				// The list's value is the category number and must be convertible to int.
				int catInt = Convert.ToInt32(categoryList.GetByIndex(c));
				category = ReplayIntToByte(catInt, 4);
				Array.Copy(category, 0, categories1, c * 4, 4);
				categoryOffset = ReplayIntToByte(categoryOffsetPos, 4);
				Array.Copy(categoryOffset, 0, categories2, c * 4, 4);
				string catName = Convert.ToString(categoryList.GetKey(c));
				// Names over 15 characters become 12 characters plus "...", exactly 15, e.g.
				// "Science Fiction Films" becomes "Science Fict...".
				if(catName.Length > 15)
					catName = catName.Substring(0, 12)+"...";
				Array.Copy(Encoding.Default.GetBytes(catName), 0, categories3, categoryOffsetPos, catName.Length);

				// Each name is followed by one zero byte left from the fresh array, so "Movies"
				// lands at 0, "News" at 7, and the next name at 12.
				categoryOffsetPos += catName.Length+1;
			}

			// Offsets 0, 4, 8, 136 and 264 put the head and the three tables back to back:
			// 8+128+128+512 = 776.
			byte[] groups = new byte[headerSize];
			Array.Copy(groupOffset, 0, groups, 0, 4);
			Array.Copy(groupCount, 0, groups, 4, 4);
			Array.Copy(categories1, 0, groups, 8, 128);
			Array.Copy(categories2, 0, groups, 136, 128);
			Array.Copy(categories3, 0, groups, 264, 512);
			return Encoding.Default.GetString(groups);
		}

        /// <summary>
        /// Builds the 272-byte program descriptor: a 44-byte head of numbers and per-string
        /// lengths, then a 228-byte area with optional ProgramFlag and MovieRecord blocks followed
        /// by eight zero-terminated strings. Text is truncated in the shared fields so everything
        /// fits. Any exception is swallowed, and the buffer comes back filled only as far as the
        /// copies got, zero elsewhere.
        /// </summary>
        private static byte[] FixedProgramRecord()
        {
			byte[] output = new byte[272];
        
            try
            {
                byte[] structSize = new byte[4];
                byte[] version = new byte[4]; //1
                byte[] option = new byte[4]; //1
                byte[] tuning = new byte[4];
                byte[] flags = new byte[4];
                byte[] guideTime = new byte[4];
                byte[] tmsID = new byte[4];
                byte[] duration = new byte[2];
                byte[] part =new byte[1];
                byte[] totalParts =new byte[1];
                byte[] repeat =new byte[1];
                byte[] star  =new byte[1];
                byte[] more =new byte[2];
                byte[] titleLengthByte= new byte[1];
                byte[] episodeLengthByte= new byte[1];
                byte[] descriptionLengthByte = new byte[1];
                byte[] actorsLengthByte = new byte[1];
                byte[] guestsLengthByte  = new byte[1];
                byte[] suzukiLengthByte = new byte[1];
                byte[] recordLength = new byte[1];
                byte[] labelLength = new byte[1];
                byte[] extraFlags = new byte[4];
                byte[] movieRecord = new byte[8];
                
				byte[] temp = new byte[228];
                int fixedSize = 272;                

				int totallength=0;
				// 220 = the 228-byte area minus one terminator for each of the eight strings; the
				// optional blocks below take their sizes out of it.
				int datasize=220;
				


				// With no flags set, the TV rating is used as the flags word, so its bits 32 and
				// 64 also select the optional blocks.
				if(Flags == 0)
					Flags = (long)TvRating;
	
				if((Flags & (long)64) > 0)
				{
					extraFlags = ReplayIntToByte(ProgramFlag, 4);
					datasize -= 4;
				}

				if((Flags & (long)32) > 0)
				{
					movieRecord = ReplayLongToByte(MovieRecord, 8);
					datasize -= 8;
				}

				// Title is capped at 40 characters (37 plus "...") and Episode at 100 (97 plus
				// "...").
				if(Title.Length>40)
					Title = Title.Substring(0,37)+"...";
				totallength+=Title.Length;

				if(Episode.Length>100)
					Episode = Episode.Substring(0,97)+"...";
				totallength+=Episode.Length;

				// Worked case with no optional blocks: a 50-char title becomes 40, and a 20-char
				// episode brings the total to 60. A 200-char description is then cut to 220-60-3 =
				// 157 plus "..." = 160, which fills all 220, so every later string gets no room
				// and becomes empty.
				if(totallength+Description.Length>datasize)
				{
					// A description of three characters or fewer is kept whole even when it
					// overflows.
					if(Description.Length > 3)
						Description = Description.Substring(0, datasize-totallength-3)+"...";
				}
				totallength+=Description.Length;
				
				// Actors and the fields after it are cut to the room left, then back to the last
				// comma, so a name cut in half is dropped; with no comma the cut text stays as it
				// is.
				if(totallength+Actors.Length>datasize)
				{
					if(datasize-totallength >= 1)
						Actors = Actors.Substring(0, datasize-totallength);
					else
						Actors = "";
					if(Actors.LastIndexOf(",")>=0)
						Actors = Actors.Substring(0, Actors.LastIndexOf(","));
				}
				totallength+=Actors.Length;

				if(totallength+Guests.Length>datasize)
				{
					if(datasize-totallength >= 1)
						Guests = Guests.Substring(0, datasize-totallength);
					else
						Guests = "";
					if(Guests.LastIndexOf(",")>=0)
						Guests = Guests.Substring(0, Guests.LastIndexOf(","));
				}
				totallength+=Guests.Length;

				if(totallength+Suzuki.Length>datasize)
				{
					if(datasize-totallength >= 1)
						Suzuki = Suzuki.Substring(0, datasize-totallength);
					else
						Suzuki = "";
					if(Suzuki.LastIndexOf(",")>=0)
						Suzuki = Suzuki.Substring(0, Suzuki.LastIndexOf(","));
				}
				totallength+=Suzuki.Length;

				if(totallength+Producer.Length>datasize)
				{
					if(datasize-totallength >= 1)
						Producer = Producer.Substring(0, datasize-totallength);
					else
						Producer = "";
					if(Producer.LastIndexOf(",")>=0)
						Producer = Producer.Substring(0, Producer.LastIndexOf(","));
				}
				totallength+=Producer.Length;

				// Director's length is not added to the total because nothing is placed after it.
				if(totallength+Director.Length>datasize)
				{
					if(datasize-totallength >= 1)
						Director = Director.Substring(0, datasize-totallength);
					else
						Director = "";
					if(Director.LastIndexOf(",")>=0)
						Director = Director.Substring(0, Director.LastIndexOf(","));
				}


				// Each length byte counts the terminator, so an empty string is stored as 1.
				int titleLength = Title.Length+1;
                int episodeLength = Episode.Length+1;
                int descriptionLength = Description.Length+1;
                int actorsLength = Actors.Length+1;
                int guestsLength = Guests.Length+1;
                int suzukiLength = Suzuki.Length+1;
                int producerLength = Producer.Length+1;
                int directorLength = Director.Length+1;


                structSize = ReplayIntToByte(fixedSize, 4);
                version = ReplayIntToByte(1, 4);
                option = ReplayIntToByte(1, 4);
                tuning = ReplayIntToByte(Tuning, 4);
                // Only the low 32 bits of Flags are written.
                flags = ReplayLongToByte(Flags, 4);
                guideTime = ReplayIntToByte(EventTime, 4);
                tmsID = ReplayIntToByte(TmsID, 4);
                // Duration in minutes, kept to its low 16 bits.
                duration = ReplayIntToByte(Duration, 2);
                part =ReplayIntToByte(0, 1);
                totalParts =  ReplayIntToByte(0, 1);
                repeat  = ReplayIntToByte(0, 1);
                star  = ReplayIntToByte(0, 1);
                more = ReplayIntToByte(0, 2);
                titleLengthByte= ReplayIntToByte(titleLength, 1);
                episodeLengthByte= ReplayIntToByte(episodeLength, 1);
                descriptionLengthByte = ReplayIntToByte(descriptionLength, 1);
                actorsLengthByte = ReplayIntToByte(actorsLength, 1);
                guestsLengthByte  = ReplayIntToByte(guestsLength, 1);
                suzukiLengthByte = ReplayIntToByte(suzukiLength, 1);
                // recordLength and labelLength carry the Producer and Director lengths, at offsets
                // 42 and 43.
                recordLength = ReplayIntToByte(producerLength, 1);
                labelLength = ReplayIntToByte(directorLength, 1);



                Array.Copy(structSize, 0, output, 0, 4);
                Array.Copy(version, 0, output, 4, 4);
                Array.Copy(option, 0, output, 8, 4);
                Array.Copy(tuning, 0, output, 12, 4);
                Array.Copy(flags, 0, output, 16, 4);
                Array.Copy(guideTime, 0, output, 20, 4);
                Array.Copy(tmsID, 0, output, 24, 4);
                Array.Copy(duration, 0, output, 28, 2);
                Array.Copy(part, 0, output, 30, 1);
                Array.Copy(totalParts, 0, output, 31, 1);
                Array.Copy(repeat, 0, output, 32, 1);
                Array.Copy(star, 0, output, 33, 1);
                Array.Copy(more, 0, output, 34, 2);
                Array.Copy(titleLengthByte, 0, output, 36, 1);
                Array.Copy(episodeLengthByte, 0, output, 37, 1);
                Array.Copy(descriptionLengthByte, 0, output, 38, 1);
                Array.Copy(actorsLengthByte, 0, output, 39, 1);
                Array.Copy(guestsLengthByte, 0, output, 40, 1);
                Array.Copy(suzukiLengthByte, 0, output, 41, 1);
                Array.Copy(recordLength, 0, output, 42, 1);
                Array.Copy(labelLength, 0, output, 43, 1);


				// stSize is the running write position in the 228-byte area; the optional blocks
				// come first, ProgramFlag before MovieRecord.
				int stSize = 0;

				if((Flags & (long)64) > 0)
				{
					Array.Copy(extraFlags, 0, temp, stSize, 4);
					stSize += 4;
				}

				if((Flags & (long)32) > 0)
				{
					Array.Copy(movieRecord, 0, temp, stSize, 8);
					stSize += 8;
				}

                
				// Each string is copied by character count, then stSize skips one more byte, which
				// leaves the zero terminator from the new array.
				Array.Copy(Encoding.Default.GetBytes(Title), 0, temp, stSize, Title.Length);
				stSize += titleLength;
				Array.Copy(Encoding.Default.GetBytes(Episode), 0, temp, stSize, Episode.Length);
                stSize += episodeLength;
				Array.Copy(Encoding.Default.GetBytes(Description), 0, temp, stSize, Description.Length);
                stSize += descriptionLength;
				Array.Copy(Encoding.Default.GetBytes(Actors), 0, temp, stSize, Actors.Length);
                stSize += actorsLength;
				Array.Copy(Encoding.Default.GetBytes(Guests), 0, temp, stSize, Guests.Length);
                stSize += guestsLength;
				Array.Copy(Encoding.Default.GetBytes(Suzuki), 0, temp, stSize, Suzuki.Length);
                stSize += suzukiLength;
				Array.Copy(Encoding.Default.GetBytes(Producer), 0, temp, stSize, Producer.Length);
                stSize += producerLength;
				Array.Copy(Encoding.Default.GetBytes(Director), 0, temp, stSize, Director.Length);

				// The area lands right after the 44-byte head, filling the record to 272 bytes.
				Array.Copy(temp, 0, output, 44, 228);
    		}
            catch (Exception)
            {
            }
            return output;
        }                       

        /// <summary>
        /// Builds the 80-byte tuning block nested in a show record: size, UseTuner, a constant 1,
        /// TmsID at 12, the low 16 bits of Tuning at 16, station ID at 20, station name at 36, the
        /// fixed text "HEADEND" at 68 and Tuning again at 76. On failure it logs and returns a
        /// single "0" byte, which makes ReplayShow's 80-byte copy fail in turn.
        /// </summary>
        private static byte[] Channel()
        {
            try
            {
                byte[] slen2 = new byte[4];
                byte[] useTuner=new byte[4];
                byte[] tunerFlag = new byte[4];
                byte[] headendOffset = new byte[4];
                byte[] tuningSpace = new byte[2];
                byte[] slineupSize = new byte[1];
                byte[] unknown = new byte[1];
                byte[] tuningData = new byte[4];
                
                int size2=80;
                string stationID=StationID;
                string stationName=StationName;
                string headendName="HEADEND";

                slen2 = ReplayIntToByte(size2, 4);
                useTuner = ReplayIntToByte(UseTuner, 4);
                tunerFlag = ReplayIntToByte(1, 4);
                headendOffset = ReplayIntToByte(TmsID, 4);
                tuningSpace =  ReplayIntToByte(Tuning, 2);
                slineupSize = ReplayIntToByte(0, 1);
                unknown = ReplayIntToByte(1, 1);
                tuningData = ReplayIntToByte(Tuning, 4);

                byte[] channel = new byte[size2];
                Array.Copy(slen2, 0, channel, 0, 4);
                Array.Copy(useTuner, 0, channel, 4, 4);
                Array.Copy(tunerFlag, 0, channel, 8, 4);
                Array.Copy(headendOffset, 0, channel, 12, 4);
                Array.Copy(tuningSpace, 0, channel, 16, 2);
                Array.Copy(slineupSize, 0, channel, 18, 1);
                Array.Copy(unknown, 0, channel, 19, 1);
                // The station ID has 16 bytes before the name, and the name has 32 before
                // "HEADEND"; longer text runs into the next field, and anything past byte 80
                // throws.
                Array.Copy(Encoding.Default.GetBytes(stationID), 0, channel, 20, stationID.Length);
                Array.Copy(Encoding.Default.GetBytes(stationName), 0, channel, 36, stationName.Length);
                Array.Copy(Encoding.Default.GetBytes(headendName), 0, channel, 68, headendName.Length);
                Array.Copy(tuningData, 0, channel, 76, 4);

                return channel;
            }
            catch (Exception e)
            {
				WiRNSMain.DebugLogger.Log("Channel: "+e);
            }
            return Encoding.Default.GetBytes("0");
        }

        /// <summary>
        /// Builds the 512-byte show record: IDs, input source and quality, the Channel block at 24,
        /// the FixedProgramRecord at 104, status and size words from 376, SortHint at 420, and the
        /// 8-byte index and MPEG sizes at 428 and 436. On failure it logs the channel ID and the
        /// exception and returns the single byte "0".
        /// </summary>
        private static byte[] ReplayShow()
        {
            try
            {
                byte[] channel = new byte[4];
                byte[] programID = new byte[4];
                byte[] inputSource=new byte[4];
                byte[] quality=new byte[4];
                byte[] processed=new byte[4];
                byte[] keepUntil=new byte[4];
                byte[] replayChannel=new byte[80];
                byte[] indexHeaderInfo=new byte[272];
                byte[] isEnabled=new byte[4];
                byte[] timeToWait=new byte[4];
                byte[] statusProgress = new byte[4];
                byte[] sizeToRecord = new byte[4];
                byte[] totalSizeToRecord = new byte[4];
                byte[] numFails = new byte[4];
                byte[] gopCount = new byte[4];
                byte[] videoSize = new byte[4];
                byte[] bitrate = new byte[4];
                byte[] reserved = new byte[4];
                byte[] reserved1 = new byte[4];
                byte[] sortHint = new byte[4];
                byte[] reserved2 = new byte[2];
                byte[] reserved3 = new byte[1];
                byte[] reserved4 = new byte[1];
                byte[] indexSize = new byte[8];
                byte[] mpegSize = new byte[8];
                byte[] reserved5 = new byte[68];

                int toWrite=512;

                channel = ReplayIntToByte(ChannelID, 4);
                programID = ReplayIntToByte(ShowID, 4);
                inputSource = ReplayIntToByte(InputSource, 4);
                // GetQuality maps the quality text to 2, 1 or 0.
                quality = ReplayIntToByte(GetQuality(Quality), 4);
                processed = ReplayIntToByte(0, 4);
                keepUntil = ReplayIntToByte(0, 4);
                replayChannel=Channel();
                indexHeaderInfo = FixedProgramRecord();
                isEnabled = ReplayIntToByte(IVSStatus, 4);
                timeToWait = ReplayIntToByte(0, 4);
                statusProgress = ReplayIntToByte(0, 4);
                sizeToRecord = ReplayIntToByte(0, 4);
                // totalSizeToRecord carries Seconds and numFails carries GOPCount, while the field
                // named gopCount stays 0.
                totalSizeToRecord = ReplayIntToByte(Seconds, 4);
                numFails = ReplayIntToByte(GOPCount, 4);
                gopCount = ReplayIntToByte(0, 4);
                videoSize = ReplayIntToByte(0, 4);
                // bitrate and reserved are both written as FF FF FF FF.
                bitrate = ReplayIntToByte(-1, 4);
                reserved = ReplayLongToByte(-1L, 4);
                reserved1 = ReplayIntToByte(0, 4);
                sortHint = ReplayIntToByte(SortHint, 4);
                reserved2 = ReplayIntToByte(0, 2);
                reserved3 =  ReplayIntToByte(0, 1);
                reserved4  =  ReplayIntToByte(0, 1);
                // IndexSize is an int widened to long for the 8-byte field.
                indexSize = ReplayLongToByte(IndexSize, 8);
                mpegSize = ReplayLongToByte(MpegSize, 8);
                reserved5 = ReplayIntToByte(0, 68);

                byte[] output = new byte[toWrite];
                Array.Copy(channel, 0, output, 0, 4);
                Array.Copy(programID, 0, output, 4, 4);
                Array.Copy(inputSource, 0, output, 8, 4);
                Array.Copy(quality, 0, output, 12, 4);
                Array.Copy(processed, 0, output, 16, 4);
                Array.Copy(keepUntil, 0, output, 20, 4);
                Array.Copy(replayChannel, 0, output, 24, 80);
                Array.Copy(indexHeaderInfo, 0, output, 104, 272);
                Array.Copy(isEnabled, 0, output, 376, 4);
                Array.Copy(timeToWait, 0, output, 380, 4);
                Array.Copy(statusProgress, 0, output, 384, 4);
                Array.Copy(sizeToRecord, 0, output, 388, 4);
                Array.Copy(totalSizeToRecord, 0, output, 392, 4);
                Array.Copy(numFails, 0, output, 396, 4);
                Array.Copy(gopCount, 0, output, 400, 4);
                Array.Copy(videoSize, 0, output, 404, 4);
                Array.Copy(bitrate, 0, output, 408, 4);
                Array.Copy(reserved, 0, output, 412, 4);
                Array.Copy(reserved1, 0, output, 416, 4);
                Array.Copy(sortHint, 0, output, 420, 4);
                Array.Copy(reserved2, 0, output, 424, 2);
                Array.Copy(reserved3, 0, output, 426, 1);
                Array.Copy(reserved4, 0, output, 427, 1);
                Array.Copy(indexSize, 0, output, 428, 8);
                Array.Copy(mpegSize, 0, output, 436, 8);
                Array.Copy(reserved5, 0, output, 444, 68);

                return output;

            }
            catch (Exception e)
            {
				WiRNSMain.DebugLogger.Log("chan id: " + ChannelID);
				WiRNSMain.DebugLogger.Log("ReplayShow: " + e);
            }
            return Encoding.Default.GetBytes("0");
        }

        /// <summary>
        /// Builds the 712-byte channel record: a full show record at 0, 60 zero bytes, then the
        /// channel ID, category mask, input source, quality, stored and keep counts, four
        /// single-byte fields ending with ChannelFlag at 599, and the channel title at 608. Any
        /// failure, including a "0" from ReplayShow, logs the title and returns the string "0".
        /// </summary>
        private static string ReplayChannel()
        {
            try
            {
                byte[] programShow=new byte[512];
                byte[] reserved=new byte[60];
                byte[] channel=new byte[4];
                byte[] categories=new byte[4];
                byte[] inputSource=new byte[4];
                byte[] quality=new byte[4];
                byte[] stored = new byte[4];
                byte[] keep = new byte[4];
                byte[] isEnabled=new byte[1];
                byte[] priority=new byte[1];
                byte[] status=new byte[1];
                byte[] instanceID=new byte[1];
                byte[] paddingTime=new byte[4];
                byte[] gui=new byte[4];
                byte[] name=new byte[32];
                byte[] guideChannel=new byte[8];
                byte[] used=new byte[4];
                byte[] episodes=new byte[4];
                byte[] genre=new byte[4];
                byte[] replayChannel=new byte[4];

                byte[] temp = new byte[1];

                int toWrite=712;
                programShow = ReplayShow();
                reserved  = ReplayIntToByte(0, 60);
                channel  = ReplayIntToByte(ChannelID, 4);

                categories = ReplayIntToByte(0, 4);
                // Sets bit categoryTab of a 32-bit mask stored most significant byte first; ci
                // counts bytes from the low end and is then turned into an index from the front.
                // E.g. tab 10 gives ci 1, bit 2 and index 2, so the bytes are 00 00 04 00 = 1 <<
                // 10. Tabs 0..31 fit; a larger tab gives a negative index and the copy throws.
                if (categoryTab != -1)
                {
					int ci = categoryTab/8;
					categoryTab -= 8*ci;
					ci = 3 - ci;
					temp = ReplayIntToByte(Convert.ToInt32(Math.Pow(2,categoryTab)), 1);
					Array.Copy(temp, 0, categories, ci, 1);
                }
                
                // The channel record's input-source word is always 3 here; the line-input source
                // reaches only the nested show record.
                inputSource = ReplayIntToByte(3, 4);
                quality = ReplayIntToByte(GetQuality(Quality), 4);
				stored = ReplayIntToByte(Stored, 4);
				keep = ReplayIntToByte(Keep, 4);
              
                // The enabled byte is 127, and the instanceID byte receives ChannelFlag.
                isEnabled  = ReplayIntToByte(127, 1);
                priority  = ReplayIntToByte(0, 1);
                status = ReplayIntToByte(0, 1);
                instanceID  = ReplayIntToByte(ChannelFlag, 1);
                paddingTime = ReplayIntToByte(0, 4);
                gui = ReplayIntToByte(0, 4);
                name = ReplayIntToByte(0, 32);
                guideChannel = ReplayIntToByte(0, 8);
                // used 3, episodes 2 and genre -1 (FF FF FF FF) are the same for every channel
                // record.
                used = ReplayIntToByte(3, 4);
                episodes =ReplayIntToByte(2, 4);
                genre = ReplayIntToByte(-1, 4);
                replayChannel = ReplayIntToByte(0, 4);

                byte[] output = new byte[toWrite];
                Array.Copy(programShow, 0, output, 0, 512);
                Array.Copy(reserved, 0, output, 512, 60);
                Array.Copy(channel, 0, output, 572, 4);
                Array.Copy(categories, 0, output, 576, 4);
                Array.Copy(inputSource, 0, output, 580, 4);
                Array.Copy(quality, 0, output, 584, 4);
                Array.Copy(stored, 0, output, 588, 4);
                Array.Copy(keep, 0, output, 592, 4);
                Array.Copy(isEnabled, 0, output, 596, 1);
                Array.Copy(priority, 0, output, 597, 1);
                Array.Copy(status, 0, output, 598, 1);
                Array.Copy(instanceID, 0, output, 599, 1);
                Array.Copy(paddingTime, 0, output, 600, 4);
                Array.Copy(gui, 0, output, 604, 4);
                // The title is copied by character count into the 48 bytes before the name field
                // at 656. The name field and the fields after it are written later, so text past
                // 48 characters is overwritten by them, and text reaching past byte 712 makes the
                // copy throw.
                Array.Copy(Encoding.Default.GetBytes(WiRNSMain.sqlUnEscape(ReplayChannelTitle)), 0, output, 608, ReplayChannelTitle.Length);
                Array.Copy(name, 0, output, 656, 32);
                Array.Copy(guideChannel, 0, output, 688, 8);
                Array.Copy(used, 0, output, 696, 4);
                Array.Copy(episodes, 0, output, 700, 4);
                Array.Copy(genre, 0, output, 704, 4);
                Array.Copy(replayChannel, 0, output, 708, 4);

                return Encoding.Default.GetString(output);
            } catch (Exception e)
            {
				WiRNSMain.DebugLogger.Log("ReplayChannelTitle: " + ReplayChannelTitle);
				WiRNSMain.DebugLogger.Log("ReplayChannel: "+e);
            }
            return "0";
        }
        
        /// <summary>
        /// Case-insensitive; any text other than standard or medium maps to 0, the same as high. A
        /// null quality throws, and the calling builders catch it.
        /// </summary>
        private static int GetQuality(string quality)
        {

            int q=0;
            switch (quality.ToLower())
            {
                case "standard":
                    q=2;
                    break;
                case "medium":
                    q=1;
                    break;
                case "high":
                    q=0;
                    break;
            }
            return q;
        }


        /// <summary>
        /// Writes the low size bytes of val most significant first, e.g. 840 with size 4 gives 00
        /// 00 03 48. C# masks an int shift count to five bits, so sizes above 4 are meaningful only
        /// for zero fill, which is how this class uses them.
        /// </summary>
        private static byte[] ReplayIntToByte(int val, int size)
		{
			byte[] result = new byte[size];
			for (int i = size-1, j=0; i >= 0; i--, j++)
				result[i] = (byte)((val>>(j*8))&0xff);
	
			return result;
        }

		/// <summary>
		/// Same byte order for a long; with size 4 only the low 32 bits survive, so -1L gives FF FF
		/// FF FF.
		/// </summary>
		private static byte[] ReplayLongToByte(long val, int size)
		{
			byte[] result = new byte[size];
			for (int i = size-1, j=0; i >= 0; i--, j++)
				result[i] = (byte)((val>>(j*8))&0xff);
			
			return result;
		}

        /// <summary>
        /// Lower-case hex padded with zeros to len digits, e.g. 255 with len 4 gives "00ff".
        /// </summary>
        internal string convertToHex(int toConvert, int len)
        {
            return String.Format("{0:x" + len + "}", toConvert);
        }

        internal string convertToHex(string toConvert, int len)
        {
            byte[] convertString = new byte[len];
            Array.Copy(Encoding.Default.GetBytes(toConvert), 0, convertString, 0, Encoding.Default.GetBytes(toConvert).Length);
            return String.Format("{0:x" + convertString.Length + "}", convertString);
        }
	}

	/// <summary>
	/// Plain holder for one listing's fields; the text fields start as empty strings rather than
	/// null.
	/// </summary>
	public class GuideEntry
	{
		public int Time;
		public int Duration;
		public int ChannelTuning;
		public int Year;
		public int Part;
		public int TotalParts;
		public bool CC;
		public bool Stereo;
		public bool HDTV;
		public int Repeat;
		public bool Live;
		public bool Taped;
		public int TVRating;
		public int MovieRating;
		public int StarRating;
        public int tmsID;
        public bool ivsReceive;
        public int showID;

		public string Title = "";
		public string EpTitle = "";
		public string Description = "";
		public string Actors = "";
		public string Guests = "";
		public string Categories = "";
		public string Producer = "";
		public string Director = "";
		public string year = "";
		public string mpaaRating = "";
		public string starRating = "";
		public string tvRating = "";
		public string review = "";
		public string ProgramID = "";
		public string originalAirDate = "";
		public string syndicatedEpisodeNumber = "";
	}
}
