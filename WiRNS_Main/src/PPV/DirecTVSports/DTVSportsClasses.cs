/*
 * Plain data holders that carry parsed sports listing fields as strings, read by DTVDatabase when
 * it writes programs, schedules and lineup maps.
 */
using System.Windows;

namespace WiRNS.PPV.DirecTVSports
{
    public class PPVEpisode
    {
        /// <summary>
        /// Its first three characters are dropped to get the lineup channel number.
        /// </summary>
        public string sChannel;
        /// <summary>
        /// Whole days, multiplied by 86400 and added to the sStartTime seconds.
        /// </summary>
        public string sDate;
        public string sStartTime;
        public string sDuration;

        public string sProgramID;
        public PPVPrograms Program;
        public PPVPrograms sEPGID;
        public PPVStations Station;


    }

    public class PPVPrograms
    {
        public string sProgramID;
        public string sEPGID;
        public string sTitle;                                                   // Program title
        public string sCategories;
        public string sProgramYear;                                             // Program release year
        public string sActors;
        public string sDescription;
        public string sStars;

    }

    public class PPVStations
    {
        public string sStationNum;
        public string sStationCallSign;



    }

}
