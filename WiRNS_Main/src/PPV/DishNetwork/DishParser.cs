/*
 * Scrapes pay-per-view channels and programmes from a web listings site and returns them as one
 * Xmltv.Listings object. FetchListings drives a fixed sequence. Login posts the login form and
 * parses the PPV channel options and available dates into DishPPVTMSIDs and DishWeekDayList.
 * AddChannelsToDB writes those channels to the SQLite stations and lineupmaps tables and fills
 * DDtmsIDs. FetchAllPPVTitles collects programme ids and names per channel and date, and
 * FetchTitleData turns each programme's details page into Programme entries. Every request shares
 * one cookie container, so the session set up during login carries through. DishPPVStrip
 * separately collects station ids whose call signs have a PPV form.
 */
#region Namespace Inclusions

using System;
using System.Collections;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using WiRNS.Xmltv;
using Microsoft.Win32;

#endregion

namespace WiRNS.PPV.DishNetwork
{
	/// <summary>
	/// Summary description for DishParser.
	/// </summary>
	public class DishParser
	{
		#region Instance Variables

        /// <summary>
        /// Only used inside the default login form data; a loginString registry value replaces that
        /// data entirely, so then this setting has no effect. Set it before FetchListings.
        /// </summary>
        private string timezone = "Eastern";

		/// <summary>
		/// Matches text such as "March 5:" and captures "March 5" as monthday; getDuration and
		/// FetchTitleData append a year before parsing it. Login declares a local of the same name
		/// that hides this field.
		/// </summary>
		private string dateRegexStr= "(?<monthday>(January|February|March|April|May|June|July|August|September|October|November|December)\\s+\\d+):";

		private string GridAll = "";

		/// <summary>
		/// Passed to every request and reassigned after each response, so cookies received at login
		/// are sent with all later requests.
		/// </summary>
		private CookieContainer DishCookieContainer;
		private HttpWebRequest DishPPVRequest;
		private HttpWebResponse DishPPVResponse;
		/// <summary>
		/// Keys are tmsid strings exactly as captured from the login page, and values are
		/// Xmltv.Channel objects. A repeated tmsid makes Add throw, Login swallows that, and the
		/// first channel is kept.
		/// </summary>
		private Hashtable DishPPVTMSIDs;
		/// <summary>
		/// Maps int tmsid to int channel number. It is created only in AddChannelsToDB, and
		/// FetchAllPPVTitles queries only the channels it contains.
		/// </summary>
		private SortedList DDtmsIDs;

		private Xmltv.Listings DishPPVListings;
		private Xmltv.Channel[] DishChannels;
		private Xmltv.Programme[] DishPrograms;
		/// <summary>
		/// Programme id string to programme name, with the first name seen kept for each id.
		/// </summary>
		private Hashtable DishPPVTitles;

		/// <summary>
		/// Dates in the site's m/d/yyyy text form, used as the startDay field of each title query.
		/// </summary>
		private ArrayList DishWeekDayList;

		#endregion

        #region Properties

        public string Timezone
        {
            get
            {
                return timezone;
            }
            set
            {
                timezone = value;
            }
        }

        #endregion

        #region Internal Functions

        /// <summary>
		/// Sends a POST request with the supplied data to the desired URI.
		/// </summary>
		/// <param name="Destination">URI to receive request</param>
		/// <param name="RequestBytes">Bytes to send</param>
		/// <returns>Response to the POST request</returns>
		private string SendPostRequest(Uri Destination,byte[] RequestBytes)
		{
			return SendRequest(Destination, "POST", RequestBytes);
		}
		
		/// <summary>
		/// Sends a GET request to the supplied URI
		/// </summary>
		/// <param name="Destination">URI to receive request</param>
		/// <returns>Response from the GET request</returns>
		private string SendGetRequest(Uri Destination)
		{
			return SendRequest(Destination, "GET", null);
		}

