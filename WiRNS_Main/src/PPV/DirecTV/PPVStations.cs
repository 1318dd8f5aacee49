/*
 * Holds one channel's call sign and the number derived from it.
 */
namespace WiRNS.PPV.DirecTV
{
	public class PPVStations
	{
		public string sStationNum;
		public string sStationCallSign;
	}
}
