/*
 * Fetches the DirecTV sports listing file and parses it into stations, programs and episodes held
 * in this class's static lists. GetDTVSports saves the current file as sportslist.old before
 * downloading and falls back to that copy if the download fails. It then parses the file, links
 * episodes to programs and stations, logs counts and hands off to DTVDatabase.ImportPPVData.
 * Program and episode IDs are built with the "SP" prefix from the listing's program number, so the
 * two kinds of records can be matched.
 */
using System;
using System.IO;
using System.Net;
using System.Collections;
using Finisar.SQLite;

using WiRNS.PPV.DirecTV;

namespace WiRNS.PPV.DirecTVSports
{
	public class DTVSports
	{
		const string FILE_NAME = "sportslist.jpg";
		const string REMOTE_URI = "http://listings.example/ppv/";

		/// <summary>
		/// Replaced with empty lists on each GetDTVSports call and filled by ParseFile.
		/// </summary>
		public static ArrayList aStations;
		public static ArrayList aPrograms;
		public static ArrayList aEpisodes;
		
		public static void GetDTVSports()
		{
			int retVal = -1;
			aStations = new ArrayList();
			aPrograms = new ArrayList();
			aEpisodes = new ArrayList();

			WiRNSMain.WiRNSLogger.Log("Fetching DirecTV Sports Listings.");
			System.DateTime Now = System.DateTime.Now;
			WiRNSMain.WiRNSLogger.Log(Now.ToLongTimeString()+" "+Now.ToLongDateString());
			WiRNSMain.WiRNSLogger.Log("");

			// Saved before the download writes over FILE_NAME, so a failed download can fall back
			// to it.
			if(File.Exists(FILE_NAME))
			{
				File.Copy(FILE_NAME,"sportslist.old", true);
			}
			
			retVal = DownloadListings();
			
			//if downloaded file could not be accessed, copy last week's listings
			//to the file_name and treat as the downloaded file.
			if(retVal == -1)
			{
				// Without the saved copy, retVal stays -1 and the parse and import are skipped.
				if(File.Exists("sportslist.old"))
				{
					retVal = 1;
					File.Copy("sportslist.old",FILE_NAME,true);
					String sMsg = String.Format("Error downloading \"{0}\" from \"{1}\". Using old file.",
						FILE_NAME, REMOTE_URI);
					WiRNSMain.WiRNSLogger.Log(sMsg);
				}
				else
				{
					String sMsg = String.Format("Error downloading {0} from {1}. Exiting",
						FILE_NAME, REMOTE_URI);
					WiRNSMain.WiRNSLogger.Log(sMsg);
				}
			}

			if(retVal != -1)
			{
				retVal = ParseFile(FILE_NAME);
				if(retVal != -1)
				{
					MatchEpisodeToProgramAndStation();
					PrintInfo();
					DTVDatabase db = new DTVDatabase();
					db.ImportPPVData();
				}
			}
		}

		/// <summary>
		/// Returns 1 when the file is downloaded into FILE_NAME and -1 when a WebException is
		/// caught; other exceptions propagate.
		/// </summary>
		private static int DownloadListings()
		{
			int iRetVal = -1;

			//Fetch PPV listing from script
			string sRequestUri = null;
			WebClient client = new WebClient();

			sRequestUri = REMOTE_URI+FILE_NAME;

			string sMessage = String.Format("Downloading File \"{0}\" from \"{1}\".....",
				FILE_NAME, REMOTE_URI);
			WiRNSMain.WiRNSLogger.Log(sMessage);		
			

			try
			{
				client.DownloadFile(sRequestUri,FILE_NAME);
				iRetVal = 1;
				WiRNSMain.WiRNSLogger.Log("Success.");

			}
			catch (WebException e)
			{
				iRetVal = -1;
				sMessage = String.Format("Download failed: {0}.",e.Message);
				WiRNSMain.WiRNSLogger.Log(sMessage);
			}
			return iRetVal;
		}