		/// <summary>
		/// Sends a request to the supplied URI
		/// </summary>
		/// <param name="Destination">URI to receive request</param>
		/// <param name="RequestMethod">Request Method</param>
		/// <param name="RequestBytes">Request Bytes</param>
		/// <returns>Response from the request</returns>
		private string SendRequest(Uri Destination, string RequestMethod, byte[] RequestBytes)
		{
			// A new request object is built for every call, but the shared cookie container is
			// reattached so the session continues.
			DishPPVRequest = (HttpWebRequest)WebRequest.Create(Destination);
			DishPPVRequest.Method = RequestMethod;
			DishPPVRequest.UserAgent = "Mozilla/5.0 (X11; U; Linux i786; en-US; rv:1.5) Gecko/20040130 Firebox/0.8";
			DishPPVRequest.Accept = "text/html";
			DishPPVRequest.KeepAlive = false;
			DishPPVRequest.CookieContainer = DishCookieContainer;
			// Content length and form content type must be set before GetRequestStream is called,
			// so they are set here, and only when there is a body.
			if (RequestBytes != null)
			{
				DishPPVRequest.ContentLength = RequestBytes.Length;
				DishPPVRequest.ContentType = "application/x-www-form-urlencoded";
			}
			
			try
			{
				if (RequestBytes != null)
				{
					Stream RequestStream = DishPPVRequest.GetRequestStream();
					RequestStream.Write(RequestBytes, 0, RequestBytes.Length);
					RequestStream.Close();
				}
				
				DishPPVResponse = (HttpWebResponse)DishPPVRequest.GetResponse();
				
				DishCookieContainer = DishPPVRequest.CookieContainer;
				if (DishPPVRequest.HaveResponse)
				{
					// On a redirect status the Location header is followed with a GET through a
					// recursive call, and the final page body is returned. The POST body is not
					// sent again. If the header is missing, new Uri throws ArgumentNullException,
					// which this catch does not wrap.
					if (DishPPVResponse.StatusCode == HttpStatusCode.Moved ||
						DishPPVResponse.StatusCode == HttpStatusCode.Found ||
						DishPPVResponse.StatusCode == HttpStatusCode.MovedPermanently ||
						DishPPVResponse.StatusCode == HttpStatusCode.Redirect)
					{
						WebHeaderCollection headers = DishPPVResponse.Headers;
						return SendGetRequest(new Uri(headers["location"]));
					}
					else
					{
						StreamReader reader = new StreamReader(DishPPVResponse.GetResponseStream());
						string ResponseString = reader.ReadToEnd();
						reader.Close();
						return ResponseString;
					}
				}
				else
				{
					throw new Exception("DishParser Host Unavaliable Exception.");
				}
			}
			catch (WebException e)
			{
				// Callers receive a plain Exception with the WebException as its inner exception.
				// An exception already wrapped by a recursive redirect call passes up unchanged.
				throw new Exception("Exception occured while fetching Dish PPV Listings.",e);
			}			
		}

		/// <summary>
		/// A value under Software\WiRNS\ppv, as Login reads its own.
		/// </summary>
		private static string PPVSetting(string name, string defaultValue)
		{
			// OpenSubKey returns null for a missing key, so this needs the key to exist; Login
			// creates it, and the callers run only after Login. The cast requires a string value.
			RegistryKey ppvconfig = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\ppv");
			string value = (string)ppvconfig.GetValue(name, defaultValue);
			ppvconfig.Close();
			return value;
		}

