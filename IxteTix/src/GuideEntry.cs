/*
 * Holds one guide listing's details as public fields, with a comparer that orders listings by
 * ascending Time for non-generic sorts.
 */
using System;
using System.Collections;

namespace IxteTix
{
	public class myGuideSort: IComparer {
    /// <summary>
    /// Both arguments are cast to GuideEntry; another type throws at the cast, and null throws when
    /// Time is read.
    /// </summary>
    int IComparer.Compare( Object x, Object y )  {
        GuideEntry i = (GuideEntry)x;
        GuideEntry j = (GuideEntry)y;
        // Times are compared as numbers, so 900 sorts before 1000.
        return( i.Time.CompareTo(j.Time) );
    }
}



    /// <summary>
    /// String fields start empty rather than null; numeric fields start at zero and flags false.
    /// </summary>
    class GuideEntry {
		public string Title="";
		public string EpTitle="";
		public int Time;
		public int Duration;
		public int Genre1;
		public int Genre2;
		public int Genre3;
		public int Genre4;
		public string Description="";
		public string Actors="";
		public string Guests="";
		public string Categories="";
		public string Producer="";
		public string Director="";
		public short Year;
		public int Part;
		public int TotalParts;
		public string originalAirDate="";
		public bool CC;
		public bool Stereo;
		public bool HDTV;
		public int Repeat;
		public bool SAP;
		public bool letterbox;
		public uint TVRating;
		public short MovieRating;
		public short StarRating;
		public uint MovieAdvisories;
	
	}
}
