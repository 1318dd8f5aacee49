/*
 * Holds one guide or schedule entry as public fields and computes a numeric Priority for it when
 * it is built. The two constructors take nearly the same values in different orders. The first
 * derives Priority from the guaranteed flag, the channel type, the creation and show times, and
 * the allocation fields. The second takes a caller-supplied priority, files it as a show or theme
 * priority by channel type, and scales it instead. Priority is never recomputed, so changing
 * fields afterwards leaves it as it was.
 */
using System.Windows.Forms;

namespace WiRNS.Replay
{
    public class ReplayGuideEntry
    {
       

        public int tmsid;
        public string showTitle;
        public string epTitle;
        public string description;
        public int createTime;
        public int daysOfWeek;
        public int channelType;
        public int showTime;
        public int showDuration;
        public int channelTuning;
        public int channelOffset;
        public int isValid;
        public int autorecord;
        /// <summary>
        /// Written once by whichever constructor runs, each with its own formula; later field
        /// changes do not update it.
        /// </summary>
        public double Priority;
        public long Guaranteed;
        public int numScheduled;
        public int realTuning;
        public int beforePadding;
        public int afterPadding;
        public int flags;
        public string callSign;
        public string headEnd;
        public long spaceAllocated;
        public int secondsAllocated;
        public int channelID;
        public int category = 255;
        public int keep = 5;
        public int repeat;
        public int PartNumber;
        public int TotalParts;
        public int Quality;
        public bool ivsReceive;
        public string label;
        public int showID;
        public int IVSshowID;
        public int suzuki;
        public int minutes;
        /// <summary>
        /// Holds the caller's priority only when the second constructor runs with a channel type
        /// other than 1 or 3; the first constructor leaves both this and showPriority at 0.
        /// </summary>
        public int themePriority;
        public int showPriority;
        public int stored;
        public long programFlags;
        public int MpaaRating;
        public int starsRating;
        public int Year;
        public int Runtime;
        public int inputSource;
        public int guideIndex;
        /// <summary>
        /// Stays true for entries built by the first constructor; the second constructor sets it to
        /// false.
        /// </summary>
        public bool is4K = true;

        /// <summary>
        /// Copies every argument into its field, then builds Priority as a whole-number bonus plus
        /// a fractional time scale.
        /// </summary>
        public ReplayGuideEntry(int tmsid, string showTitle, string epTitle, string description, int createTime, int daysOfWeek, int channelType,
            int showTime, int showDuration, int channelTuning, int isValid, long Guaranteed, int autorecord, int realTuning, string callSign,
            string headEnd, int beforePadding, int afterPadding, int flags, long spaceAllocated, int secondsAllocated, int channelID, int category, int keep, 
            int repeat, int PartNumber, int TotalParts, int Quality, bool ivsReceive, string label, int showID, int IVSshowID, int zone_suzuki, int minutes, 
            int stored, long programFlags, int MpaaRating, int starsRating, int Year, int Runtime, int inputSource, int guideIndex)
        {
            //sets all of the variables.
            this.tmsid = tmsid;
            this.showTitle = showTitle;
            this.epTitle = epTitle;
            this.description = description;
            this.createTime = createTime;
            this.daysOfWeek = daysOfWeek;
            this.channelType = channelType;
            this.showTime = showTime;
            this.showDuration = showDuration;
            this.channelTuning = channelTuning;
            this.isValid = isValid;
            this.autorecord = autorecord;
            this.spaceAllocated = spaceAllocated;
            this.secondsAllocated = secondsAllocated;
            this.realTuning = realTuning;
            this.callSign = callSign;
            this.headEnd = headEnd;
            this.beforePadding = beforePadding;
            this.afterPadding = afterPadding;
            this.flags = flags;
            this.channelID = channelID;
            this.category = category;
            this.keep = keep;
            this.Guaranteed = Guaranteed;
            this.repeat = repeat;
            this.PartNumber = PartNumber;
            this.TotalParts = TotalParts;
            this.Quality = Quality;
            this.ivsReceive = ivsReceive;
            this.label = label;
            this.showID = showID;
            this.IVSshowID = IVSshowID;
            this.suzuki = zone_suzuki;
            this.minutes = minutes;
            this.themePriority = 0;
            this.showPriority = 0;
            this.stored = stored;
            this.programFlags = programFlags;
            this.MpaaRating = MpaaRating;
            this.starsRating = starsRating;
            this.Year = Year;
            this.Runtime = Runtime;
            this.inputSource = inputSource;
            this.guideIndex = guideIndex;


            //Sets the priority.
            double priority = 0;
            double priority_scale = 1;
            // Bonuses add up: a nonzero Guaranteed adds 100, and channel types 3, 1, 2 and 4 add
            // 11, 10, 6 and 5; any other type adds nothing.
            if (this.Guaranteed != 0)
                priority += 100;
            if (this.channelType == 3)
                priority += 11;
            if (this.channelType == 1)
                priority += 10;
            if (this.channelType == 2)
                priority += 6;
            if (this.channelType == 4)
                priority += 5;
            //Scales time.
            if (this.channelType == 1 || this.channelType == 3)
            {
                // For types 1 and 3 the scale shrinks as createTime grows. The division is done in
                // double, so a createTime of 0 gives infinity instead of throwing. Example:
                // createTime 50,000,000 gives a scale of 2.0. Other types keep a scale of 1.
                priority_scale = 100000000.0 / this.createTime;
            }
            // Later show times lower the result slightly: showTime 1,000,000,000 subtracts 0.1.
            // With a nonzero Guaranteed, type 1 and the createTime above, Priority becomes 110 +
            // 1.9 = 111.9, or 112.9 if spaceAllocated is nonzero.
            priority_scale -= this.showTime /10000000000.0; 
            if (this.spaceAllocated != 0)
                priority++;
            // A negative secondsAllocated adds 3; zero or a positive value adds nothing.
            if (this.secondsAllocated < 0)
                priority += 3;



            //time priority.
            this.Priority = priority + priority_scale;
        }
    