		/// <summary>
		/// Reads its settings from the registry, falling back to the defaults shown. It loads the
		/// start page, posts the login form, and parses channels and dates out of the response. It
		/// returns true or throws an exception raised by a request.
		/// </summary>
		private bool Login()
		{
			// The configuration key is not created here; if it is absent, the read of
			// datadirectdays fails.
			RegistryKey mainconfig = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
			RegistryKey ppvconfig = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\ppv");

			// Creates the ppv key on first run so that later reads fall back to the built-in
			// defaults instead of failing.
			if (ppvconfig == null)
			{
				Registry.LocalMachine.CreateSubKey("Software\\WiRNS\\ppv");
				ppvconfig = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\ppv");
			}

			// Caps how many dates from today onward are counted; with the default "12", counters 0
			// to 11 are accepted.
			int DDMaxDays = Convert.ToInt32((string)mainconfig.GetValue("datadirectdays","12"));
			string StartURLStr = (string)ppvconfig.GetValue("StartURL","http://www.dishnetwork.com/content/whats_on_dish/index.shtml");
			string LoginURLStr = (string)ppvconfig.GetValue("LoginURL","http://dishnetwork.tvlistings.zap2it.com/dishsite/highlights.asp");
			string ppvtmsRegexStr = (string)ppvconfig.GetValue("ppvtmsRegex","<option value=\"(?<tmsid>\\d+?)\">PPV (?<tuning>[0-9]*?)</option>");
			string dateRegexStr = (string)ppvconfig.GetValue("dateRegex","<option(\\s*)(selected)*(\\s*)value=\"(?<date>\\d+/\\d+/\\d+?)\">(?<datestring>.*)");

			// The response body is discarded; this call's effect is the cookies it leaves in the
			// shared container before the login POST.
			SendGetRequest(new Uri(StartURLStr));

			string PostDataStr = (string)ppvconfig.GetValue("loginString", "provider=421%7CDish+AT50&timezone=" + timezone + "&goButton=Go");

			string DhtmlResponse = SendPostRequest(new Uri(LoginURLStr),Encoding.Default.GetBytes(PostDataStr));
			string tmsid = "-1";
			string tuning = "-1";
			GridAll = DhtmlResponse;
			Regex ppvRegex = new Regex(ppvtmsRegexStr,RegexOptions.IgnoreCase|RegexOptions.Compiled);
			Xmltv.Channel tmpChannel;
		
			// Each option becomes a channel. For example, tmsid "12345" with tuning "501" gives
			// callsign "PPV501", displayName[2] "501 PPV501", and a channelId starting
			// "C501PPV501".
			foreach (Match ppvMatch in ppvRegex.Matches(DhtmlResponse))
			{
				tmsid = ppvMatch.Groups["tmsid"].Value;
				tuning = ppvMatch.Groups["tuning"].Value;
				// A non-numeric or empty tuning value (the group allows zero digits) or a
				// duplicate tmsid throws here, and that option is skipped silently.
				try
				{
					tmpChannel = new Xmltv.Channel("PPV","",0,0,"PPV");
					tmpChannel.tmsid = Int32.Parse(tmsid);
					tmpChannel.channelnumber = Int32.Parse(tuning);
					tmpChannel.callsign = string.Format("{0}","PPV" + tuning);
					tmpChannel.displayName[2] = String.Format("{0} {1}",tuning,"PPV" + tuning);
					tmpChannel.channelId = String.Format("C{0}{1}.zap2it.com",tuning,"PPV" + tuning);
					DishPPVTMSIDs.Add(tmsid,tmpChannel);
				}
				catch(Exception )
				{
				}
			}
		
			// Dates before today are ignored. Among accepted dates, those at counters 0, 7, 14 and
			// so on are stored, so with 12 days two dates are kept, one for each week-long query.
			int DateCounter =0;
			Regex weekdayRegex = new Regex(dateRegexStr);
			foreach (Match weekdayMatch in weekdayRegex.Matches(DhtmlResponse)) 
			{
				try
				{
					string[] arguments = weekdayMatch.Groups["date"].Value.ToString().Split('/');
					// The captured date is m/d/yyyy, so part 0 is the month and part 1 is the day.
					// A malformed date throws and is skipped by the empty catch.
					DateTime TempDate = new DateTime(Int32.Parse(arguments[2]),Int32.Parse(arguments[0]),Int32.Parse(arguments[1]));
					if (TempDate >= DateTime.Today && DateCounter<DDMaxDays) 
					{
						if ((DateCounter % 7)==0) 
						{
							DishWeekDayList.Add(string.Format("{0}",weekdayMatch.Groups["date"].Value));
						}
						string.Format("{0}",weekdayMatch.Groups["date"].Value);
						DateCounter ++;
					}
				}
				catch (Exception ) 
				{
				}
			}
			return true;
		}

