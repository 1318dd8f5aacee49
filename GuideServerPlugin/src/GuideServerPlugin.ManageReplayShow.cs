/*
 * Builds the HTML for one recorded show's management page and carries out whichever action that
 * page posts back. ManageReplayShow first turns an '&'-separated key=value request into local
 * fields. For most actions it then reads remote file sizes and, while holding the shared queue
 * lock, reads the show's guide row and its hide state from SQLite. With submit=Submit it
 * dispatches on the action code: download, queue or unqueue a download, delete, send to an ISN,
 * edit form, future-send rule, play link or preserve. Without it, action 4 saves edited details to
 * the show's XML file, and anything else renders the detail page. SetSqlParameters fills the
 * positional '?' parameters that every query here relies on.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using System.Web;
using System.Xml;
using Finisar.SQLite;
using Microsoft.Win32;
using WiRNS.Replay;

namespace WiRNS
{
    public partial class GuideServerPlugin
    {
        /// <summary>
        /// Returns a complete HTML fragment or page in every path, and never a null; requestValues
        /// is the raw form or query text, and localIP says whether the lookup was made from the
        /// server itself.
        /// </summary>
        private string ManageReplayShow(string requestValues, bool localIP)
        {
            // Every field starts as an empty string so that the later Length checks and string
            // concatenations work even when the request or the database never supplies a value.
            string	showID			= "";
            string	replay			= "";
            string	replayIP		= "";
            string	category		= "";
            string	categoryID		= "";
            string	program			= "";
            string	action			= "";
            string	submit			= "";
            string	replayChannelTitle	= "";
            string	channelID		= "";
            string	moreInfo		= "";
						
            string	subtitle		= "";
            string	description		= "";
            
            string	recipientISN		= "";
            
            string	Download		= "";
            string	Update			= "";
            
            string	actors			= "";
            string	guests			= "";
            string	producer		= "";
            string	director		= "";
            string	xmlDate			= "";
            string	tvRating		= "";
            string	MovieRecord		= "";
            string	FileName		= "";
            string	xmlTime			= "";            
            string	ProgramFlag		= "";
            // This is the media type used when neither the request nor the guide file's version
            // check sets one; the version switch further down falls back to this same value for
            // unknown versions.
            string	MPEGtype		= "MPEG_RTV50";
            string	quality			= "";
            string	GOPcount		= "";
            string	tuning			= "";
            string	callSign		= "";
            string	stationName		= "";
            string	tmsID			= "";
            string	Flags			= "";
            string	Suzuki			= "";
            // Holds seconds in most paths, but the edit form posts minutes under this same key, so
            // the save branch multiplies it by 60 again.
            int	durSecs			= 0;
            string	fileSize		= "";
            string	datFilename		= "";
            string	serialnumber		= "";
            string	streaminfo		= "";
            string	rddnscolor		= "";
            string	acolor			= "";
            string	actorLink		= "";
            string	guestLink		= "";
            string	producerLink		= "";
            string	directorLink		= "";
            string	partInfo		= "";
            string	downloadPath		= "";
            // Remote byte sizes of the show's .mpg, .evt and .ndx files; they stay 0 when no
            // replayIP is given, and 0 then feeds the free-space check and the queued total size.
            long mpgsize			= 0;
            long evtsize			= 0;
            long ndxsize			= 0;
            // enuffSpace turns false only when GetAvailPath reports no room, and theDir is set
            // only for action 0, so the download branch uses both only after that check has run.
            bool enuffSpace			= true;
            string theDir			= "";
            System.Text.StringBuilder	xmltext		= new System.Text.StringBuilder();
            RegistryKey regKey;
            // The configuration key has to exist: OpenSubKey returns null for a missing key, and
            // the GetValue calls here and further down would then throw.
            regKey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
            string lastIP = (string)regKey.GetValue("wirnsip", "");
            // Registry values come back as objects; the "false" default makes Convert.ToBoolean
            // yield false when the value is absent.
            bool UseVLC = Convert.ToBoolean(regKey.GetValue("UseVLC","false".ToLower()));
            // Starts true only when a valid IVSMagic address is configured; a RegisterSend field
            // in the request replaces this with the posted checkbox value.
            bool	ivsmOvrige	= false;
            // Cleared when the selected unit's serial is not version 3, and from then on the .evt
            // file is not sized, downloaded or listed.
            bool	doFlags		= true;
            // Set only when the guide row's ISN has 17 characters; it gates the send option, the
            // RDDNS status lookup, the green background and the hide buttons.
            bool	RDDNSLess	= false;
            if( WiRNSMain.IsValidIP(WiRNSMain.config.ivsmIPPort) )
	      ivsmOvrige = true;	      
            //Colors and readyness of hide buttons.
            string	ShowHideButtonState 	= "Hide";
            string	ChannelHideButtonState 	= "Hide";
            string	CategoryHideButtonState = "Hide";
            // The buttons start green with the label Hide; a matching hider row switches each one
            // to red Unhide.
            string	ShowHideButtonColor	= "#66FF33" ;
            string	ChannelHideButtonColor	= "#66FF33" ;
            string	CategoryHideButtonColor	= "#66FF33" ;
            if (requestValues != null)
            {
                string[] kvarray;
                // Each pair is split on '=', and only the first two pieces are used, so a value
                // must be URL-encoded if it holds '='. A pair with no '=' has no value element,
                // and indexing it throws.
                foreach (string kvpairs in requestValues.Split('&')) 
                {
                    kvarray = kvpairs.Split('=');
                    switch (kvarray[0])
                    {
                        case "showID":
                            showID = kvarray[1];
                            break;
                        case "replay":
                            // Only replay and replayIP are URL-decoded here; most other fields
                            // stay raw until the save branch decodes them.
                            replay = HttpUtility.UrlDecode(kvarray[1]);
                            // The name is looked up in the replays table, and a missing entry
                            // sends a null serial to RTVVer.
                            ReplayType tmpReplay = (ReplayType) WiRNSMain.replays[replay];
                            if( WiRNSMain.RTVVer(tmpReplay == null ? null : tmpReplay.serial) != 3 )
			      doFlags = false;
                            break;
                        case "replayIP":
                            replayIP = HttpUtility.UrlDecode(kvarray[1]);
                            break;
                        case "category":
                            category = kvarray[1];
                            break;
                        case "categoryID":
                            categoryID = kvarray[1];
                            break;
                        case "program":
                            // The detail page's own form sends program hex-encoded, and DecodeHex
                            // reverses that encoding.
                            program = WiRNSMain.DecodeHex(kvarray[1]);
                            break;
                        case "action":
                            action = kvarray[1];
                            break;
                        case "submit":
                            submit = kvarray[1];
                            break;
                        case "replayChannelTitle":
                            replayChannelTitle = kvarray[1];
                            break;
                        case "channelID":
                            channelID = kvarray[1];
                            break;
                        case "moreInfo":
                            // moreInfo is HTML-encoded when read because it is appended to the
                            // page verbatim; the database path, however, replaces it with markup
                            // built by the code.
                            moreInfo = HttpUtility.HtmlEncode(WiRNSMain.DecodeHex(kvarray[1]));
                            break;
                        case "subtitle":
                            subtitle = WiRNSMain.DecodeHex(kvarray[1]);
                            break;
                        case "description":
                            description = WiRNSMain.DecodeHex(kvarray[1]);
                            break;
                        case "recipientISN":
                            recipientISN = kvarray[1].Trim();
                            break;
                        case "Download":
                            Download = kvarray[1];
                            break;
                        case "Update":
                            Update = kvarray[1];
                            break;
                        // The edit form posts show, episode and showdesc, and they land in the
                        // same program, subtitle and description fields that the detail path uses.
                        case "show":
                            program = kvarray[1];
                            break;
                        case "episode":
                            subtitle = kvarray[1];
                            break;
                        case "showdesc":
                            description = kvarray[1];
                            break;
                        case "actors":
                            actors = kvarray[1];
                            break;
                        case "guests":
                            guests = kvarray[1];
                            break;
                        case "producer":
                            producer = kvarray[1];
                            break;
                        case "director":
                            director = kvarray[1];
                            break;
                        case "xmlDate":
                            xmlDate = kvarray[1];
                            break;
                        case "tvRating":
                            tvRating = kvarray[1];
                            break;
                        case "MovieRecord":
                            MovieRecord = kvarray[1];
                            break;
                        case "FileName":
                            datFilename = kvarray[1];
                            break;
                        case "xmlTime":
                            xmlTime = kvarray[1];
                            break;
                        case "ProgramFlag":
                            ProgramFlag = kvarray[1];
                            break;
                        case "MPEGtype":
                            MPEGtype = kvarray[1];
                            break;
                        case "quality":
                            quality = kvarray[1];
                            break;
                        case "GOPcount":
                            GOPcount = kvarray[1];
                            break;
                        case "tuning":
                            tuning = kvarray[1];
                            break;
                        case "callSign":
                            callSign = kvarray[1];
                            break;
                        case "stationName":
                            stationName = kvarray[1];
                            break;
                        case "tmsID":
                            tmsID = kvarray[1];
                            break;
                        case "Flags":
                            Flags = kvarray[1];
                            break;
                        case "Suzuki":
                            Suzuki = kvarray[1];
                            break;
		      case "durSecs":
			    // The field has to be numeric; Convert.ToInt32 throws on any other text.
			    durSecs = Convert.ToInt32(kvarray[1]);
			    break;
		      case "RegisterSend":
			   // An unchecked box sends nothing, so ivsmOvrige then keeps the value it got from
			   // the configured address.
			   ivsmOvrige = Convert.ToBoolean(kvarray[1].ToLower());
			   break;
		      case "doFlags":
			    Convert.ToBoolean(kvarray[1]);
			    break;
                    }
                }
                // The comparison is made against the still URL-encoded button text, so "d/l later"
                // posted together with action 1 is handled as action -1, which removes the show
                // from the download queue.
                if( action == "1" && Download == "d%2Fl+later" ) 
		  action = "-1";
		  
	      // The lookups run for the first page view, where the action is empty, and for actions 0,
	      // 1, 3, 5 and 6. Delete, edit, preserve and unqueue work only from the posted fields.
	      if( action != "4" && action != "2" && action != "7" && action != "-1" )
	      {
		  if( replayIP.Length > 0 )
		  {
		      // Each size is fetched from the unit's /Video folder by showID; for example, showID
		      // 1234 asks for /Video/1234.mpg.
		      mpgsize = FileStuff.GetFileSize(("/Video/" + showID + ".mpg"),replayIP);
		      if( doFlags )
			evtsize = FileStuff.GetFileSize(("/Video/" + showID + ".evt"),replayIP);
		      ndxsize = FileStuff.GetFileSize(("/Video/" + showID + ".ndx"),replayIP);
		  }
		  if (action=="0")
		  {
                    // The three sizes are summed as unsigned values to pick a local folder with
                    // room, and a separator is appended so that file names can be added straight
                    // on.
                    theDir=WiRNSMain.GetAvailPath((UInt64) mpgsize + (UInt64) evtsize + (UInt64) ndxsize,replayIP) + WiRNSMain.sep;		      
		    // GetAvailPath reports a shortage inside the returned string rather than by throwing,
		    // so the marker text is searched for.
		    if( theDir.IndexOf("NOT_ENUF_SPACE") >= 0 )
		      enuffSpace = false;                        
                  }
                  // waitForQueue and deQueue bracket every database use in this method; the
                  // finally block below makes sure the queue is released even if a query throws.
                  WiRNSMain.waitForQueue();

                  SQLiteConnection db = null;
                  IDataReader datareader = null;
                  try
                  {
                  db = WiRNSMain.OpenDatabase();
                  SQLiteCommand cmd = db.CreateCommand();
                  // Columns are read back by position, so the select list order must stay in step
                  // with the GetString indexes below. The three tables join on serial number and
                  // category name, and the result is filtered by unit name and showid.
                  cmd.CommandText = "select a.program, a.episode, a.description, a.duration, a.quality, a.channelID, a.actors, a.gueststars, a.producers, a.director, a.serialnumber, b.name, b.isn,a.recordtime,a.duration,a.quality,a.showid,a.channel,a.GOPcount,b.type,a.tuning,a.tmsID,a.callSign,a.stationName,a.tvRating,a.ProgramFlag,a.MovieRecord,a.Flags,a.Suzuki,a.partNumber,a.partTotal,a.category,b.serialnumber,c.categoryID from replayguide as a, replays as b, categories as c where b.name=? AND b.serialnumber=a.serialnumber AND c.serialnumber=a.serialnumber AND a.showid=? AND c.categoryName=a.Category";
                  // The two values bind in order to the two '?' placeholders: replay name first,
                  // showID second.
                  SetSqlParameters(cmd, replay, showID);
                  datareader = cmd.ExecuteReader();
                  // Scalar fields end up holding the last row read, and the link strings are
                  // rebuilt from the start on each row, so a duplicate row only repeats the same
                  // work.
                  while (datareader.Read())
                  {
                      program = sqlUnEscape(datareader.GetString(0));
                      // A NULL episode falls back to the program title; the description further
                      // down does the same.
                      subtitle = datareader.IsDBNull(1)? sqlUnEscape(datareader.GetString(0)) : sqlUnEscape(datareader.GetString(1));
                      // The duration in minutes gets an "m" suffix, for example 30 becomes "30m";
                      // the download paths strip that character again and multiply by 60.
                      fileSize = datareader.GetString(3) + "m";
                      quality = datareader.GetString(4);
                      category = datareader.GetString(31);
                      categoryID = datareader.GetString(33);
                      channelID = datareader.GetString(5);
                      replay = datareader.GetString(11);
                      serialnumber = datareader.GetString(32);
                      showID = datareader.GetString(16);
                      replayChannelTitle = sqlUnEscape(datareader.GetString(17));
                      GOPcount = datareader.GetString(18);
                      tuning = datareader.GetString(20);
                      tmsID = datareader.GetString(21);
                      callSign = datareader.GetString(22);

                      stationName = sqlUnEscape(datareader.GetString(23));
                      tvRating = datareader.GetString(24);
                      ProgramFlag = datareader.IsDBNull(25)? "":sqlUnEscape(datareader.GetString(25));
                      MovieRecord =  datareader.IsDBNull(26)? "":sqlUnEscape(datareader.GetString(26));
                      Flags = datareader.IsDBNull(27)? "":sqlUnEscape(datareader.GetString(27));
                      Suzuki = datareader.IsDBNull(28)? "":sqlUnEscape(datareader.GetString(28));
                      // In away mode, description, credits and ratings are not read, so those
                      // fields keep their request values and the extra-info block stays empty.
                      if(!WiRNSMain.config.awayMode)
		      {
			  description = datareader.IsDBNull(2)? sqlUnEscape(datareader.GetString(0)) : sqlUnEscape(datareader.GetString(2));
			  actors = datareader.IsDBNull(6)? "" : sqlUnEscape(datareader.GetString(6));
			  guests = datareader.IsDBNull(7)? "" : sqlUnEscape(datareader.GetString(7));
			  producer = datareader.IsDBNull(8)? "" : sqlUnEscape(datareader.GetString(8));
			  director = datareader.IsDBNull(9)? "" : sqlUnEscape(datareader.GetString(9));
			  
			  string mpaaRating,subyearTitle,subratingTitle;
			  mpaaRating=	subyearTitle=	subratingTitle="";
			  // Bit 5 of Flags means the movie record is decoded; for example, Flags 32 shifted
			  // right by 5 is 1, which passes the test.
			  if (Flags.Length > 0 && ((Convert.ToInt64(Flags)>>5)&0x01)==1)
			  {
			      long realrating=0;
			      try
			      {
				realrating=Convert.ToInt64(MovieRecord);
			      }
			      catch {}
			      // The 64-bit record is split into 16-bit words: the top one is the MPAA code,
			      // bits 32 to 47 the star value and bits 16 to 31 the year. A value that does not
			      // parse leaves all three at 0.
			      int HWordRating = (int) (realrating >> 48);
			      int LWordRating1 = (int) ((realrating >> 32) & 0xFFFF);
			      int LWordRating2 = (int) ((realrating >> 16) & 0xFFFF);
			      mpaaRating = WiRNSMain.GetMpaaRatings(HWordRating);
			      // Each 2 remaining in the star count adds a '*', and a leftover of 1 adds '+'.
			      // For example, 35 gives 7, the loop runs through 7, 5 and 3 adding "***", and
			      // the remaining 1 adds "+" to make "***+".
			      int iStarMax = LWordRating1 / 5;

			      for (; iStarMax > 1; iStarMax -= 2)
			      {
				  subratingTitle = subratingTitle + "*";
			      }
			      if (iStarMax > 0)
			      {
				  subratingTitle = subratingTitle + "+";
			      }
			      if (LWordRating2 > 0)
			      {
				  subyearTitle = LWordRating2.ToString();
			      }
			  }
			  // Lines are added only for values that exist; the year needs more than three
			  // characters, so a zero year, which stays empty, is never shown.
			  moreInfo=((subyearTitle.Length>3)? 
					    "<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Year: </B>" + subyearTitle + "</FONT><BR>\n":"")
					  + ((tvRating.Length>0)? 
					    "<FONT FACE=\"Verdana\" SIZE=\"1\"><B>TV Rating: </B>" + tvRating + "</FONT><BR>\n":"")
					  + ((mpaaRating.Length>0)? 
					    "<FONT FACE=\"Verdana\" SIZE=\"1\"><B>MPAA Rating: </B>" + mpaaRating + "</FONT><BR>\n":"")
					  + ((subratingTitle.Length>0)? 
					    "<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Star Rating: </B>" + subratingTitle + "</FONT><BR>\n":"");
		      }
                      // Seventeen characters is the length of the xxxxx-xxxxx-xxxxx ISN form that
                      // the page uses as a placeholder.
                      if (datareader.GetString(12).Length == 17)
                      {
                          RDDNSLess = true;
                      }
                      DateTime dt2 = Convert.ToDateTime(datareader.GetString(13));
                      string unixdate = Convert.ToString(WiRNSMain.UnixTime(dt2.ToUniversalTime()));
                      // A partTotal above zero adds text such as " (Part 2 of 3)" after the
                      // episode on the page.
                      if(datareader.GetInt32(30) > 0)
			partInfo = " (Part " + datareader.GetInt32(29) + " of " + datareader.GetInt32(30) + ")";
                      // The guide file is found from the guide row's serial number, and its
                      // version picks the media type: 1, 2 and 3 map to the RTV43, RTV45 and RTV50
                      // types, and any other value maps to RTV50.
                      string XMLguidePath = WiRNSMain.GetGuidePathName(datareader.GetString(10));
                      if (File.Exists(XMLguidePath))
                      {
                        int iRTVVer = ReplayType.CheckVersion(XMLguidePath);
                        switch (iRTVVer)
                        {
                          case 1:
				    MPEGtype="MPEG_RTV43";
                            break;
                          case 2:
				    MPEGtype="MPEG_RTV45";
                            break;
                          case 3:
				    MPEGtype="MPEG_RTV50";
                            break;
                          default:
				    MPEGtype="MPEG_RTV50";
                            break;
                        }
                      }
                      // The time and date strings use the local record time, in the HH:mm and
                      // yyyy/MM/dd formats that the show XML and the download table take.
                      xmlTime = String.Format("{0:HH:mm}", dt2);
                      xmlDate = String.Format("{0:yyyy/MM/dd}", dt2);
                      // The primary RDDNS servers are tried first and the backup set second, each
                      // with a 5000 ms timeout. streaminfo is then replaced by a status sentence,
                      // and the shared status fields are stamped with the current time.
                      if (WiRNSMain.CynerexSender)
                      {
                          if (RDDNSLess)
                          {
                              streaminfo = RDDNS.RDDNSLookup2(datareader.GetString(12),false,WiRNSMain.config.rddns_production,5000);
                              if (streaminfo != null)
                              {
                                  rddnscolor = "up";
                                  streaminfo = "ReplayTV RDDNS servers are up";
                                  WiRNSMain.lastRDDNSstatus = WiRNSMain.UnixTime(DateTime.Now);
                                  WiRNSMain.currentRDDNSStatus = rddnscolor;
                              }
                              else
                              {
                                  streaminfo = RDDNS.RDDNSLookup2(datareader.GetString(12),false,WiRNSMain.config.rddns_rns,5000);
                                  if (streaminfo != null)
                                  {
                                      rddnscolor = "up";
                                      streaminfo = "ReplayTV RDDNS servers are down, backup servers are up";
                                      WiRNSMain.lastRDDNSstatus = WiRNSMain.UnixTime(DateTime.Now);
                                      WiRNSMain.currentRDDNSStatus = rddnscolor;
                                  }
                                  else
                                  {
                                      rddnscolor = "down";
                                      streaminfo = "Please check for RDDNS/IVS problems";
                                      WiRNSMain.lastRDDNSstatus = WiRNSMain.UnixTime(DateTime.Now);
                                      WiRNSMain.currentRDDNSStatus = rddnscolor;
                                  }
                              }
                              // The status word, up or down, picks which thumbs image the page
                              // shows.
                              acolor = "<IMG SRC=\"/img/guideimage/?color=thumbs&type=" + rddnscolor + "\">";
                          }

                      }
                      // Names are split on commas. Each name is URL-encoded inside the search link
                      // and HTML-encoded as the visible text, and the names are joined with ", ".
                      // Values of one character or less are skipped.
                      if (actors.Length > 1)
                      {
                          string[] strArray = actors.Split(new char[]{','});
		          actorLink = "";
                          for (int i = 0; i < strArray.Length; i++)
                          {
			      actorLink +=	  "<A HREF=\"http://www.imdb.com/find?s=nm&q="
				          + HttpUtility.UrlEncode(strArray[i].Trim())
				          + "\" target=\"_blank\">"
				          + HttpUtility.HtmlEncode(strArray[i].Trim()) + "</A>";
                              if (i < (strArray.Length - 1))
                              {
                                  actorLink+= ", ";
                              }
                          }
                          actorLink="\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Actor(s): </B>" + actorLink  + "</FONT><BR>\n";
                      }
                      if (guests.Length > 1)
                      {
                          string[] strArray = guests.Split(new char[]{','});
		          guestLink = "";
                          for (int i = 0; i < strArray.Length; i++)
                          {
			      guestLink +=	  "<A HREF=\"http://www.imdb.com/find?s=nm&q="
				          + HttpUtility.UrlEncode(strArray[i].Trim())
				          + "\" target=\"_blank\">"
				          + HttpUtility.HtmlEncode(strArray[i].Trim())+ "</A>";
                              if (i < (strArray.Length - 1))
                              {
                                  guestLink += ", ";
                              }
                          }
                          guestLink="\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Guest(s): </B>" + guestLink  + "</FONT><BR>\n";
                      }
                      // Producer and director are shown as one encoded string each, without any
                      // splitting into separate links.
                      if (producer.Length > 1)
                      {
                          producerLink = "\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Producer(s): </B>" + HttpUtility.HtmlEncode(producer)  + "</FONT><BR>\n";
                      }
                      if (director.Length > 1)
                      {
                          directorLink = "\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Director(s): </B>" + HttpUtility.HtmlEncode(director)  + "</FONT><BR>\n";
                      }
                  }
                  // Each hider query looks up one id type for this unit's serial; any row found
                  // flips that button to Unhide. The reader is closed before the command text
                  // changes because the command is reused.
                  datareader.Close();
                  cmd.CommandText = "SELECT type from PoopliHider where serialnumber=? AND id=? AND type='showID'";
                  SetSqlParameters(cmd, serialnumber, showID);
                  datareader = cmd.ExecuteReader();
                  if (datareader.Read())
                  {
                      ShowHideButtonState = "Unhide";
                      ShowHideButtonColor = "#FF0000";
                  }
                  datareader.Close();
                  cmd.CommandText = "SELECT type from PoopliHider where serialnumber=? AND id=? AND type='channelID'";
                  SetSqlParameters(cmd, serialnumber, channelID);
                  datareader = cmd.ExecuteReader();
                  if (datareader.Read())
                  {
                      ChannelHideButtonState = "Unhide";
                      ChannelHideButtonColor = "#FF0000";
                  }
                  datareader.Close();
                  cmd.CommandText = "SELECT type from PoopliHider where serialnumber=? AND id=? AND type='categoryID'";
                  SetSqlParameters(cmd, serialnumber, categoryID);
                  datareader = cmd.ExecuteReader();
                  if (datareader.Read())
                  {
                      CategoryHideButtonState = "Unhide";
                      CategoryHideButtonColor = "#FF0000";
                  }
                  }
                  finally
                  {
                      // The reader and connection are closed and the queue is released whether or
                      // not a query failed, so later calls to waitForQueue do not block.
                      if (datareader != null)
                          datareader.Close();
                      if (db != null)
                          db.Close();
                      WiRNSMain.deQueue();
                  }
                  // The local base file name is "program - subtitle", or the program alone when
                  // there is no subtitle, passed through FixupFilename.
                  if(subtitle.Length > 0)
                      datFilename = WiRNSMain.FixupFilename(program + " - " + subtitle);
                  else
                      datFilename = WiRNSMain.FixupFilename(program);
              }
            }
            // Only the detail page's Submit button sends submit=Submit; the edit form posts an
            // update button instead, so its post goes to the save branch further down.
            if (submit == "Submit")
            {
                  if (action == "0")
                  {
		      if (enuffSpace)
		      {
			  downloadPath = theDir + datFilename + ".xml";
			  // This relies on fileSize having been filled from the guide row in the "Nm" form;
			  // "45m" becomes 45 and then 2700 seconds.
			  durSecs = Convert.ToInt32(fileSize.Remove(fileSize.Length - 1, 1)) * 60;
			  // If the name is taken, _1, _2 and so on are tried until no .xml with that name
			  // exists; for example, with Show.xml and Show_1.xml present, the name becomes
			  // Show_2.
			  if (File.Exists(downloadPath))
			  {
			      int number = 1;
			      while (true)
			      {
				  if (!File.Exists(theDir + datFilename + "_" + number + ".xml"))
				  {
				      datFilename = datFilename + "_" + number;
				      downloadPath = theDir + datFilename + ".xml";
				      break;
				  }
				  number++;
			      }
			  }
			  // Any leftover .ndx, .evt or .mpg with the chosen base name is removed so that the
			  // new download does not mix with old files.
			  if (File.Exists(downloadPath))
			  {
			      File.Delete(downloadPath);
			  }
			  if (File.Exists(theDir + datFilename + ".ndx"))
			  {
			      File.Delete(theDir + datFilename + ".ndx");
			  }
			  if (File.Exists(theDir + datFilename + ".evt"))
			  {
			      File.Delete(theDir + datFilename + ".evt");
			  }
			  if (File.Exists(theDir + datFilename + ".mpg"))
			  {
			      File.Delete(theDir + datFilename + ".mpg");
			  }
			  // The index and event files are downloaded in the calling thread. The large .mpg is
			  // handed to a background thread along with its expected size, which feeds the
			  // progress shown in the status area.
			  fileStuff = new FileStuff(("/Video/" + showID + ".ndx"),replayIP,(theDir + datFilename + ".ndx"));
			  fileStuff.DownLoadFile();
			  if( doFlags )
			  {
			      fileStuff = new FileStuff(("/Video/" + showID + ".evt"),replayIP,(theDir + datFilename + ".evt"));
			      fileStuff.DownLoadFile();
			  }
			  fileStuff = new FileStuff(("/Video/" + showID + ".mpg"),replayIP,(theDir + datFilename + ".mpg"),mpgsize);
			  fileStuff.StartThread();
			  // The show XML goes into a temp subfolder of the target folder rather than next to
			  // the media files.
			  downloadPath = theDir + "\\temp\\" + datFilename + ".xml";
			  WiRNSMain.WriteShowXML(downloadPath, category, program, description, actors, guests, producer, director, channelID, subtitle, xmlDate, tvRating, MovieRecord, datFilename, showID, xmlTime, ProgramFlag, MPEGtype, quality, durSecs, GOPcount, tuning, callSign, stationName, tmsID, Flags, Suzuki, replayChannelTitle);
			  return "<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(program) + " is being downloaded to: " + HttpUtility.HtmlEncode(theDir) + "<BR>Percent completed will appear in status area until finished.</FONT><BR>";
		      }
		      else
			  return "<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">Not enough local disk space to download " + HttpUtility.HtmlEncode(program) + ".</FONT><BR>";
		  }
		  else if(action=="1")
		  {
                      // As in the download branch, this relies on fileSize holding the "Nm" text
                      // read from the guide row.
                      durSecs = Convert.ToInt32(fileSize.Remove(fileSize.Length - 1, 1)) * 60;
                      WiRNSMain.waitForQueue();
                      SQLiteConnection db1 = WiRNSMain.OpenDatabase();
                      SQLiteCommand cmd1 = db1.CreateCommand();
                      try
                      {
                          // The thirty values bind in the table's column order. Text columns are
                          // escaped, and the last three sizes are the .mpg size alone, the total
                          // of all three files and then the channel title.
                          cmd1.CommandText = "INSERT INTO downloadshows VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                          SetSqlParameters(cmd1, replayIP, showID, sqlEscape(datFilename), sqlEscape(category), sqlEscape(program), sqlEscape(description), sqlEscape(actors), sqlEscape(guests), sqlEscape(producer), sqlEscape(director), channelID, sqlEscape(subtitle), xmlDate, tvRating, MovieRecord, xmlTime, ProgramFlag, MPEGtype, quality, Convert.ToString(durSecs), GOPcount, tuning, callSign, sqlEscape(stationName), tmsID, Flags, Suzuki, Convert.ToString(mpgsize), Convert.ToString(mpgsize+evtsize+ndxsize), sqlEscape(replayChannelTitle));
                          cmd1.ExecuteNonQuery();
                          }
                      catch (Exception e)
                      {
			  // A failed insert is only logged, so the reply below still says the show was queued.
			  WiRNSMain.DebugLogger.Log("Download Later: action=" + action + " : " + e.Message);
                      }
                      db1.Close();
	
                      WiRNSMain.deQueue();

                      if(action == "1")
			WiRNSMain.StartDownloadTimer();
                      return "<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(datFilename) + " has been added to the download queue.</FONT><BR>";
                  }
                  else if (action == "-1")
                  {
                      // The queued entry is matched by unit address and showID; failures are
                      // swallowed, and the connection is closed on both paths.
                      WiRNSMain.waitForQueue();
                      SQLiteConnection db14 = WiRNSMain.OpenDatabase();
                      SQLiteCommand cmd14 = db14.CreateCommand();
                      try
                      {
                          cmd14.CommandText = "DELETE FROM downloadshows WHERE replay = ? and showid = ?";
                          SetSqlParameters(cmd14, replayIP, showID);
                          cmd14.ExecuteNonQuery();
                          db14.Close();
                      }
                      catch (Exception)
                      {
                          db14.Close();
                      }
                      WiRNSMain.deQueue();
                      return "<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(datFilename) + " has been removed from the download queue.</FONT><BR>";
                  }
                  else if (action == "2")
                  {
                      // The failure text stays in place unless a delete is confirmed or a removal
                      // request is queued.
                      string theResult = " has NOT been deleted.<BR>Check to see if the show still exists and is not in use.";
                      if (replayIP.Length > 0)
                      {
                          fileStuff = new FileStuff(showID,replayIP,channelID);
                          string delresult = fileStuff.DeleteShow();
                          // Only a reply that begins with "0000" counts as a successful delete; a
                          // null reply or any other prefix keeps the failure text.
                          if( delresult != null && delresult.StartsWith("0000") )
                          {
			      theResult = " has been deleted.<BR>Don't forget to rebuild ToDo/ReplayGuide.";
                              // The loop polls every 0x64 ms, which is 100 ms, until any earlier
                              // DelShowThread has ended, before the D fields are overwritten for
                              // the new run.
                              while ((DelShowThread != null) && DelShowThread.IsAlive)
                              {
                                  Thread.Sleep(0x64);
                              }
                              DshowID = showID;
                              DchannelID = channelID;
                              DreplayIP = replayIP;
                              Dflags = WiRNSMain.config.updateFlags;
                              DeleteShowThread();
                          }
                      }
                      else
                      {
                          // Without an address, the removal is queued as a RemoveReplayShow
                          // request for the unit's serial; this happens only when the unit is
                          // known and has a guide.
                          ReplayType tmpReplay = (ReplayType) WiRNSMain.replays[replay];
                          if( (tmpReplay != null) && WiRNSMain.hasGuide(tmpReplay) )
                          {
			      System.Text.StringBuilder sb		= new System.Text.StringBuilder();
			      sb.Append("<request reqID=\"0\" reqName=\"RemoveReplayShow\"> \n");
			      sb.AppendFormat( "  <params channelID=\"{0}\" showID=\"{1}\" />\n", channelID, showID );
			      sb.Append("</request>\n");
			      AddXact( sb, tmpReplay.serial );
                              theResult = " appended to schedule for next connection.";
                          }
                      }

                      return ("<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(program) + " : " + HttpUtility.HtmlEncode(subtitle) + theResult + "</FONT><BR>");
                  }
                  else if (action == "3")
                  {
		      // localIP is forced true, so the reply shows the full lookup text instead of the
		      // ISN-only version.
		      localIP = true;
                      int sendResult = 1;
                      bool bg_RDDNS_status = true;
                      bool isFromMain = true;
                      string html = "<HTML>";
                      string sendResult_html = " successful";
                      string streaminfo_html = "";
                      string locationinfo = "";
                      string locationinfo_html = "";
                      string resultColor = "#66CC99";
                      string rdddnssvr = WiRNSMain.getIVSProviderHost();
			      
		      //Lookup primary
		      if ( rdddnssvr.Length > 0)
			 streaminfo = RDDNS.RDDNSLookup2(recipientISN, false, rdddnssvr, 60000);
		      else
			 streaminfo = null;

		      //Lookup default
		      if (streaminfo == null || streaminfo.IndexOf("ISN not found") >= 0)
		      {
			 streaminfo = RDDNS.RDDNSLookup2(recipientISN,false,"");
			 if (streaminfo != null)
			     isFromMain = false;   		      
		      }
			
		      //Lookup backup
		      if (streaminfo == null || streaminfo.IndexOf("ISN not found") >= 0)
		      {
			streaminfo = RDDNS.RDDNSLookup2(recipientISN,false,WiRNSMain.config.rddns_rns,5000);
			isFromMain = false;
		      }
			
		      //Lookup auxiliary.
		      if (streaminfo == null || streaminfo.IndexOf("ISN not found") >= 0)
		      {
			 streaminfo = RDDNS.RDDNSLookup2(recipientISN,false,WiRNSMain.config.rddns_production,5000);
			 isFromMain = false;
		      }
		      
                      // A location page is fetched only when the lookup text has an "isn:" entry;
                      // its "Remote Replay Unreachable" text marks the recipient as unreachable.
                      if( streaminfo != null && streaminfo.ToLower().IndexOf("isn:") >= 0 )
                          locationinfo = RDDNSLookup("isn=" + recipientISN + "&Submit=Submit",localIP,false);

                      if( locationinfo==null || locationinfo.IndexOf("Remote Replay Unreachable") >= 0 )
                      {
                          bg_RDDNS_status = false;
                          sendResult = 1;
                      }
                      // A missing lookup result, or one without an ISN entry, fails at once; the
                      // send is tried only when the location page also showed the recipient as
                      // reachable.
                      if (streaminfo == null || streaminfo.ToLower().IndexOf("isn:") < 0)
                      {
                          sendResult_html = " failed";
                          resultColor = "#FF0000";
                      }
                      else if (bg_RDDNS_status)
                      {
                          string[] strArray = new string[6];
			   // The lookup text is split on spaces, and the fourth and sixth tokens are taken as
			   // the recipient's IP and port.
			   strArray = streaminfo.Split(new char[]{' '});
                          string recipientIP = strArray[3];
                          string recipientPort = strArray[5];
                          // A return of 0 from SendShow means success; any other value leaves the
                          // reply marked as failed through the sendResult check below.
                          sendResult = WiRNSMain.SendShow(replay,showID,recipientISN,isFromMain);
                          if (sendResult == 0)
                          {
			      // The offset of 14 skips the 13-character "IVS Nickname:" label and one more
			      // character, and the nickname runs up to the next "</FONT" tag.
			      int istart	= locationinfo.IndexOf("IVS Nickname:") + 14;
			      int iend		= locationinfo.IndexOf("</FONT",istart) - istart;
			      string RecipientNickName = locationinfo.Substring(istart,iend).Trim();
			      // Unless AddISN is set to false in the registry, the nickname and ISN are stored
			      // in the isn table; insert errors are ignored.
			      if( Convert.ToBoolean((string)regKey.GetValue("AddISN","true")) )
                              {
                                  WiRNSMain.waitForQueue();
                                  SQLiteConnection db = WiRNSMain.OpenDatabase();
                                  SQLiteCommand cmd = db.CreateCommand();
                                  try
                                  {
                                      cmd.CommandText = "INSERT INTO isn VALUES (?,?)";
                                      SetSqlParameters(cmd, RecipientNickName, recipientISN);
                                      cmd.ExecuteNonQuery();
                                  }
                                  catch
                                  {
                                  }
                                  db.Close();
                                  WiRNSMain.deQueue();
                              }
			      // A transfer record is kept only for a unit reached by address. It copies the
			      // unit's IP, port, ISN and nickname from the replays table, along with the
			      // recipient's details.
			      if( replayIP.Length > 0 )
			      {
				  IVSxfer	theXfer = new IVSxfer();
				  theXfer.Action	= "Send";
				  theXfer.showid	= Convert.ToInt32(showID);
				  theXfer.ReplayIP	= ((ReplayType) WiRNSMain.replays[replay]).ip;
				  theXfer.RecipientIP	= recipientIP;
				  theXfer.GetIVSxfer();
				  theXfer.showTitle	= program;
				  theXfer.showEpisode	= subtitle;
				  theXfer.showQuality	= quality;
				  theXfer.showDuration	= durSecs / 60;
				  theXfer.MPGSize	= mpgsize;
				  theXfer.ReplayPort	= ((ReplayType) WiRNSMain.replays[replay]).port;
				  theXfer.ReplayISN	= ((ReplayType) WiRNSMain.replays[replay]).isn;
				  theXfer.ReplayNickName = ((ReplayType) WiRNSMain.replays[replay]).ivsNickname;
				  theXfer.RecipientPort = recipientPort;
				  theXfer.RecipientNickName = RecipientNickName;
				  theXfer.RecipientISN =  recipientISN;
				  theXfer.RecipientRealISN = recipientISN;
				  theXfer.Update();
			      }
                          }
                      }
                      else
                      {
                          sendResult_html = " failed";
                          resultColor = "#FF0000";
                      }
                      // The location page HTML is appended without encoding, while the lookup text
                      // itself is HTML-encoded.
                      if (streaminfo != null)
                      {
			  if( !localIP )
			      streaminfo = "ISN: " + recipientISN;
                          locationinfo_html = "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Remote Replay info: <BR>" + HttpUtility.HtmlEncode(streaminfo) + "</FONT><BR>" + locationinfo;
			  if( !localIP )
			      locationinfo_html += "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">** Not revealing IP and Port.  Lookup not performed locally on WiRNS server.</FONT><BR>";
			  
                      }
                      else
                      {
                          locationinfo_html = "";
                      }
                      // sendResult only changes from 1 when SendShow runs, so a failed lookup or
                      // an unreachable recipient also gets the retry advice and the current status
                      // image.
                      if (sendResult == 1)
                      {
                          sendResult_html = " failed";
                          resultColor = "#FF0000";
                          streaminfo_html = "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">If IVS/RDDNS is up, try sending from your ReplayTV.</P>If IVS/RDDNS is down, try again later.</FONT></p>Current RDDNS Status: " + acolor + "<BR>";
                      }
                      // A successful send is registered with the configured IVSMagic host by an
                      // HTTP GET; any error there is ignored.
                      if (sendResult == 0 && ivsmOvrige)
                      {
			  try
			  {
			      HTTPClient.Get("http://" + WiRNSMain.config.ivsmIPPort + "/?page=send_show&register_send=1&show_id="+ showID + "&isn_passed=" + recipientISN + "&replay_ip=" + replayIP);
			  }
			  catch (Exception)
			  {
			  }
                      }              
                      // UpdateSendPending runs after every send attempt, whether it succeeded or
                      // failed.
                      WiRNSMain.UpdateSendPending();
                      
		      html = html + "<body bgcolor=\"" + resultColor + "\">";
                      html = html + "<FONT FACE=\"Verdana\" SIZE=\"2\">Show: " + HttpUtility.HtmlEncode(program) + " - " + HttpUtility.HtmlEncode(subtitle) + " (" + HttpUtility.HtmlEncode(showID) + ") sent from " + ((ReplayType) WiRNSMain.replays[replay]).ivsNickname + 
			  " to " + HttpUtility.HtmlEncode(recipientISN) + sendResult_html + ".</FONT>" + locationinfo_html + streaminfo_html;
                      html = html + "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Remote show sending via WiRNS " + WiRNSMain.wirnsVersion + ".</FONT>";
                      return html;
                  }
                  else if (action == "4")
                  {
                      // The edit form is filled from the show's local XML file; if that file does
                      // not exist, nothing is built and the method falls through to "Done...".
                      FileName = WiRNSMain.GetRealFileName(showID);
                      downloadPath = FileName + ".xml";
                      if (File.Exists(downloadPath))
                      {
                          using (XmlTextReader xtr = new XmlTextReader(downloadPath))
                          {
                              while (xtr.Read())
                              {
                                  if (xtr.NodeType == XmlNodeType.Element)
                                  {
                                      switch (xtr.Name)
                                      {
                                          case "REPLAY_CATEGORY":
                                              category = xtr.GetAttribute("NAME");
                                              break;

                                          case "REPLAY_CHANNEL":
                                              replayChannelTitle = xtr.GetAttribute("NAME");
                                              channelID = xtr.GetAttribute("ID");
                                              break;

                                          case "REPLAY_SHOW":
                                              program = xtr.GetAttribute("TITLE");
                                              subtitle = xtr.GetAttribute("EPISODE");
                                              MPEGtype = xtr.GetAttribute("MEDIA_TYPE");
                                              break;

                                          case "EPISODE_SUMMARY":
                                              description = xtr.ReadElementString("EPISODE_SUMMARY");
                                              break;

                                          case "ACTORS":
                                              actors = xtr.ReadElementString("ACTORS");
                                              break;

                                          case "GUEST_STARS":
                                              guests = xtr.ReadElementString("GUEST_STARS");
                                              break;

                                          case "PRODUCERS":
                                              producer = xtr.ReadElementString("PRODUCERS");
                                              break;

                                          case "DIRECTOR":
                                              director = xtr.ReadElementString("DIRECTOR");
                                              break;

                                          case "RECORDING_INFO":
                                              xmlDate = xtr.GetAttribute("RECORDED_ON");
                                              xmlTime = xtr.GetAttribute("RECORDED_AT");
                                              quality = xtr.GetAttribute("RECORD_QUALITY");
                                              // The quality value "low" is shown as STANDARD in
                                              // the form; the comparison ignores case.
                                              if (quality.ToLower() == "low")
                                              {
                                                  quality = "STANDARD";
                                              }
                                              durSecs = Convert.ToInt32(xtr.GetAttribute("DURATION_IN_SECONDS"));
                                              GOPcount = xtr.GetAttribute("GOP_COUNT");
                                              tuning = xtr.GetAttribute("TV_CHANNEL_NUM");
                                              callSign = xtr.GetAttribute("TV_CHANNEL_STATION_ID");
                                              stationName = xtr.GetAttribute("TV_CHANNEL_STATION_NAME");
                                              tmsID = xtr.GetAttribute("TV_CHANNEL_STATION_TMS");
					      if( xtr.GetAttribute("FLAGS") != null && xtr.GetAttribute("FLAGS").Length > 0 )
						  Flags = xtr.GetAttribute("FLAGS");
					      if( xtr.GetAttribute("SUZUKI") != null )
						  Suzuki = xtr.GetAttribute("SUZUKI");
					      // The size attributes go through Convert.ToInt64, which turns a missing
					      // attribute into 0.
					      mpgsize = Convert.ToInt64(xtr.GetAttribute("MPEGSIZE"));
					      evtsize = Convert.ToInt64(xtr.GetAttribute("EVTSIZE"));
					      ndxsize = Convert.ToInt64(xtr.GetAttribute("NDXSIZE"));
                                              string ndxtime = xtr.GetAttribute("EVENT_TIME");
                                              break;

                                          case "LOCAL_SHOW_INFO":
                                              datFilename = xtr.GetAttribute("BASE_FILENAME");
                                              break;
                                          case "TV_RATINGS":
                                              tvRating = xtr.GetAttribute("TV_RATING");
                                              ProgramFlag = xtr.GetAttribute("PROGRAM_FLAGS");
                                              break;
                                      }
                                  }
                              }
                          }
                          string temp = "<option value=\"MPEG_RTV50\">ReplayTV V5.0 MPEG</option><option value=\"MPEG_RTV45\">ReplayTV V4.5 MPEG</option><option value=\"MPEG_RTV43\">ReplayTV V4.3 MPEG</option></select>";
                          // The option matching the current media type gets SELECTED by plain text
                          // replacement; a type that is not in the list leaves no option marked.
                          string HTML = temp.Replace("option value=\"" + MPEGtype + "\"","option SELECTED=\"selected\" VALUE=\"" + MPEGtype + "\" ");
                          xmltext.Append("<html>\n");
                          xmltext.Append("<title>Edit Show Details: " + HttpUtility.HtmlEncode(WiRNSMain.revertXMLSpecialChar(program)) + " - " + HttpUtility.HtmlEncode(WiRNSMain.revertXMLSpecialChar(subtitle)) + "</title>\n");
                          xmltext.Append("<head><FONT FACE=\"Verdana\" SIZE=\"4\"><B>Edit Show Details:</B> " + HttpUtility.HtmlEncode(program) + " - " + HttpUtility.HtmlEncode(subtitle) + "</FONT><br>\n");
                          xmltext.Append("</head>\n");
                          xmltext.Append("<FONT FACE=\"Verdana\" SIZE=\"2\"><B>Show File Name:</B> " + HttpUtility.HtmlEncode(FileName) + "</FONT><br>\n");
                          xmltext.Append("<body bgcolor=\"#CCCCFF\">\n");
                          string width = "STYLE=\"width: 100%;\"";
                          // The form posts back to this same handler with action 4 and no submit
                          // field, which leads to the save branch.
                          xmltext.Append("\t<FORM ACTION=\"/manage/ManageReplayShow\" METHOD=\"POST\"><TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2 WIDTH=\"100%\">\n");
                          xmltext.Append("\t<TR><TD STYLE=\"width: 10%;\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>Show</B></FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"show\" " + width + " VALUE=\"" + HttpUtility.HtmlEncode(WiRNSMain.revertXMLSpecialChar(program)) + "\"></TD></TR>\n");
                          xmltext.Append("\t<TR><TD STYLE=\"width: 10%;\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>Episode</B></FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"episode\"  " + width + " VALUE=\"" + HttpUtility.HtmlEncode(WiRNSMain.revertXMLSpecialChar(subtitle)) + "\"></TD></TR>\n");
                          xmltext.Append("\t<TR><TD STYLE=\"width: 10%;\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>Description</B></FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"showdesc\"  " + width + " VALUE=\"" + WiRNSMain.revertXMLSpecialChar(description) + "\"></TD></TR>\n");
                          xmltext.Append("\t<TR><TD STYLE=\"width: 10%;\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>Actors</B></FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"actors\"  " + width + " VALUE=\"" + WiRNSMain.revertXMLSpecialChar(actors) + "\"></TD></TR>\n");
                          xmltext.Append("\t<TR><TD STYLE=\"width: 10%;\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>Guest Stars</B></FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"guests\"  " + width + " VALUE=\"" + WiRNSMain.revertXMLSpecialChar(guests) + "\"></TD></TR>\n");
                          xmltext.Append("\t<TR><TD STYLE=\"width: 10%;\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>Producer</B></FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"producer\"  " + width + " VALUE=\"" + WiRNSMain.revertXMLSpecialChar(producer) + "\"></TD></TR>\n");
                          xmltext.Append("\t<TR><TD STYLE=\"width: 10%;\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>Director</B></FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"director\"  " + width + " VALUE=\"" + WiRNSMain.revertXMLSpecialChar(director) + "\"></TD></TR>\n");
                          // The duration is shown in rounded minutes, for example 1790 seconds as
                          // 30, and the save branch multiplies the posted value back by 60 to get
                          // 1800.
                          xmltext.Append("\t<TR><TD STYLE=\"width: 10%;\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>Duration(Mins)</B></FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"durSecs\"  " + width + " VALUE=\"" + Math.Round(durSecs / 60d) + "\"></TD></TR>\n");
                          xmltext.Append("\t<TR><TD STYLE=\"width: 10%;\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>Channel Num</B></FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"tuning\"  " + width + " VALUE=\"" + tuning + "\"></TD></TR>\n");
                          xmltext.Append("\t<TR><TD STYLE=\"width: 10%;\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>Call Sign</B></FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"callSign\"  " + width + " VALUE=\"" + callSign + "\"></TD></TR>\n");
                          xmltext.Append("\t<TR><TD STYLE=\"width: 10%;\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>Category</B></FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"category\"  " + width + " VALUE=\"" + category + "\"></TD></TR>\n");
                          xmltext.Append("\t<TR><TD STYLE=\"width: 10%;\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>Media Type</B></FONT></TD><TD><SELECT NAME=\"MPEGtype\">  " + HTML + "</TD></TR>\n");
                          xmltext.Append("\t</TABLE>\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"action\" VALUE=\"4\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"showID\" VALUE=\"" + HttpUtility.HtmlEncode(showID) + "\">\n");
                          // Hidden fields carry every value that the form does not let the user
                          // edit, so the save branch can rewrite the whole XML from the posted
                          // fields alone.
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"replayChannelTitle\" VALUE=\"" + WiRNSMain.revertXMLSpecialChar(replayChannelTitle) + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"channelID\" VALUE=\"" + HttpUtility.HtmlEncode(channelID) + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"categoryID\" VALUE=\"" + HttpUtility.HtmlEncode(categoryID) + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"xmlDate\" VALUE=\"" + xmlDate + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"tvRating\" VALUE=\"" + tvRating + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"MovieRecord\" VALUE=\"" + MovieRecord + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"FileName\" VALUE=\"" + datFilename + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"xmlTime\" VALUE=\"" + xmlTime + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"ProgramFlag\" VALUE=\"" + ProgramFlag + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"quality\" VALUE=\"" + quality + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"GOPcount\" VALUE=\"" + GOPcount + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"stationName\" VALUE=\"" + stationName + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"tmsID\" VALUE=\"" + tmsID + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"Flags\" VALUE=\"" + Flags  + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"Suzuki\" VALUE=\"" + Suzuki + "\">\n");
                          xmltext.Append("\t\t<INPUT TYPE=\"submit\" NAME=\"update\" VALUE=\"Update\">\n");
                          xmltext.Append("\t</FORM>\n");
                          xmltext.Append("</body>\n");
                          xmltext.Append("</HTML>\n");
                          return xmltext.ToString();
                      }
                  }else if(action=="5")
                  {
		    WiRNSMain.waitForQueue();
		      SQLiteConnection db1 = WiRNSMain.OpenDatabase();
		      SQLiteCommand cmd1 = db1.CreateCommand();
		      try
		      {
			  // The future-send row stores the unit address, channel, an empty third column, the
			  // recipient ISN, the register flag as "true" or "false", and '0'.
			  cmd1.CommandText = "INSERT INTO futuresend VALUES(?,?,'',?,?,'0')";
			  SetSqlParameters(cmd1, replayIP, channelID, recipientISN, ivsmOvrige.ToString().ToLower());
			  cmd1.ExecuteNonQuery();
		      }
		      catch (Exception)
		      {
		      }
		      db1.Close();
		      WiRNSMain.deQueue();
		      return  "<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">New shows from " + 
			      HttpUtility.HtmlEncode(channelID) + 
			      " will be sent to " + 
			      HttpUtility.HtmlEncode(recipientISN) + "" +
			      " after they are recorded.</FONT><BR>";
                  }else if(action == "6" )
                  {
		      // With UseVLC set, the play link adds an Access=stream parameter.
		      string access = "";
		      if( UseVLC )
			  access="&Access=stream";
		      return "<HTML><FONT FACE=\"Verdana\" SIZE=\""
					  + "2" + "\">Click <A HREF=\"/replayShow.mpg?ReplayIP="
					  + HttpUtility.HtmlEncode(replayIP) + "&Show=" + HttpUtility.HtmlEncode(showID) +
					  access + "\" >HERE</A> to play.</FONT><BR>";
                  }
		  else if (action == "7")
                  {
		      // Preserve works like queued removal: it adds a PreserveReplayShow request for the
		      // unit's serial, but only when the unit is known and has a guide.
		      string theresult = " has NOT been preserved.";
                      ReplayType tmpReplay = (ReplayType) WiRNSMain.replays[replay];
                      if( (tmpReplay != null) && WiRNSMain.hasGuide(tmpReplay) )
                      {
			  System.Text.StringBuilder sb		= new System.Text.StringBuilder();
			  sb.Append("<request reqID=\"0\" reqName=\"PreserveReplayShow\"> \n");
			  sb.AppendFormat( "  <params channelID=\"{0}\" showID=\"{1}\" />\n", channelID, showID );
			  sb.Append("</request>\n");
			  AddXact( sb, tmpReplay.serial );
			  theresult = " appended to schedule for next connection.";
                      }

                      return ("<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(program) + " : " + HttpUtility.HtmlEncode(subtitle) + theresult + "</FONT><BR>");
		  }
                  return "<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">Done...</FONT><BR>";
            }
            // The edited values arrive still URL-encoded, so each one is decoded as it is written.
            if (action == "4")
            {
		xmltext.Append("<html>\n");
		xmltext.Append("<head>\n");
		xmltext.Append("<title>Edit Show Details: " + HttpUtility.HtmlEncode(program) + " - " + HttpUtility.HtmlEncode(subtitle) + "</title>\n");
		xmltext.Append("</head>\n");
		xmltext.Append("<body bgcolor=\"#CCCCFF\">\n");
		// A .bak copy is made before the original is deleted, and any older .bak is removed first
		// because File.Copy will not overwrite an existing file.
		FileName = WiRNSMain.GetRealFileName(showID) + ".xml";
		string sourceFile = FileName + ".bak";
		if( File.Exists( sourceFile ) )
		    File.Delete( sourceFile );
		File.Copy( FileName, sourceFile );
		try 
		{
		    File.Delete( FileName );
		    WiRNSMain.WriteShowXML( FileName, HttpUtility.UrlDecode(category)
			, HttpUtility.UrlDecode(program) , HttpUtility.UrlDecode(description) , HttpUtility.UrlDecode(actors)
			, HttpUtility.UrlDecode(guests) , HttpUtility.UrlDecode(producer) , HttpUtility.UrlDecode(director) , HttpUtility.UrlDecode(channelID)
			, HttpUtility.UrlDecode(subtitle)
			, HttpUtility.UrlDecode(xmlDate) , HttpUtility.UrlDecode(tvRating) , HttpUtility.UrlDecode(MovieRecord), HttpUtility.UrlDecode(datFilename)
			, HttpUtility.UrlDecode(showID) , HttpUtility.UrlDecode(xmlTime)
			, HttpUtility.UrlDecode(ProgramFlag), HttpUtility.UrlDecode(MPEGtype)
			, HttpUtility.UrlDecode(quality), (durSecs*60), HttpUtility.UrlDecode(GOPcount)
			, HttpUtility.UrlDecode(tuning), HttpUtility.UrlDecode(callSign), HttpUtility.UrlDecode(stationName)
			, HttpUtility.UrlDecode(tmsID), HttpUtility.UrlDecode(Flags), HttpUtility.UrlDecode(Suzuki)
			, HttpUtility.UrlDecode(replayChannelTitle) );

		    // RefreshWiRNS runs only after the XML has been written without error.
		    WiRNSMain.RefreshWiRNS();
		    xmltext.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">Details saved.</FONT><BR>");
		} catch {
		    // Any failure while deleting or rewriting copies the backup back in place, so the
		    // original details are kept.
		    File.Copy(sourceFile, FileName);
		    xmltext.Append("<FONT FACE=\"Verdana\" SIZE=\"3\">Update Failed.  No changes saved.</FONT><BR>");
		}
		if( File.Exists( sourceFile ) )
		    File.Delete( sourceFile );
            }
	    else
            {
		// The page background turns green only when the sender feature is on and the show's unit
		// has a 17-character ISN.
		string hidingShowbgColor	= "#e0e0e0";
		if (WiRNSMain.CynerexSender)
		{
		    if (RDDNSLess)
		    {
			hidingShowbgColor	= "#66CC99";
		    }
		}
		// Each hide form posts the id, this unit's serial and the id type to UpdateHider.
		string manageShowForm	= "<FORM ACTION=\"/manage/UpdateHider\" METHOD=\"POST\" STYLE=\"display:inline\"><INPUT TYPE=\"HIDDEN\" NAME=\"id\"    VALUE=\"" + HttpUtility.HtmlEncode(showID) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"serialnumber\"    VALUE=\"" + HttpUtility.HtmlEncode(serialnumber) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"type\"    VALUE=\"showID\">";
		string manageChannelForm	= "<FORM ACTION=\"/manage/UpdateHider\" METHOD=\"POST\" STYLE=\"display:inline\"><INPUT TYPE=\"HIDDEN\" NAME=\"id\"    VALUE=\"" + HttpUtility.HtmlEncode(channelID) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"serialnumber\"    VALUE=\"" + HttpUtility.HtmlEncode(serialnumber) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"type\"    VALUE=\"channelID\">";
		string manageCategoryForm	= "<FORM ACTION=\"/manage/UpdateHider\" METHOD=\"POST\" STYLE=\"display:inline\"><INPUT TYPE=\"HIDDEN\" NAME=\"id\"    VALUE=\"" + HttpUtility.HtmlEncode(categoryID) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"serialnumber\"    VALUE=\"" + HttpUtility.HtmlEncode(serialnumber) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"type\"    VALUE=\"categoryID\">";
		xmltext.Append("<html>\n");
		xmltext.Append("<head>\n");
		xmltext.Append("<title>" + HttpUtility.HtmlEncode(program) + " - " + HttpUtility.HtmlEncode(subtitle) + "</title>\n");
		xmltext.Append("</head>\n");
		xmltext.Append("<div id=\"content\">\n");
		xmltext.Append("<body bgcolor=" + hidingShowbgColor + ">\n");
		// The script flips a button between Hide and Unhide, and between green and red, when it is
		// clicked, before the form posts.
		xmltext.Append("<SCRIPT LANGUAGE=\"JavaScript\">function setState(button) {var btext=button.value;\nvar newv='Hide';\nvar newc='#66FF33';\nswitch(btext){\ncase 'Hide': \nnewv='Unhide';newc='#FF0000';break; \ncase 'Unhide': \nnewv='Hide';break;} \nbutton.value=newv; button.style.background=newc;}\n</script>\n");
		xmltext.Append("\t<FONT FACE=\"Verdana\" SIZE=\"4\"><B>Show:        </B><A HREF=\"http://www.imdb.com/find?s=tt&q=" + HttpUtility.UrlEncode(program) + "\" target=\"_blank\">" + HttpUtility.HtmlEncode(program)  + "</A></FONT><BR>\n");
		xmltext.Append("\t<FONT FACE=\"Verdana\" SIZE=\"2\"><B>Episode:     </B><A HREF=\"http://www.imdb.com/find?s=ep&q=" + HttpUtility.UrlEncode(subtitle) + "\" target=\"_blank\">" + HttpUtility.HtmlEncode(subtitle) + partInfo + "</A></FONT><BR>\n");
		string repeatFlag="";
		try
		{
		    // Bit 2 of Flags adds "(Repeat)" after the description, separated by a space when
		    // there is a description; empty or non-numeric Flags are caught and show nothing.
		    if (((Convert.ToInt64(Flags)>>2)&0x01)==1)
		    {
			if(description.Length>0)
			    repeatFlag += " ";
			repeatFlag += "(Repeat)";
		    }
		} 
		catch {}
		xmltext.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Description: </B>" + HttpUtility.HtmlEncode(description) + repeatFlag  + "</FONT><BR>\n");
		if (moreInfo.Length > 1)
		{
		    xmltext.Append(moreInfo);
		}
		xmltext.Append(actorLink);
		xmltext.Append(guestLink);
		xmltext.Append(producerLink);
		xmltext.Append(directorLink);
		xmltext.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Duration:    </B>" + fileSize + "</FONT><BR>\n");
		xmltext.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Quality:     </B>" + quality.ToLower() + "</FONT><BR>\n");
		if (replayIP.Length > 0)
		{
		    // Sizes are shown with integer division, for example 1,610,612,736 bytes as 1536MB.
		    xmltext.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\">" + HttpUtility.HtmlEncode(showID) + ".mpg:   " + mpgsize/1024/1024 + "MB</FONT><BR>\n");
                    xmltext.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\">" + HttpUtility.HtmlEncode(showID) + ".ndx:   " + ndxsize/1024 + "KB</FONT><BR>\n");
		    if( doFlags )
                      xmltext.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\">" + HttpUtility.HtmlEncode(showID) + ".evt:   " + evtsize/1024 + "KB</FONT><BR>\n");
		}
		xmltext.Append("\t<FORM ACTION=\"/manage/ManageReplayShow\" METHOD=\"POST\">\n");
                // Titles longer than 0x7f, or 127, characters are cut to 124 characters plus "..."
                // before hex encoding; a 200-character title becomes 127 characters.
                xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"program\" VALUE=\"" + WiRNSMain.EncodeHex((program.Length > 0x7f) ? program.Substring(0, 0x7c) + "..." : program) + "\">\n");
		xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"showID\" VALUE=\"" + HttpUtility.HtmlEncode(showID) + "\">\n");
		xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"replayIP\" VALUE=\"" + HttpUtility.HtmlEncode(replayIP) + "\">\n");
		xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"channelID\" VALUE=\"" + HttpUtility.HtmlEncode(channelID) + "\">\n");
		xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"categoryID\" VALUE=\"" + HttpUtility.HtmlEncode(categoryID) + "\">\n");
		xmltext.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"replay\" VALUE=\"" + HttpUtility.HtmlEncode(replay) + "\">\n");
		xmltext.Append("\t\t<FONT FACE=\"Verdana\" SIZE=\"1\"></FONT><SELECT NAME=\"action\">\n");
		// Download options appear only for a unit other than the server itself, and immediate
		// download is hidden while another download is running.
		if (replayIP.Length > 0 && replayIP != WiRNSMain.config.wirnsip)
		{
		    if (!WiRNSMain.isDownloading)
		    {
			xmltext.Append("\t\t\t<OPTION VALUE=\"0\">Download");
		    }
		    xmltext.Append("\t\t\t<OPTION VALUE=\"1\">Download Later");
		}
		// Delete is offered for remote units, and for the server's own shows unless
		// LocalShowsReadOnly is set to true.
		if (replayIP != WiRNSMain.config.wirnsip || !Convert.ToBoolean((string)regKey.GetValue("LocalShowsReadOnly","false")))
		{
		    xmltext.Append("\t\t\t<OPTION VALUE=\"2\">Delete");
		}
		if (WiRNSMain.CynerexSender)
		{
		    if (RDDNSLess)
		    {
			xmltext.Append("\t\t\t<OPTION VALUE=\"3\" selected>Send Show");
		    }
		}
		if (replayIP == WiRNSMain.config.wirnsip)
		{
		    xmltext.Append("\t\t\t<OPTION VALUE=\"4\">Edit Show Details");
		}
                if (replayIP.Length > 0 && !WiRNSMain.config.awayMode && Convert.ToBoolean(regKey.GetValue("DoStreaming", "true".ToLower())))
		{
		    xmltext.Append("\t\t\t<OPTION VALUE=\"6\">Play Show");
		}
			  
                 // Preserve is offered only when the unit's type is below 4998 or it is remote,
                 // and the show's channel is found in its guide with a channel type other than 3.
                 ReplayType tmpReplay = (ReplayType) WiRNSMain.replays[replay];
                 if( tmpReplay != null )
                 {
		     if( tmpReplay.rtvtype < 4998 || tmpReplay.RemoteReplay)
		     {
			 int ichannelID = Convert.ToInt32(channelID);
			 for(int i=0; i<tmpReplay.guideEntries.Count; i++)
			 {
			    ReplayGuideEntry tmpEntry = (ReplayGuideEntry) tmpReplay.guideEntries[i];
			    if( tmpEntry.channelID == ichannelID )
			    {
				if( tmpEntry.channelType == 3 )
				    break;
				xmltext.Append("\t\t\t<OPTION VALUE=\"7\">Preserve");
				break;
			    }
			 }
		     }   
		 }
		xmltext.Append("\t\t</SELECT>\n");

		if (WiRNSMain.CynerexSender)
		{
		    if (RDDNSLess)
		    {
			// The ISN box starts with the xxxxx-xxxxx-xxxxx placeholder, followed by the list from
			// isnList.
			xmltext.Append("\t\t<FONT FACE=\"Verdana\" SIZE=\"1\"></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"recipientISN\" VALUE=\"xxxxx-xxxxx-xxxxx\"> Recipient ISN" + WiRNSMain.isnList(7) + "<BR>");
			if(WiRNSMain.IsValidIP(WiRNSMain.config.ivsmIPPort))
			{
			    string okayToOverridge = "";
			    if(ivsmOvrige)
				okayToOverridge = "CHECKED";
			    xmltext.Append("<BR><TD><TR><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Register this send with IVSMagic:</b></FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"RegisterSend\" " + okayToOverridge + " VALUE=\"TRUE\"></TD><BR>");
			}
			// The status line shows the image chosen earlier and the time of the last RDDNS check.
			xmltext.Append("<BR>RDDNS Status: " + acolor + " (" + WiRNSMain.MakeTime(WiRNSMain.lastRDDNSstatus).ToString("G",WiRNSMain.dtf) + ")</FONT></P>");
			xmltext.Append("\t\t<FONT FACE=\"Verdana\" SIZE=\"1\"></TD><TD>RDDNS returned the following for: <B>" + HttpUtility.HtmlEncode(replay) + "</B><BR>" + streaminfo + "</FONT></P>");
		    }
		}
		xmltext.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\">Press Submit only ONCE.</FONT></P>\n");
		xmltext.Append("\t<INPUT TYPE=\"TEXT\" NAME=\"yes\" STYLE=\"visibility:hidden;display:none;\">");
		xmltext.Append("\t\t<INPUT TYPE=\"submit\" NAME=\"submit\" VALUE=\"Submit\">\n");
		xmltext.Append("\t</FORM>\n");
		if (WiRNSMain.CynerexSender)
		{
		    if (RDDNSLess)
		    {
			// The three hide buttons sit in their own forms after the main form, so pressing one
			// does not submit the action form.
			xmltext.Append("\t\t" + manageShowForm
			    + " <INPUT TYPE=\"SUBMIT\" NAME=\"action\" VALUE=\"" + ShowHideButtonState
			    + "\" onclick=\"setState(this)\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px; background-color:"
			    + ShowHideButtonColor + "\"\">\n\t</FORM> this show: <i>" + HttpUtility.HtmlEncode(program) + "</i>\n<BR>");
			xmltext.Append("\t\t" + manageChannelForm
			    + " <INPUT TYPE=\"SUBMIT\" NAME=\"action\" VALUE=\"" + ChannelHideButtonState
			    + "\" onclick=\"setState(this)\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px; background-color:"
			    + ChannelHideButtonColor + "\">\n\t</FORM> this ReplayChannel: <i>" + HttpUtility.HtmlEncode(replayChannelTitle)
			    + "</i>\n<BR>");
			xmltext.Append("\t\t" + manageCategoryForm
			    + " <INPUT TYPE=\"SUBMIT\" NAME=\"action\" VALUE=\"" + CategoryHideButtonState
			    + "\" onclick=\"setState(this)\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px; background-color:"
			    + CategoryHideButtonColor + "\">\n\t</FORM> this Category: <i>" + HttpUtility.HtmlEncode(category) + "</i>\n");
		    }
		}
		xmltext.Append("</body>\n");
		xmltext.Append("</div>\n");
		// The window is set to a starting size and then fitted to the content's size plus a
		// margin.
		xmltext.Append("\t<script LANGUAGE=javascript>\n");
		xmltext.Append("\t\tvar content = document.getElementById(\"content\");\n");
		xmltext.Append("\t\twindow.resizeTo(530, 390);\n");
		xmltext.Append("\t\twindow.resizeTo(content.offsetWidth + 30, content.offsetHeight + 70);\n");
		xmltext.Append("\t</script>\n");
		xmltext.Append("</HTML>\n");
            }
            return xmltext.ToString();
        }

        /// <summary>
        /// Replaces the command's parameters with the given values, bound in order to its '?'
        /// placeholders, so the number and order of values must match the SQL text.
        /// </summary>
        private static void SetSqlParameters(IDbCommand command, params string[] values)
        {
            command.Parameters.Clear();
            foreach (string value in values)
            {
                IDbDataParameter parameter = command.CreateParameter();
                // A null value is stored as an empty string.
                parameter.Value = (value == null) ? "" : value;
                command.Parameters.Add(parameter);
            }
        }
    }
}
