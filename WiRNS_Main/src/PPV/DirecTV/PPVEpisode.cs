/*
 * Holds one airing parsed from an "ads" line, plus its matched program and station.
 */
namespace WiRNS.PPV.DirecTV
{
	public class PPVEpisode
	{
		public string sChannel;
		public string sDate;
		public string sStartTime;
		public string sDuration;
		public string sProgramID;

		public PPVPrograms Program;
		public PPVPrograms sEPGID;
		public PPVStations Station;

	}
}