		/// <summary>
		/// Reads the lineup name from the ppv table; with several DISH rows the last one read wins,
		/// and with none it stays null. Then for each channel it replaces matching rows in
		/// lineupmaps and stations. Always returns true.
		/// </summary>
		private bool AddChannelsToDB()
		{
			string LineUp = null;
		
			DDtmsIDs = new SortedList();

			IDictionaryEnumerator tmsIdEnum= DishPPVTMSIDs.GetEnumerator();
			
			Finisar.SQLite.SQLiteConnection conn = WiRNSMain.OpenDatabase();
			Finisar.SQLite.SQLiteCommand command = conn.CreateCommand();

			command.CommandText="select provider from ppv where driver='DISH'";
			System.Data.IDataReader r = command.ExecuteReader();

			while (r.Read())
			{
				LineUp = r.GetString(0);
			}
			r.Close();
			
			while(tmsIdEnum.MoveNext())
			{
				Xmltv.Channel theChannel = (Xmltv.Channel)tmsIdEnum.Value;

				try
				{
					// Runs before the database steps, so a channel whose later SQL fails is still
					// queried for titles. A repeated tmsid throws here and skips that channel's
					// database work.
					DDtmsIDs.Add(Convert.ToInt32(theChannel.tmsid),Convert.ToInt32(theChannel.channelnumber));
					// Single quotes in the lineup name are doubled for the SQL literal; a null
					// name concatenates as an empty string.
					command.CommandText ="delete from lineupmaps where name='" + (LineUp == null ? null : LineUp.Replace("'", "''")) + "' AND channel='" + theChannel.channelnumber + "'";
					command.ExecuteNonQuery();
					command.CommandText ="delete from stations where callSign='" + theChannel.callsign + "'";
					command.ExecuteNonQuery();
					SQLStuff.UpdateStations(command, theChannel.tmsid.ToString(), theChannel.callsign, theChannel.displayName[2], "Local Pay-Per-View", "null", theChannel.callsign);
					SQLStuff.UpdateLineupMaps(command, LineUp, theChannel.tmsid.ToString(), theChannel.channelnumber.ToString(), "null", "2000-06-19", "null", "null", "null", "true", theChannel.channelnumber.ToString());
				}
				catch (Exception e)
				{
					WiRNSMain.WiRNSLogger.Log("DishPPV: "+e);
				}
			}
			conn.Close();
			// Every parsed channel goes into the listings, whatever the database outcome, in the
			// Hashtable's unspecified order.
			Xmltv.Channel[] channelArray = new Xmltv.Channel[DishPPVTMSIDs.Count];
			DishPPVTMSIDs.Values.CopyTo(channelArray,0);
			DishPPVListings.Channels = channelArray;
			return true;
		}

		/// <summary>
		/// Sends one POST per channel in DDtmsIDs per stored date; three channels and two dates
		/// make six requests. Matches from every page are merged into DishPPVTitles. Needs
		/// AddChannelsToDB to have run, because DDtmsIDs is created there.
		/// </summary>
		private bool FetchAllPPVTitles()
		{
			string PostDataStr = null;
			string weekdayStr = null;
			string stationStr = null;
			string TitlesURLStr = PPVSetting("TitlesURL", @"http://dishnetwork.tvlistings.zap2it.com/dishsite/listings/listings_redirect.asp");
			string PostResStartStr = null;
			// These second-form fields are appended unchanged to every query; only the first-form
			// start day and station vary.
			string PostResEndStr = @"&sort1=3&goButton1=GO&displayType2=Grid&duration2=3&startDay2=2%2F11%2F2004&startTime2=15&category2=0&station2=0&sort2=3";
			string ProgId = null;
			string ProgName = null;
			string DhtmlResponse = null;
			string PPVTitlesRegex = "progdetails.asp.prog_id=(?<progid>\\d+?)\"><b>(?<progname>.+)</b></a>";

			IDictionaryEnumerator tmsIdEnum = DishPPVTMSIDs.GetEnumerator();
			
			while (tmsIdEnum.MoveNext())
			{
				stationStr = (string)tmsIdEnum.Key;
				// Keys here are strings while DDtmsIDs uses int keys, hence the conversion. Those
				// strings already passed Int32.Parse in Login.
				if (DDtmsIDs.ContainsKey(Convert.ToInt32(stationStr)))
				{
					IEnumerator ieDWDL = DishWeekDayList.GetEnumerator();
					while(ieDWDL.MoveNext())
					{
						// Slashes are percent-encoded for the form body, so m/d/yyyy becomes
						// m%2Fd%2Fyyyy.
						weekdayStr = String.Format("{0}",(string)ieDWDL.Current).Replace("/","%2F");
					
						PostResStartStr = "displayType1=Grid&duration1=3&startDay1=" + weekdayStr + "&startTime1=15&category1=0&station1=" + stationStr;
					
						PostDataStr = PostResStartStr + PostResEndStr;
					
						DhtmlResponse = SendPostRequest(new Uri(TitlesURLStr),Encoding.Default.GetBytes(PostDataStr));
					
						Regex ppvRegex = new Regex(PPVTitlesRegex,RegexOptions.Multiline);
					
						foreach (Match ppvMatch in ppvRegex.Matches(DhtmlResponse))
						{
							ProgId = String.Format("{0}",ppvMatch.Groups["progid"]);
							ProgName = String.Format("{0}",ppvMatch.Groups["progname"]);
							// The ContainsKey check keeps the first name for each id and stops Add
							// from throwing on repeats.
							if (!(DishPPVTitles.ContainsKey(ProgId)))
							{
								try
								{
									DishPPVTitles.Add(ProgId,ProgName);
								}
								catch(Exception )
								{
								}
							}
						}
					}
				}
			}
			return true;
		}
		