		/// <summary>
		/// Section markers "proc addChannels" and "proc addPrograms" switch on station or program
		/// parsing, and a "}" line ends either section. "ads" lines become episodes in any section
		/// because they are tested first. The result is -1 only for a missing file.
		/// </summary>
		static private int ParseFile(string sFileName)
		{
			

            string sLine;
			bool sAdverts = false;
			bool sPrograms = false;

			WiRNSMain.WiRNSLogger.Log("Begin parsing downloaded file.");

			if(! File.Exists(sFileName)){
                
				string sMessage = String.Format("{0} does not exist.",sFileName);
				WiRNSMain.WiRNSLogger.Log(sMessage);
				return -1;
			}
			StreamReader sr = File.OpenText(sFileName);

			while ((sLine = sr.ReadLine()) != null)
			{
			
				if(sLine.StartsWith("proc addChannels"))
				{
					sAdverts = true;
				}
				else if(sLine.StartsWith("proc addPrograms"))
				{
					sPrograms = true;
				}
				else if((sLine.StartsWith("}")) && (sAdverts || sPrograms))
				{
					sPrograms = sAdverts = false;
				}
				else if(sLine.StartsWith("ads"))
				{
					PPVEpisode episode = new PPVEpisode();
					char[] splitter = {' '};
					// Tokens come from splitting on single spaces: 2 channel, 3 day, 4 start
					// seconds, 5 duration, 6 program number.
					string[] sAdParts = sLine.Split(splitter);
					episode.sChannel = sAdParts[2];
					episode.sDate = sAdParts[3];
					episode.sStartTime = sAdParts[4];
					episode.sDuration =  sAdParts[5];
					// Under four characters get "1230000", exactly four "123000", longer "12300";
					// "42" gives "SP421230000" and "1234" gives "SP1234123000", the same form
					// program records use.
					if(sAdParts[6].Length < 4)
						episode.sProgramID = "SP" +sAdParts[6]+"1230000";
					else if(sAdParts[6].Length < 5)
						episode.sProgramID = "SP" +sAdParts[6]+"123000";
					else
						episode.sProgramID = "SP" +sAdParts[6]+"12300";
					aEpisodes.Add(episode);
				}
				else if(sAdverts == true)
				{
					char[] splitter = {'a','d','c'};
					PPVStations station = new PPVStations();
					// The leading run of a, d and c characters is removed, then surrounding
					// whitespace.
					String sLeft = sLine.TrimStart(splitter);
					//strip leading space
					station.sStationCallSign = sLeft.Trim();
					aStations.Add(station);
				}
				else if(sPrograms == true)
				{					
					PPVPrograms program = new PPVPrograms();
					char[] sSplitter = {' '};
					char[] sBeginExclude = {'"','{','('};
					char[] sEndExclude = {'"','}',')'};
					// Slots 1, 3 and 7 are tested for null because the splitter leaves unreached
					// slots null; field 0 and 6 are not stored.
					string[] sFields = SplitProgramLine(sLine, sSplitter, sBeginExclude, sEndExclude);

					if(sFields[1] != null)
					{
						if(sFields[1].Length < 4)
							program.sProgramID = "SP" +sFields[1]+"1230000";
						else if(sFields[1].Length < 5)
							program.sProgramID = "SP" +sFields[1]+"123000";
						else
							program.sProgramID = "SP" +sFields[1]+"12300";
					}
					if(sFields.Length > 2)
					{
						program.sEPGID = sFields[2];
					}
					if(sFields[3] != null)
					{
						program.sTitle = sFields[3].Replace("'","''");
					}
					if(sFields.Length > 4)
					{
						program.sCategories = sFields[4];
					}
					if(sFields.Length > 5)
					{
						program.sProgramYear = sFields[5];
					}
					if(sFields[7] != null)
					{
						program.sDescription = sFields[7].Replace("'","''");
					}
					if(sFields.Length > 8)
					{
						program.sStars = sFields[8];
					}
					aPrograms.Add(program);
				}
				else
				{
					continue;
				}

			}
			WiRNSMain.WiRNSLogger.Log("End of file. Done parsing.");
			sr.Close();
			return 1;
		}