        /// <summary>
        /// Takes a caller priority and a Boost value that is stored as secondsAllocated. Guaranteed
        /// is stored but does not enter Priority here.
        /// </summary>
        public ReplayGuideEntry(int tmsid, string showTitle, string epTitle, string description, int createTime, int daysOfWeek, int channelType,
            int showTime, int showDuration, int channelTuning, int isValid, long Guaranteed, int Boost, int autorecord, int realTuning, string callSign,
            string headEnd, int beforePadding, int afterPadding, int flags, long spaceAllocated, int channelID, int category, int keep,
            int repeat, int PartNumber, int TotalParts, int Quality, bool ivsReceive, string label, int showID, int IVSshowID, int zone_suzuki,
            int minutes, int priority, int stored, long programFlags, int MpaaRating, int starsRating, int Year, int Runtime, int inputSource, int guideIndex)
        {
            //sets all of the variables.
            this.tmsid = tmsid;
            this.showTitle = showTitle;
            this.epTitle = epTitle;
            this.description = description;
            this.createTime = createTime;
            this.daysOfWeek = daysOfWeek;
            this.channelType = channelType;
            this.showTime = showTime;
            this.showDuration = showDuration;
            this.channelTuning = channelTuning;
            this.isValid = isValid;
            this.autorecord = autorecord;
            this.spaceAllocated = spaceAllocated;
            this.secondsAllocated = Boost;
            this.realTuning = realTuning;
            this.callSign = callSign;
            this.headEnd = headEnd;
            this.beforePadding = beforePadding;
            this.afterPadding = afterPadding;
            this.flags = flags;
            this.channelID = channelID;
            this.category = category;
            this.keep = keep;
            this.Guaranteed = Guaranteed;
            this.repeat = repeat;
            this.PartNumber = PartNumber;
            this.TotalParts = TotalParts;
            this.Quality = Quality;
            this.ivsReceive = ivsReceive;
            this.label = label;
            this.showID = showID;
            this.IVSshowID = IVSshowID;
            this.suzuki = zone_suzuki;
            this.minutes = minutes;
            // The caller's priority goes to showPriority for channel types 1 and 3 and to
            // themePriority for all others, and the other field is set to 0.
            if (this.channelType == 1 || this.channelType == 3)
            {
                this.themePriority = 0;
                this.showPriority = priority;
            }
            else
            {
                this.themePriority = priority;
                this.showPriority = 0;
            }
            this.stored = stored;
            this.programFlags = programFlags;
            this.MpaaRating = MpaaRating;
            this.starsRating = starsRating;
            this.Year = Year;
            this.Runtime = Runtime;
            this.inputSource = inputSource;
            this.guideIndex = guideIndex;
            this.is4K = false;
            double priority2 = 0;
            double timePriority = 0;
            int numberPriority = 0;

            if (this.channelType == 1 || this.channelType == 3)
            {
                // The parameter is raised after it was stored above, so showPriority keeps the
                // unraised value. Example: type 1, priority 5 and createTime 1,500,000,000 give
                // 105 * 2 = 210 plus 0.15, so Priority is 210.15.
                priority += 100;
                timePriority = createTime / 10000000000.0;
            }
            else if (this.spaceAllocated != 0)
            {
                // Only types other than 1 and 3 get this extra point, and only when spaceAllocated
                // is nonzero. Example: type 2 with priority 5 gives 5 * 2 + 1 = 11.
                numberPriority = 1;
            }
            // Doubling makes each step of priority worth 2, so the single extra point falls
            // between two steps and never equals a higher priority. The multiply happens in int
            // before the sum becomes a double.
            priority2 = (priority * 2) + numberPriority;
            this.Priority = priority2 + timePriority;
        }
    }
}