		/// <summary>
		/// Converts "h:mmAM" or "h:mmPM" text to a 24-hour hour and a minute. "7:30PM" gives 19 and
		/// 30, "12:15AM" gives 0 and 15, and "12:05PM" stays 12. Text without AM or PM keeps its
		/// hour. int.Parse accepts the leading space left after splitting on commas, but the
		/// minutes must be the two characters right after the colon.
		/// </summary>
		private int[] getHourMinute(string time)
		{
			string[] strhourmin = time.Split(':');
			int hour = int.Parse(strhourmin[0]);
			int min = int.Parse(strhourmin[1].Substring(0,2));
			
			if (strhourmin[1].IndexOf("PM") != -1 && hour != 12)
			{
				hour += 12;
			}
			else if (strhourmin[1].IndexOf("AM") != -1 && hour == 12)
			{
				hour = 0;
			}

			int[] hourmin = new int[2];
			hourmin[0] = hour;
			hourmin[1] = min;
			return hourmin;
		}	
		
		/// <summary>
		/// Estimates a programme's length as the most common gap between consecutive showtimes on
		/// the same date line. Scanning stops at the first line starting with
		/// "&lt;br&gt;&lt;br&gt;". For "7:00PM, 9:00PM, 11:00PM" both gaps are 2 hours, so it
		/// returns 120. It returns 0 when no line has two times. Ties go to whichever span the
		/// Hashtable yields first.
		/// </summary>
		private int getDuration(string response)
		{
			string[] lines = response.Split('\n');
			Regex dateRegex = new Regex(dateRegexStr);
			Match dateMatch;
			DateTime date = new DateTime();
			string s_monthday = null;
			string s_monthday_year = null;
			Hashtable lengths = new Hashtable();
			for(int i=0;i < lines.Length && !(lines[i].StartsWith("<br><br>"));i++) 
			{
				dateMatch = dateRegex.Match(lines[i]);
				if (dateMatch.Success) 
				{
					s_monthday = dateMatch.Groups["monthday"].Value.ToString();
					// January dates seen while the current month is December are given next year;
					// every other date uses the current year.
					if (s_monthday.StartsWith("January"))
					{
						DateTime time = DateTime.Now;
						if (time.Month == 12)
						{
							s_monthday_year = s_monthday + " "+(DateTime.Now.Year + 1);
						}
						else
						{
							s_monthday_year = s_monthday + " "+DateTime.Now.Year;
						}
					}
					else
					{
						s_monthday_year = s_monthday + " "+DateTime.Now.Year;
					}
					date = DateTime.Parse(s_monthday_year);
					i = i + 1;
					// The times are on the line after the date and must not be the last line. Both
					// times of a pair use the same date, so a pair that crosses midnight gives a
					// negative span.
					if (i < lines.Length-1) 
					{
						string[] times=lines[i].Split(',');
						if (times.Length > 1) 
						{
							for(int j=0; j < times.Length-1;j++) 
							{
								int[] hourminelapsed = getHourMinute(times[j]);
								int[] hourminelapsed2 = getHourMinute(times[j+1]);
								DateTime starttime = date.AddHours(hourminelapsed[0]).AddMinutes(hourminelapsed[1]);
								DateTime endtime = date.AddHours(hourminelapsed2[0]).AddMinutes(hourminelapsed2[1]);
								TimeSpan difference = endtime - starttime;
								if (lengths.Contains(difference))
								{
									int length = (int) lengths[difference];
									length++;
									lengths[difference] = length;
								}
								else
								{
									lengths[difference] = 1;
								}
							}
						}
					}
				}
			}
			
			int maxSeen = 0;
			TimeSpan bestspan = new TimeSpan(0);
			foreach(TimeSpan difference in lengths.Keys) 
			{
				if ((int)lengths[difference]>maxSeen)
				{
					maxSeen = (int) lengths[difference];
					bestspan = difference;
				}
			}
			
			// Only the Hours and Minutes parts are used; a Days component would be dropped.
			int minutes = bestspan.Hours*60+bestspan.Minutes;
			return minutes;
		}