        /// <summary>
        /// Splits on spaces, keeping a group opened by ", { or ( at a token's start as one field up
        /// to its closer; ten slots, unreached ones null. For `p 42 "Big Fight"` the third field is
        /// "Big Fight", and an empty pair "" gives an empty field.
        /// </summary>
        static private string[] SplitProgramLine(string sLine, char[] sSplitter, char[] sBeginExcludeChars, char[] sEndExcludeChars)
        {
			int iField=0;

			string[] sFields = new string[10];
			int iSplitPos = sLine.IndexOfAny(sSplitter);
			
			while(iSplitPos != -1)
			{
				string sCandidate = sLine.Substring(0,iSplitPos);
				
				
				int iBeginExcludedCharPos = sCandidate.IndexOfAny(sBeginExcludeChars);
				if (iBeginExcludedCharPos >= 0)
				{
					sLine = sLine.Substring(iBeginExcludedCharPos+1);

					char[] foundChar = sCandidate.ToCharArray(iBeginExcludedCharPos,1);
					
					for(int i=0;i<sBeginExcludeChars.GetLength(0);i++)
					{	
						if(foundChar[0] == sBeginExcludeChars[i])
						{
							int endExcludedCharPos = sLine.IndexOf(sEndExcludeChars[i]);
							int iBeginField;
							if(iBeginExcludedCharPos == endExcludedCharPos)
							{
								iBeginField = endExcludedCharPos+1;
								sFields[iField] = "";
							}
							else if(iSplitPos > endExcludedCharPos)
							{
								iBeginField = iSplitPos;
								sFields[iField] = sLine.Substring(iBeginExcludedCharPos, iSplitPos-2);
							}
							else
							{
								iBeginField = endExcludedCharPos+1;
								sFields[iField] = sLine.Substring(iBeginExcludedCharPos, endExcludedCharPos);
							}
							sLine = sLine.Substring(iBeginField);
							break;
						}
					}
				}
				else
				{
					sFields[iField] = sCandidate;
					sLine = sLine.Substring(iSplitPos+1);
				}

				iField++;

				sLine = sLine.TrimStart();
				iSplitPos = sLine.IndexOfAny(sSplitter);

			}
			
			// A final token containing a quote keeps only the one character after that quote, set
			// to empty when that character is itself a quote; a final token without a quote leaves
			// its slot null.
			if(sLine.Length > 0)
			{
				//This is the rest of the string
				int iExcludedCharPos = sLine.IndexOf('"');
				if (iExcludedCharPos >= 0)
				{
					sFields[iField] = sLine.Substring(iExcludedCharPos+1,1);				
				
					if(sFields[iField].StartsWith("\""))
					{
						sFields[iField] = "";			
					}
				}
			}
			return sFields;
		}

		/// <summary>
		/// Builds a comma-separated "first last" list from "last|first" tokens, with brace groups
		/// read as one pair each. `Smith|John Doe|Jane` has no braces, so the whole string is split
		/// on spaces and gives "John Smith, Jane Doe".
		/// </summary>
		private static string ParseActors(string sLine)
		{
			string retVal = "";
			ArrayList a = new ArrayList();
			sLine = sLine.Replace("'","''");
			char[] splitter = {'{','}'};

			string[] stage1 = sLine.Split(splitter);

			if(stage1.Length > 1)
			{
				int iStart=0;

				if(sLine.StartsWith("{"))
				{
					iStart=1;
				}
				for(int i1=iStart;i1<stage1.Length;i1++)
				{
					if(i1%2 == 0)
					{
						stage1[i1] = stage1[i1].Trim();
						splitter[0] = ' ';
						string[] stage2 = stage1[i1].Split(splitter);
						for(int i=0;i<stage2.Length;i++)
						{
							splitter[0] = '|';
							string[] stage3 = stage2[i].Split(splitter);
							string nom;
							if(stage3.Length == 1)
								nom = stage3[0];
							else
								nom = String.Format("{0} {1}",stage3[1],stage3[0]);
							a.Add(nom);
						}
					}
					else
					{
						splitter[0] = '|';
						string[] stage3 = stage1[i1].Split(splitter);
						string nom = String.Format("{0} {1}",stage3[1],stage3[0]);
						a.Add(nom);
					}
				}
			}
			else
			{
				splitter[0] = ' ';
				string[] stage2 = stage1[0].Split(splitter);
				for(int i=0;i<stage2.Length;i++)
				{
					splitter[0] = '|';
					string[] stage3 = stage2[i].Split(splitter);
					string nom;
					if(stage3.Length == 1)
						nom = stage3[0];
					else
						nom = String.Format("{0} {1}",stage3[1],stage3[0]);
					a.Add(nom);
				}
			}
			//build return string
			foreach(string st in a)
			{
				if(retVal.Length == 0)
					retVal = st;
				else
					retVal = String.Format("{0}, {1}",retVal,st);
			}
			return retVal;

		}

		/// <summary>
		/// Each episode gets the first program with an equal sProgramID and the first station whose
		/// call sign equals its channel token; unmatched links stay null.
		/// </summary>
		private static void MatchEpisodeToProgramAndStation()
		{
			//for each episode find the program and station that match
			foreach(PPVEpisode episode in aEpisodes)
			{
				foreach(PPVPrograms program in aPrograms)
				{
					if(episode.sProgramID == program.sProgramID)
					{
						episode.Program = program;
						break;
					}
				}
				foreach(PPVStations station in aStations)
				{
					if(episode.sChannel == station.sStationCallSign)
					{
						episode.Station = station;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Logs the sizes of the three lists after parsing.
		/// </summary>
		private static void PrintInfo()
		{
			String sMsg = string.Format("{0} Channels retrieved and {1} Programs retrieved.",
				aStations.Count, aPrograms.Count);
			WiRNSMain.WiRNSLogger.Log(sMsg);

			sMsg = String.Format("{0} Episodes retrieved.",  aEpisodes.Count);
			WiRNSMain.WiRNSLogger.Log(sMsg);
		}



	}
}
