/*
 * Holds one program record, keyed by the padded sProgramID that episodes match on.
 */
namespace WiRNS.PPV.DirecTV
{
	public class PPVPrograms
	{
		public string sProgramID;
		public string sEPGID;
		public string sTitle;
		public string sCategories;
		public string sProgramYear;
		public string sActors;
		public string sDescription;
		public string sStars;
	}
}