		/// <summary>
		/// Processes each collected title except "SIGN OFF". It fetches the details page and reads
		/// its lines in one forward pass: title, category, rating and stars, year and length,
		/// description, then repeated channel and date blocks. Each search starts where the
		/// previous one stopped, so fields must appear in this order. Every showtime that has not
		/// yet ended becomes a Programme.
		/// </summary>
		private bool FetchTitleData()
		{
			ArrayList DishPrograms = new ArrayList();
			try {
				string FetchURLStr = PPVSetting("DetailsURL", @"http://dishnetwork.tvlistings.zap2it.com/dishsite/listings/progdetails.asp?prog_id=");
				string titleRegexStr = "<b>(?<title>.+)\\s*</b>";
				string genreRegexStr = "<i>(?<category>.+)\\s*</i>";
				string extraRegexStr = @"<b>  \s*(?<mpaa>.+)\s+(?<stars>.*)</b><br";
				string yearRegexStr = "(?<year>\\d+),\\s*(?<length>\\d+) minutes";
				string stationRegexStr = @"Channel: (?<channel>\d+)";
				string descriptionRegexStr = "<p>";
				string ProgIdStr = null;
				string ProgNameStr = null;
				string DhtmlResponse = null;
				string[] ShowBits = null;
				
				Regex extraRegex = null;
				Match extraMatch = null;
				IDictionaryEnumerator TitlesEnum = DishPPVTitles.GetEnumerator();
				while (TitlesEnum.MoveNext())
				{
					string title = null;
					string description = null;
					string category = null;
					string mpaa = null;
					string stars = null;
					string year = null;

					int length = 0;

					ProgIdStr = (string)TitlesEnum.Key;
					ProgNameStr = (string)TitlesEnum.Value;

					if (ProgNameStr == "SIGN OFF")
					{
						continue;
					}

					DhtmlResponse = SendGetRequest(new Uri(FetchURLStr+ProgIdStr));
					int i = 0;

					// This inferred duration sets each stop time; the "minutes" figure parsed
					// below only ends the year search.
					int min = getDuration(DhtmlResponse);
					
					ShowBits = DhtmlResponse.Split('\n');

					title = null;
					category = null;
					length = 0;
					mpaa = null;
					stars = null;
					extraRegex = new Regex(titleRegexStr);
					// The for loop's i++ also runs after a match, so the next search starts on the
					// line after the matched one.
					for(;i < ShowBits.Length && title == null;i++) 
					{
						extraMatch = extraRegex.Match(ShowBits[i]);
						if (extraMatch.Success) 
						{
							title = extraMatch.Groups["title"].Value.ToString().Trim();
						}
					}
					
					extraRegex = new Regex(genreRegexStr);
					for(;i < ShowBits.Length && category == null; i++) 
					{
						extraMatch = extraRegex.Match(ShowBits[i]);
						if (extraMatch.Success) 
						{
							category = extraMatch.Groups["category"].Value.ToString();
						}
					}

					extraRegex = new Regex(extraRegexStr);
					for(;i < ShowBits.Length && mpaa == null; i++) 
					{
						extraMatch = extraRegex.Match(ShowBits[i]);
						if (extraMatch.Success) 
						{
							mpaa = extraMatch.Groups["mpaa"].Value.ToString();
							stars = extraMatch.Groups["stars"].Value.ToString();
						}
					}
					
					extraRegex = new Regex(yearRegexStr);
					for(;i < ShowBits.Length && length == 0;i++) 
					{
						extraMatch = extraRegex.Match(ShowBits[i]);
						if (extraMatch.Success) 
						{
							year = extraMatch.Groups["year"].Value.ToString();
							length = Int32.Parse(extraMatch.Groups["length"].Value.ToString());
						}
					}
					
					extraRegex = new Regex(descriptionRegexStr);
					for(;i < ShowBits.Length && description == null;i++) 
					{
						extraMatch = extraRegex.Match(ShowBits[i]);
						if (extraMatch.Success) 
						{
							// The description is the whole line after the one containing "<p>",
							// with carriage returns removed.
							description = ShowBits[++i].Replace("\r","");
						}
					}

					string[] times=null;
					DateTime date = new DateTime();
					// Each pass finds the next "Channel: n" line, then reads date and time lines
					// until a line starting "<br /><br />". Resetting s_monthday at the end of
					// each date lets the inner loop keep going through later dates.
					while(i < ShowBits.Length) 
					{
						string s_monthday = null;
						string s_monthday_year = null;
						string chanid = null;
						extraRegex = new Regex(stationRegexStr);
						for(;i < ShowBits.Length && chanid == null;i++) 
						{
							extraMatch = extraRegex.Match(ShowBits[i]);
							if (extraMatch.Success) 
							{
								chanid = extraMatch.Groups["channel"].Value.ToString();
							}
						}
						
						extraRegex = new Regex(dateRegexStr);
						for(;i < ShowBits.Length && s_monthday==null && !ShowBits[i].StartsWith("<br /><br />"); i++) 
						{
							extraMatch = extraRegex.Match(ShowBits[i]);
							if (extraMatch.Success) 
							{
								s_monthday = extraMatch.Groups["monthday"].Value.ToString();
								if (s_monthday.StartsWith("January"))
								{
									DateTime time = DateTime.Now;
									if (time.Month == 12)
									{
										s_monthday_year = s_monthday + " "+(DateTime.Now.Year + 1);
									}
									else
									{
										s_monthday_year = s_monthday + " "+DateTime.Now.Year;
									}
								}
								else
								{
									s_monthday_year = s_monthday + " "+DateTime.Now.Year;
								}
								date = DateTime.Parse(s_monthday_year);
								i = i + 1;
								if (i < ShowBits.Length-1) 
								{
									// Unlike getDuration, every listed time is used here,
									// including the last one.
									times=ShowBits[i].Split(',');
									for(int j=0; j < times.Length;j++) 
									{
										int[] hourmin = getHourMinute(times[j]);
										DateTime starttime = date.AddHours(hourmin[0]).AddMinutes(hourmin[1]);
										// With a duration of 0 the stop time equals the start
										// time.
										DateTime endtime = starttime.AddMinutes(min);
										// Only writes programmes that have not ended yet
										if (endtime >= DateTime.Now)
										{
											Xmltv.Programme pgm = new Xmltv.Programme();
											// The zone string comes from WiRNSMain and hides the
											// Timezone field; times are written as yyyyMMddHHmmss
											// followed by that string.
											string timezone = WiRNSMain.getMyTimeZoneString();
											pgm.startTime = String.Format("{0:yyyyMMddHHmmss} {1}",starttime,timezone);
											pgm.stopTime = String.Format("{0:yyyyMMddHHmmss} {1}",endtime,timezone);
											// Built the same way as the channelId in Login, so
											// chanid "501" links to the channel created from
											// tuning "501".
											pgm.channelId = String.Format("C{0}{1}.zap2it.com",chanid,"PPV"+chanid);
											pgm.programmeTitle = title;
											pgm.programmeDescription = description;
											pgm.programId = Int32.Parse(ProgIdStr);
											pgm.programmeCategory= category;
											pgm.year = year;										
											
											// A missing rating or star value becomes an empty
											// string, so each programme carries one rating and one
											// star rating. The empty value then also applies to
											// the title's remaining showtimes.
											if (mpaa == null)
											{
												mpaa = "";
											}
											Xmltv.Rating[] ratings = new Xmltv.Rating[1];
											Xmltv.Rating rating = new Xmltv.Rating();
											rating.value = mpaa;
											ratings[0] = rating;
											pgm.rating = ratings;

											if (stars == null)
											{
												stars = "";
											}
											Xmltv.StarRating starrating = new Xmltv.StarRating();
											starrating.value = stars;
											pgm.starrating = starrating;
											DishPrograms.Add(pgm);
										}
									}
								}
								
								s_monthday = null;
								s_monthday_year = null;
							}
						}
					}
				}
				Xmltv.Programme[] tempProgArray = new Xmltv.Programme[DishPrograms.Count];
				DishPrograms.CopyTo(tempProgArray);
				DishPPVListings.Programs = tempProgArray;
			}
			catch (Exception )
			{
				Xmltv.Programme[] tempProgArray = new Xmltv.Programme[DishPrograms.Count];
				DishPrograms.CopyTo(tempProgArray);
				DishPPVListings.Programs = tempProgArray;
			}
			// Any error above is swallowed. In that case the programmes collected so far are
			// still assigned to the listings.
			return true;
		}

		#endregion

		#region Public Functions

		/// <summary>
		/// Constructor - Initializes the data structures quite nicely
		/// </summary>
		public DishParser()
		{
			// DDtmsIDs is not created here, so AddChannelsToDB must run before FetchAllPPVTitles.
			DishCookieContainer		= new CookieContainer();
			DishPPVTMSIDs			= new Hashtable();
			DishPPVListings			= new Xmltv.Listings();
			DishChannels			= new Xmltv.Channel[0];
			DishPrograms			= new Xmltv.Programme[0];
			DishPPVTitles			= new Hashtable();
			DishWeekDayList			= new ArrayList();
		}

		/// <summary>
		/// Method to aid the garbage collector... hopefully.
		/// </summary>
		public void FreeMemory()
		{
			// Replaces the collections with empty ones so that a later FetchListings starts fresh;
			// the timezone is kept. GC.Collect forces an immediate collection.
			DishCookieContainer		= new CookieContainer();
			DishPPVTMSIDs			= new Hashtable();
			DishPPVListings			= new Xmltv.Listings();
			DishChannels			= new Xmltv.Channel[0];
			DishPrograms			= new Xmltv.Programme[0];
			DishPPVTitles			= new Hashtable();
			DishWeekDayList			= new ArrayList();
            GC.Collect();
		}

		/// <summary>
		/// The start method
		/// </summary>
		/// <returns>Xmltv.Listings object with all the data from the DishNetwork PPV site</returns>
		public Xmltv.Listings FetchListings()
		{			
			// Login returns true or throws, so the listings are returned unless an exception
			// escapes. Without FreeMemory between calls, data from earlier runs stays in the
			// collections. AddChannelsToDB must run before FetchAllPPVTitles.
			if(Login())
			{
				AddChannelsToDB();
				WiRNSMain.deQueue();
				FetchAllPPVTitles();
				FetchTitleData();
				return DishPPVListings;
			}
			return null;
		}
		#endregion
	}

	/// <summary>
	/// Holds station ids whose call sign is "PPV" plus three more characters, such as "PPV501", or
	/// exactly "PPVP"; "PPV50" is not included. Contains tests an id against this set.
	/// </summary>
	internal class DishPPVStrip
	{
		#region Instance Variables

		private ArrayList stripList;

		#endregion

		#region Public Functions

		public bool Contains(string toCheck)
		{
			return stripList.Contains(toCheck);
		}

		#endregion

		public DishPPVStrip(WiRNS.DataDirect.DataDirectListings ddListings)
		{
			stripList = new ArrayList();
			for (int i = 0; i < ddListings.xtvdDocument.xtvd.stations.station.Length; i++)
			{
				if ((ddListings.xtvdDocument.xtvd.stations.station[i].callSign.StartsWith("PPV")
					&& ddListings.xtvdDocument.xtvd.stations.station[i].callSign.Length == 6)
					|| (ddListings.xtvdDocument.xtvd.stations.station[i].callSign.StartsWith("PPVP")
					&& ddListings.xtvdDocument.xtvd.stations.station[i].callSign.Length == 4))
				{
					stripList.Add(ddListings.xtvdDocument.xtvd.stations.station[i].id);
				}
			}
		}
	}
}
