/*
 * Handles one management-page request and returns the text to send back, either a short action
 * result or a full HTML status page. With a query string, it parses name=value pairs and performs
 * transfer actions: delete, pause, resume, deny, allow or cancel on transfer rows and in-progress
 * receives; cancelling or starting receives; and sending a show after several host lookups.
 * Without one, it builds a page with a table of current and recent recordings per replay, plus
 * script blocks that poll tracker URLs. Both paths run between WiRNSMain.waitForQueue and
 * WiRNSMain.deQueue and use one SQLite connection opened after the wait.
 */
using System;
using Microsoft.Win32;
using System.Text;
using System.Data;
using Finisar.SQLite;
using System.Web;

namespace WiRNS
{
	public partial class GuideServerPlugin
	{
		private string DoWhatsUp(string requestValues)
		{
			
			// The key is opened for writing, but only reads are made here; a missing value falls
			// back to the default given in each GetValue call.
			RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\email", true);
			bool poopliemail= Convert.ToBoolean((string)key.GetValue("Poopli", "false"));
			// CheckInterval is in minutes and is converted to milliseconds, so 5 gives 300000; the
			// default of 0 means no timed email polling.
			int ml = 60000 * Convert.ToInt32(key.GetValue("CheckInterval", 0));
			bool CheckEmail=Convert.ToBoolean((string)key.GetValue("CheckEmail", "false"));
			// With email checking on and no interval set, mail is checked synchronously on every
			// request, because no page timer will do it.
			if(CheckEmail && ml == 0) {
				Email.CheckEmail();
			}
			string showID = "";
			string showSent = "";
			string submit = "";
			string Request = "";
			string requester = "";
			int ROWID = -1;
			string ISN = "";
			string title = "";
			string episode ="";
			string requestedReplay = "";
			string requestedReplayIP = "";
			string	source = "";
			bool wirnsReceive = false;
			StringBuilder sb = new StringBuilder();
			// A null query string selects the page-rendering branch below; any non-null string,
			// even an empty one, takes the action branch.
			if( requestValues != null){
				// Every pair must contain '=': a bare name leaves c[1] out of range and throws,
				// and nothing in this branch catches it. Only title, episode, replay and
				// wirnsReceive are URL-decoded; the other values are used as sent. A repeated name
				// keeps its last value.
				string[] vars = requestValues.Split('&');
				string[] c;
				foreach (string val in vars) {
					c = val.Split('=');
					switch(c[0]){
						case "showID" : showID = c[1]; break;
						case "title" : title = HttpUtility.UrlDecode(c[1]); break;
						case "episode" : episode = HttpUtility.UrlDecode(c[1]); break;
						case "replayIP" : requestedReplayIP = c[1]; break;
						case "showSent" : showSent = c[1]; break;
						case "submit" : submit = c[1]; break;
						case "Request" : Request = c[1]; break;
						case "source" : source = c[1]; break;
						case "requester" : requester = c[1]; break;
						// A non-numeric ROWID throws here; when ROWID is absent it stays -1 and is
						// passed as-is to the actions below.
						case "ROWID" : ROWID = Convert.ToInt32(c[1]); break;
						case "ISN" : ISN = c[1]; break;
						case "replay" : requestedReplay = HttpUtility.UrlDecode(c[1]); break;
						case "wirnsReceive" : wirnsReceive = Convert.ToBoolean(HttpUtility.UrlDecode(c[1])); break;;
					}
				}
				
				// This wait is paired with the single WiRNSMain.deQueue call at the end of the
				// method, which both branches reach on normal return.
				WiRNSMain.waitForQueue();
				SQLiteConnection conn = WiRNSMain.OpenDatabase();
				SQLiteCommand cmd = conn.CreateCommand();
				
				//Delete Show from IVS Transfer table
				if(submit.Equals("Delete")) {
					WiRNS.Replay.IVSxfer IVSxfer = new WiRNS.Replay.IVSxfer(ROWID);
					IVSxfer.Delete();
					// Action requests return a bare HTTP status line with a blank line instead of
					// a page; if several actions match, their outputs are concatenated in this
					// order.
					sb.Append("HTTP/1.1 204 OK\r\n\r\n");
				}
				
				if(submit.Equals("Pause") || submit.Equals("Resume")) {
					bool pause =false;
					if(submit.Equals("Resume")) {
						pause=true;	
					}
					
					WiRNS.Replay.IVSxfer IVSxfer = new WiRNS.Replay.IVSxfer(ROWID);
					if(!IVSxfer.Pause(pause)) {
						sb.Append("<BR><FONT FACE=\"Verdana\" SIZE=\"2\">There was an error Pausing/Resuming IVS show "+HttpUtility.HtmlEncode(showID) +" from the database.</FONT>");
					}
					// Only when the request says a receive is involved is showSent parsed as the
					// key into WiRNSMain.currentReceives, so a missing showSent then throws on
					// conversion.
					if(wirnsReceive) {
						int getShowSent = Convert.ToInt32(showSent);
						if(WiRNSMain.currentReceives.Contains(getShowSent)) {
								WiRNS.Replay.ShowReceive curReceive = (WiRNS.Replay.ShowReceive)WiRNSMain.currentReceives[getShowSent];
								curReceive.paused = pause; 
								// The modified entry is written back at the index of its key; the
								// receive queue is restarted only when pause is false.
								int Index = WiRNSMain.currentReceives.IndexOfKey(getShowSent);
								WiRNSMain.currentReceives.SetByIndex(Index, curReceive);								
								if(!pause)
									WiRNSMain.StartReceiveQueue();
						}
					}
					sb.Append("HTTP/1.1 204 OK\r\n\r\n");
				}
				if(submit.Equals("Deny") || submit.Equals("Allow") || submit.Equals("Cancel")) {
					
					WiRNS.Replay.IVSxfer IVSxfer = new WiRNS.Replay.IVSxfer(ROWID);
					bool deny =false;
					if(submit.Equals("Allow") || submit.Equals("Cancel")) {
						deny=true;	
					}
					if(!IVSxfer.Deny(deny)) {
						sb.Append("<BR><FONT FACE=\"Verdana\" SIZE=\"2\">There was an error Denying IVS show "+HttpUtility.HtmlEncode(showID) +" from the database.</FONT>");
					}
					// For Cancel, the matching in-progress receive gets its cancel flag set and is
					// stored back, then the receive queue is restarted; an unknown showSent key
					// leaves the receives untouched.
					if(submit.Equals("Cancel")) {
						int displayID = Convert.ToInt32(showSent);
						if(WiRNSMain.currentReceives.ContainsKey(displayID)) {
							WiRNS.Replay.ShowReceive curReceive = (WiRNS.Replay.ShowReceive)WiRNSMain.currentReceives[displayID];
							curReceive.cancel = true;
							int Index = WiRNSMain.currentReceives.IndexOfKey(displayID);
							WiRNSMain.currentReceives.SetByIndex(Index, curReceive);
							WiRNSMain.StartReceiveQueue();
						}

					}
					sb.Append("HTTP/1.1 204 OK\r\n\r\n");
				}
				
				//Cancel A Send Request from Recording/Current Recordings Page
				if(Request.Equals("Delete")) {
					// A failed delete appends an HTML refresh notice, and the 204 line is still
					// appended after it, so the reply holds both.
					try {
						cmd.CommandText = "DELETE FROM sendRequests where ROWID = "+ROWID;
						cmd.ExecuteNonQuery();
					}
					catch {
						sb.Append("<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/CurrentRecording\"><BR><FONT FACE=\"Verdana\" SIZE=\"2\">There was an error removing the send request.<BR>Please wait...<BR></FONT>" );
					}
					sb.Append("HTTP/1.1 204 OK\r\n\r\n");
				}
				
				//Receive an Incoming Show Transfer from Recording/Current Recordings Page
				if(Request.Equals("Receive")) {
					// The new receive is keyed by its own showSent value; if that key is already
					// present, SortedList-style Add throws.
					WiRNS.Replay.ShowReceive show = new WiRNS.Replay.ShowReceive();
					WiRNSMain.currentReceives.Add(show.showSent, show);
					if(WiRNSMain.currentReceives.Count > 0)	{
						WiRNSMain.StartReceiveQueue();				
					}
				}				
				
				//Send A Show from Recording/Current Recordings Page
				if(Request.Equals("Send")) {
					int result = 1;
					string color = "#66CC99";
					try {
						string lKu = null;
						bool isRDDNS = true;
						bool ISNActive = true;
						string RDDNSLookupData = "";						
						// The ISN is resolved by trying hosts in order until a reply does not
						// contain "ISN not found": the configured provider host (60 s timeout,
						// only if set), then the call with an empty host, then config.rddns_rns,
						// then config.rddns_production (5 s each). isRDDNS stays true only when
						// the first lookup succeeds.
						string ddnsAddress = WiRNSMain.getIVSProviderHost();
						if(ddnsAddress.Length > 0) {
							lKu = WiRNS.Replay.RDDNS.RDDNSLookup2(ISN, false, ddnsAddress, 60000);							
						}
						if(lKu == null || lKu.IndexOf("ISN not found") >= 0) {
							lKu = WiRNS.Replay.RDDNS.RDDNSLookup2(ISN, false, "");
							if(lKu != null)
								isRDDNS = false;
						}
						if(lKu == null || lKu.IndexOf("ISN not found") >= 0) {
							lKu = WiRNS.Replay.RDDNS.RDDNSLookup2(ISN, false, WiRNSMain.config.rddns_rns, 5000);
							isRDDNS = false;
						}
						if(lKu == null || lKu.IndexOf("ISN not found") >= 0) {
							lKu = WiRNS.Replay.RDDNS.RDDNSLookup2(ISN, false, WiRNSMain.config.rddns_production, 5000);
							isRDDNS = false;
						}
						// The HTML lookup runs only after some host resolved the ISN; otherwise
						// RDDNSLookupData stays empty.
						if(lKu != null && lKu.IndexOf("ISN not found") < 0) {
							RDDNSLookupData = RDDNSLookup("isn=" + ISN + "&Submit=Submit", true, false);
						}
						// lKu is tested for null first, so the later IndexOf calls never run on a
						// null reply; any failure turns the page red and skips the send.
						if(lKu == null || (RDDNSLookupData.IndexOf("Remote Replay Unreachable") >= 0 || lKu.IndexOf("ISN not found") >= 0)) {
							ISNActive = false;
							color = "#FF0000";
						}
						
						if(ISNActive) {					
							// SendShow returning 0 counts as success; any other value produces the
							// "problem sending" page.
							result = WiRNSMain.SendShow(requestedReplay, showID, ISN, isRDDNS);
							if(result == 0) {
								string refresh = "";
								if(poopliemail) {
									string provder = "";
									// An unrecognised source leaves the provider URL empty, so the
									// opened window gets an empty address.
									switch(source) {
										case "Poopli": provder = "http://"+ WiRNSMain.config.poopli +"/e1525/servlet/transferServlet/"; break;
										case "Voopli": provder = "http://"+ WiRNSMain.config.voopli +"/manage_requests"; break;
										case "IVSBase": provder = "http://"+ WiRNSMain.config.ivsbase +"/"; break;
									}
							
									refresh = "<script language=\"javascript\" type=\"text/javascript\"> window.open(\"" + 
									provder + 
									"\"); </script>";
								
								}
								sb.Append("<HTML><HEAD><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/DoIVSTracker\">" + refresh + 
									"</HEAD><BODY bgcolor=\"" + color + "\"><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Show sent.<BR><BR>Please wait...<BR></FONT></BODY></HTML>" );
								try {				
								// The bookkeeping after a successful send sits in its own try, so
								// a failure here is only logged, and the "Show sent" page already
								// appended is still returned.
								cmd.CommandText = "UPDATE sendRequests SET status = 'Sent' where ROWID = "+ROWID;
								cmd.ExecuteNonQuery();
								WiRNSMain.UpdateSendPending();
								RegistryKey key1 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
								bool addISN = Convert.ToBoolean((string)key1.GetValue("AddISN", "true"));
								if(addISN) {
									try {
										// Quotes in requester and ISN are doubled for the SQL
										// literal; an insert that fails, for example on an
										// existing ISN, is ignored.
										cmd.CommandText = "INSERT INTO isn(nickname,isn) VALUES('"+requester.Replace("'", "''")+"','"+ISN.Replace("'", "''")+"')";
										cmd.ExecuteNonQuery();
									}
									catch {
										//ignore if isn already exists
									}
								}
								// The lookup reply is split on single spaces; the fourth token is
								// taken as the recipient IP and the sixth as its port, so a reply
								// with fewer than six tokens throws and lands in the catch below.
								string[] rddnsdata = new string[6];
								rddnsdata = lKu.Split(' ');
								string recipientIP = rddnsdata[3];
								string recipientIVSPORT = rddnsdata[5];
								// The +14 skips the 13-character label and one following
								// character; the nickname then runs up to the next "</FONT". If
								// the label is missing, IndexOf gives -1 and the start becomes 13.
								int startPos = RDDNSLookupData.IndexOf("IVS Nickname:")+14;
								int endPos = RDDNSLookupData.IndexOf("</FONT", startPos) - startPos;
								string recipientNickName = RDDNSLookupData.Substring(startPos, endPos).Trim();
								//Get Replay IP & Port
								string replayIP="";
								string replayPort="";
								string replayIsn="";
								string replayNickName="";
								
								// When no replay matches the requested name, the four replay
								// fields stay empty strings in the tracker row and the
								// notification.
								WiRNS.Replay.ReplayType replay = WiRNSMain.FindReplay(requestedReplay);
								if(replay != null) {
									replayIP = replay.ip;
									replayPort = replay.port;
									replayIsn = replay.isn;
									replayNickName = replay.ivsNickname;
								}
								// A new transfer row is filled with both the sending replay's and
								// the recipient's details and saved with Update; showID must be
								// numeric or the conversion throws into the catch below.
								if(WiRNSMain.config.IVSTracker) {
									WiRNS.Replay.IVSxfer IVSxfer = new WiRNS.Replay.IVSxfer();
									IVSxfer.Action = "Send";
									IVSxfer.showid = Convert.ToInt32(showID);
									IVSxfer.showTitle = title;
									IVSxfer.showEpisode = episode;
									IVSxfer.ReplayIP = replayIP;
									IVSxfer.ReplayPort = replayPort;
									IVSxfer.ReplayISN = replayIsn;
									IVSxfer.ReplayNickName = replayNickName;
									IVSxfer.RecipientIP = recipientIP;
									IVSxfer.RecipientPort = recipientIVSPORT;
									IVSxfer.RecipientNickName = recipientNickName;
									IVSxfer.RecipientISN = ISN;
									IVSxfer.RecipientRealISN = ISN;
									IVSxfer.Update();
								}
								//Let IVS Manager know sent is in Progress
								if(WiRNSMain.IsValidIP(WiRNSMain.config.ivsmIPPort)) {
									try {
										WiRNS.Replay.HTTPClient.Get("http://"+ WiRNSMain.config.ivsmIPPort + "/?page=send_show&register_send=1&show_id="+showID+"&isn_passed="+ISN+"&replay_ip="+replayIP);
									} catch(Exception)
									{
									}
								}
								} catch(Exception e) {
									WiRNSMain.WiRNSLogger.Log("Error adding Send to IVS Tracker: " +  e);
								}
							} else {
								color = "#FF0000";
								sb.Append("<HTML><HEAD><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/DoIVSTracker\"></HEAD><BODY bgcolor=\"" + color + "\"><BR><FONT FACE=\"Verdana\" SIZE=\"2\">There was a problem sending the show.<BR>Please wait...<BR></FONT></BODY></HTML>" );
							}
						} else {
							sb.Append("<HTML><HEAD><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/DoIVSTracker\"></HEAD><BODY bgcolor=\"" + color + "\"><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Remote Replay unreachable.<BR>Please wait...<BR></FONT></BODY></HTML>" );
						}
					}
					catch {
						color = "#FF0000";
						sb.Append("<HTML><HEAD><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/DoIVSTracker\"></HEAD><BODY bgcolor=\"" + color + "\"><BR><FONT FACE=\"Verdana\" SIZE=\"2\">There was a problem sending the show.<BR>Please wait...<BR></FONT></BODY</HTML>" );
					}
				}
				conn.Close();					
			} else {
				WiRNSMain.waitForQueue();
				SQLiteConnection conn = WiRNSMain.OpenDatabase();
				SQLiteCommand cmd = conn.CreateCommand();
				try {
					string rkey = "";
					RegistryKey configKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey ("Software\\WiRNS\\configuration", true);
					// IVSTrackerFrequency is in seconds and defaults to 60; it drives both the
					// polling timer and the countdown text.
					int refreshRate = Convert.ToInt32(configKey.GetValue("IVSTrackerFrequency", 60));
					string dtStr = (string)configKey.GetValue("GuideRefreshed");
					string getTime = "";
					try {
						// A missing or unparsable GuideRefreshed value shows "Failed" as the last
						// refresh time instead of failing the page.
						DateTime parseTime = Convert.ToDateTime(dtStr);
						getTime = parseTime.ToString ("G", WiRNSMain.dtf);
					} catch(Exception) {							
						getTime = "Failed";
					}
					sb.Append("<HTML><HEAD><title>WiRNS - What's Happening List: "+rkey+"</title></DIV>\n" );
					sb.Append("<SCRIPT language=JavaScript>contentTop();</SCRIPT>");
					sb.Append("<TABLE CLASS=\"pageheader\" BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR><TD><IMG SRC=\"/img/guideimage/?color=banner1&type=WiRNS\"><FONT FACE=\"Verdana\" SIZE=\"3\" WIDTH=\"99%\">What's Happening List: "+rkey+"</FONT></TD><TD align=\"center\"><FONT FACE=\"Verdana\" SIZE=\"2\">Last Refresh: "+getTime+"</FONT></TD><TD align=\"right\"><FONT FACE=\"Verdana\" SIZE=\"2\">Date: "+DateTime.Now.ToString ("G", WiRNSMain.dtf)+"</FONT></TD></TR></TABLE>\n");
					
					sb.Append("<SCRIPT LANGUAGE=\"JavaScript\">function popUp(URL) {\n" +
						"day = new Date();\n" +
						"id = day.getTime();\n" +
						"eval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=0,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=1,width=530,height=420,left = 262,top = 134');\");}\n" +
						"</script>\n");
					sb.Append("<SCRIPT LANGUAGE=\"JavaScript\">function delTrack(TR) {"+
						"var allT=document.getElementsByName(TR); var x=0; "+
						"for(x in allT){var tline = document.getElementById(TR); tline.style.display = 'none'; tline.id='gone';}}\n"+
						"</script>\n");

					// setState swaps a button's label and colour on the client: Pause becomes
					// Resume, Deny becomes Allow, Allow becomes Deny and Cancel stays Cancel. Red
					// marks the first, second and fourth of these, and any other label becomes
					// Pause in green.
					sb.Append("\n<SCRIPT LANGUAGE=\"JavaScript\">function setState(button) {var btext=button.value;\nvar newv='Pause';\nvar newc='#66FF33';\nswitch(btext){\ncase 'Pause': \nnewv='Resume';newc='#FF0000';break;\ncase 'Deny': \nnewv='Allow';newc='#FF0000';break; \ncase 'Allow': \nnewv='Deny';break; \ncase 'Cancel': \nnewv='Cancel';newc='#FF0000';break;} \nbutton.value=newv; button.style.background=newc;}\n</script>");

					sb.Append("\n<SCRIPT LANGUAGE=\"JavaScript\">function delQueue(TR) {"+
						"var allT=document.getElementsByName(TR); var x=0; "+
						"for(x in allT){var tline = document.getElementById(TR); tline.style.display = 'none'; tline.id='gone';}}\n"+
						"</script>");

					// ITracker makes a synchronous GET to /manage/IVSTracker and replaces the
					// IVSTRACKER div with the reply.
					if(WiRNSMain.config.IVSTracker) {
						sb.Append("\n<SCRIPT LANGUAGE=\"JavaScript\">\n" + 
							"function ITracker() {\n" + 
							"var div = document.getElementById('IVSTRACKER'); \n");
						sb.Append("\n"+
							"try{ xmlhttp=new ActiveXObject('Microsoft.XMLHTTP');} catch(e) {"+
							"try { xmlhttp = new XMLHttpRequest();} catch(E) { try { xmlhttp = window.createRequest();} catch(eE){}}}\n"+
							"xmlhttp.open('GET','/manage/IVSTracker',false);\n"+
							"xmlhttp.setRequestHeader('Cache-Control','no-store');\n"+
							"xmlhttp.send(null);\n"+
							"div.innerHTML=xmlhttp.responseText;\n");
						
						// When email checking is on, the email tracker refresh is chained into
						// each tracker poll, so it needs no timer of its own.
						if (CheckEmail)
							sb.Append("ETracker();");
						
	
						// Each poll resets the countdown to refreshRate+10 seconds.
						sb.Append("\n(document.getElementById(\"refresh\")).innerHTML = \""+(refreshRate+10)+"\";");
						
						sb.Append("}\n</script>\n");
						// The countdown steps down by 10 every 10 seconds, then by 1 every second
						// once below 20. With refreshRate 60 it shows 70, 60, …, 20, 10 over about
						// 60 seconds before ITracker resets it to 70.
						sb.Append("<SCRIPT LANGUAGE=\"JavaScript\">function doIVSInterval() {\n"+
							"interval = setInterval(\"ITracker()\","+(refreshRate*1000)+");\n}\n"+
							"function countdown() {\n"+
							"var d = document.getElementById('refresh'); \n"+
							"t = parseInt(d.innerHTML); \n"+
							"var cd = 10; \n"+
							"if(t < 20) {cd = 1;} \n"+
							"d.innerHTML = (t-cd); \n"+
							"if((t-cd) < 20) {cd = 1;} \n"+
							"setTimeout(\"countdown()\",(cd*1000)); \n"+
							"}\n"+
						"</script>\n");
					}						
					if (CheckEmail) {
						// ETracker is emitted whenever the IVS tracker or a mail interval can call
						// it; a "NoChange" reply leaves the EmailTRACKER div as it is.
						if(WiRNSMain.config.IVSTracker || ml > 0) {
							sb.Append("\n<SCRIPT LANGUAGE=\"JavaScript\">\n" + 
								"function ETracker() {\n" + 
								"var div = document.getElementById('EmailTRACKER'); \n" + 
								"\ntry{ xmlhttp=new ActiveXObject('Microsoft.XMLHTTP');} catch(e) {try { xmlhttp = new XMLHttpRequest();} catch(E) { try { xmlhttp = window.createRequest();} catch(eE){}}}\n"+
								"xmlhttp.open('GET','/manage/EmailTracker',false);\n"+
								"xmlhttp.setRequestHeader('Cache-Control','no-store');\n"+
								"xmlhttp.send(null);\n"+
								"resp=xmlhttp.responseText;\n" +
								"if(resp != 'NoChange') " +
								"{div.innerHTML=resp;}}\n"+
								"</script>\n");
							// A separate mail timer is needed only when no IVS tracker poll exists
							// to call ETracker; it fires every ml milliseconds.
							if(!WiRNSMain.config.IVSTracker && ml > 0) {
								sb.Append("<SCRIPT LANGUAGE=\"JavaScript\">function doMailInterval() {"+
									"minterval = setInterval(\"ETracker()\","+ml+");}\n</script>");
							}
						}
					}
					
					sb.Append(WiRNSMain.pupWindow);
					
					//Show Recording times in table
					sb.Append("\n<TABLE CELLPADDING=0 CELLSPACING=0 BORDER=1><TR VALIGN=\"TOP\">\n");
					// The column count sets the COLSPAN of each replay's header row.
					int columns = 3;
					if(WiRNSMain.config.IVSTracker) columns = 4;
					//			***************** GUIDE - What's Recording *******************
					string ivsSent="";
					string ids="";
					string sql="";
					string cardShow="";
					string command="";
					string errMsg="";
					string linkColor="black";
					string href="javascript://";
					string rowColor = "";
					DateTime now = DateTime.Now;
					long curtime = WiRNSMain.UnixTime(now.ToUniversalTime());
					// The cut-off is the current minute minus one day and 30 seconds. For example,
					// curtime 1000000050 rounds down to 1000000020 and gives 999913590; it bounds
					// both the recent-time test and the recent-recordings query.
					long phour = (curtime - curtime % 60) - 86430;
					for (int curTable=0; curTable < WiRNSMain.replays.Count; curTable++) {
						WiRNS.Replay.ReplayType rep;
						rep = (WiRNS.Replay.ReplayType)WiRNSMain.replays.GetByIndex(curTable);
						// A replay gets a table when its type passes the range test, it is enabled
						// and it is not remote; type 4998 also qualifies, but only when doIVS is
						// on and the tracker is off. Such replays skip the busy check below and
						// get no busy rows.
						if ((rep.rtvtype != 4999 && rep.rtvtype != 4998 && rep.rtvtype >= 4000 && rep.enabled 
							&& !rep.RemoteReplay) 
							|| (WiRNSMain.doIVS && !WiRNSMain.config.IVSTracker && rep.rtvtype == 4998)) {
							string[] busyarray = new string[0];
							if (rep.rtvtype != 4998) {
								busyarray=WiRNSMain.IsReplayBusy(rep, conn);
							}
							string flashingIcon = "";
							rowColor = "#9999FF";
							sb.Append("<TD><TABLE CELLPADDING=2 CELLSPACING=2 BORDER=1>\n");
							// The replay name is doubled at its braces because this string becomes
							// part of the AppendFormat format string on the next line, where
							// single braces would be read as placeholders.
							string refreshButton = "<FORM METHOD=\"POST\" ACTION=\"/manage/RecordingGuideUpdate\" STYLE=\"DISPLAY:INLINE\">"
								+ "<INPUT TYPE=\"HIDDEN\" NAME=\"replay\" VALUE=\"" + Convert.ToString(WiRNSMain.replays.GetKey(curTable)).Replace("{", "{{").Replace("}", "}}") + "\">"
								+"<INPUT TYPE=\"submit\" VALUE=\"Refresh\" TITLE=\"Press to refresh Replay\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px\"></FORM>";
							// The --flashingIcon-- marker is filled in after this replay's rows
							// are built, since only then is it known whether something is
							// recording.
							sb.AppendFormat("<TR><TD BGCOLOR=\"#29414A\" COLSPAN=\"" + columns + "\"><FONT FACE=\"Verdana\" COLOR=\"white\" SIZE=\"2\"><B>" + refreshButton + "</B> <I>{0}</I>--flashingIcon--</TD></TR>\n", WiRNSMain.replays.GetKey(curTable));
							long now2 = WiRNSMain.UnixTime(DateTime.Now.ToUniversalTime());
							string daysofweek = Convert.ToString(now2);
							bool rtb = false;
							if(busyarray.Length > 0) {
								for (int cardCheck = 0; cardCheck < busyarray.Length; cardCheck++) {
									linkColor = "black";
									bool isKeep = true;
									// Each busy entry is parsed as a Unix time and used as the
									// show's id when no guide row matches it.
									long cardCheckTime = Convert.ToInt64(busyarray[cardCheck]);
									ivsSent = "IVS";
									cardShow = busyarray[cardCheck];
									errMsg = "IVS Receive";
									command = "Started at: " + WiRNSMain.MakeTime((int)cardCheckTime).ToLocalTime();
									// Adding 30 and dropping the remainder rounds to the nearest
									// minute: 1000000040 gives 1000000020, while 1000000050 gives
									// 1000000080.
									long totalShowTime = cardCheckTime + 30;
									totalShowTime = totalShowTime - (totalShowTime % 60);
									// The query finds a non-conflicting scheduled item on this
									// replay whose padded window, start minus PrePad minutes to
									// end plus PostPad minutes, contains that minute; only the
									// first row is read.
									sql = "SELECT DISTINCT a.tuning, a.unixtime, a.conflict, b.title, b.subtitle, "+
									"b.description, d.unixduration, d.station, a.priority, a.program, "+
									"a.provider, a.PrePad, a.PostPad, a.channelType, a.autorecord, "+
									"c.name, a.channelID, a.daysofweek, a.category, c.type, a.keep, "+
									"d.repeat FROM todo AS a, programs AS b, replays AS c, schedules as d "+
									"WHERE c.name='"+Convert.ToString(WiRNSMain.replays.GetKey(curTable)).Replace("'", "''") +"' AND "+
									"a.serialnumber=c.serialnumber AND "+
									"a.unixtime-(a.PrePad*60) <= " + totalShowTime + " AND "+
									"a.unixtime+d.unixduration+(a.PostPad*60) > " + totalShowTime + 
									" AND d.program=a.program AND d.unixtime=a.unixtime AND d.station=a.station "+
									"AND b.id=a.program AND a.conflict=0";
									cmd.CommandText = sql;
									IDataReader reader = cmd.ExecuteReader();
									if(reader.Read ()) {
										// With unixtime 1000, PrePad 2, PostPad 3 and duration
										// 1800, the window starts at 880 and lasts 2100 seconds,
										// ending at 2980. A null pad counts as 0.
										int scheduledStart = reader.GetInt32(1) - (Convert.ToInt32(!reader.IsDBNull(11) ? reader.GetString(11) : "0")*60);
										int scheduledDuration = reader.GetInt32(6) + (Convert.ToInt32(!reader.IsDBNull(12) ? reader.GetString(12) : "0")*60) + (Convert.ToInt32(!reader.IsDBNull(11) ? reader.GetString(11) : "0")*60);
										// rtb makes only the first still-running item show
										// "Recording" and the blinking icon; later running items,
										// and finished ones since the cut-off when showRecent is
										// on, show their start time instead. Anything else is
										// hidden.
										if((scheduledStart + scheduledDuration) > curtime && rtb == false || (WiRNSMain.config.showRecent && cardCheckTime >= phour)) {
											if ((scheduledStart + scheduledDuration) > curtime && rtb==false) {
												errMsg = "Recording";
												flashingIcon = "\t<IMG SRC=\"/img/guideimage/?color=red&type=blink\">\n";
											}
											else {
												errMsg = WiRNSMain.MakeTime((int)totalShowTime).ToLocalTime().ToString("t", WiRNSMain.dtf);
											}
											rtb = true;
											int Offset = 0;
											int xchanID = reader.GetInt32(16);
											int xdaysofweek = reader.GetInt32(17);
											int xcategory = reader.GetInt32(18);
											string xreplayName = reader.GetString(15);
											
											// The display number is the tuning value plus the
											// offset of the input whose name matches the provider
											// column: tuning 5 on the second input with Offset2
											// 100 shows 105. With no match, the offset is 0.
											if(rep.input1 == reader.GetString(10)) {
												Offset = WiRNSMain.config.Offset1;													
											}
											else if(rep.input2 == reader.GetString(10)) {
												Offset = WiRNSMain.config.Offset2;													
											}
											else if(rep.input3 == reader.GetString(10)) {
												Offset = WiRNSMain.config.Offset3;												
											}
											int getDisplayNumber = reader.GetInt32(0);
											int NEWSTR = getDisplayNumber + Offset;
											ivsSent = Convert.ToString(NEWSTR);
											cardShow = sqlUnEscape(reader.GetString(3));
											int keep = reader.GetInt32(13);
											command = "<i>" + sqlUnEscape(reader.GetString(3));
											if(!reader.IsDBNull(4) && reader.GetString(4).Length > 0) {
												command = command + ": " +  sqlUnEscape(reader.GetString(4));
											}
											command = command + "</i>";
											if(!WiRNSMain.config.awayMode && !reader.IsDBNull(5) && reader.GetString(5).Length > 0) {
												command = command + "<BR>" + sqlUnEscape(reader.GetString(5));
											}
											if(reader.GetString(21)=="true") command +=" (Repeat)";
											isKeep = true;
										} else {
											isKeep = false;
										}
									}
									reader.Close();
									// ivsSent still "IVS" means no schedule row filled this entry
									// in, so it is treated as an incoming transfer whose id is the
									// busy time.
									if(ivsSent == "IVS") {
										if(isKeep) {
											if (rep.rtvtype != 4998 && rep.rtvtype != 4999 && rep.rtvtype >= 4000 && !rep.RemoteReplay) {
												string showEpisode = "";
												string showLabel = "";
												int durationInMin = 0;
												bool gotRecord = false;
												string channelID = Convert.ToString(cardCheckTime);;
												ids += cardCheckTime + "|";
												// The size of the partial file on the replay is
												// reported in whole megabytes, using integer
												// division.
												long mpgBytes = WiRNS.Replay.FileStuff.GetFileSize("/Video/"+cardCheckTime+".mpg", rep.ip);
												long spaceAllocated = 0;
												command = command + " <BR>" + (mpgBytes / 1024 / 1024) + "MB received.";
												// The first guide entry flagged as a receive with a
												// matching channel id supplies the title, episode,
												// duration in minutes, allocated space and label.
												for (int cnt=0; cnt < rep.guideEntries.Count; cnt++) {
													WiRNS.Replay.ReplayGuideEntry temp = (WiRNS.Replay.ReplayGuideEntry)rep.guideEntries[cnt];
													if(temp.ivsReceive && temp.channelID == cardCheckTime) {
														cardShow = temp.showTitle;
														showEpisode = temp.epTitle;
														durationInMin = temp.showDuration / 60;
														spaceAllocated = temp.spaceAllocated;
														showLabel = temp.label;
														gotRecord = true;
														break;
													}										
												}
												// A transfer with no matching guide entry is still
												// listed, but it writes no tracker row.
												if (WiRNSMain.config.IVSTracker && errMsg =="IVS Receive"){
													isKeep = true;
													if(gotRecord) {
														WiRNS.Replay.IVSxfer IVSxfer = new WiRNS.Replay.IVSxfer();
														IVSxfer.showid = Convert.ToInt32(channelID);
														IVSxfer.Action = "Receive";
														IVSxfer.RecipientIP = rep.ip;
														// An existing tracker row only has its current byte
														// count refreshed; otherwise a full Receive row is
														// built from the guide entry and this replay, and
														// Update saves it in both cases.
														if(IVSxfer.GetIVSxfer()) {																																
															IVSxfer.newMPGBytes = mpgBytes;
														} else {
															IVSxfer.Action = "Receive";
															IVSxfer.showid = Convert.ToInt32(channelID);
															IVSxfer.showTitle = cardShow;
															IVSxfer.showEpisode = showEpisode;
															IVSxfer.showDuration = durationInMin;
															IVSxfer.ReplayNickName = showLabel;
															IVSxfer.MPGSize = spaceAllocated;
															IVSxfer.MPGBytes = mpgBytes;
															IVSxfer.newMPGBytes = mpgBytes;
															IVSxfer.RecipientIP = rep.ip;
															IVSxfer.RecipientPort = rep.port;
															IVSxfer.RecipientNickName = rep.ivsNickname;
															IVSxfer.RecipientISN = rep.isn;
															IVSxfer.RecipientRealISN = rep.isn;
														}
														IVSxfer.Update();
													}
												} else {isKeep = true;}
											} else {
												isKeep = false;
											}
										}
									}
									if(isKeep) {
											// In the popup text, single quotes become \' and
											// double quotes become \'\', so it fits inside
											// popup('...') in a double-quoted attribute.
											sb.AppendFormat("<TR><TD BGCOLOR=\"" + rowColor + "\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"black\">{0}</FONT></TD>"+
												"<TD BGCOLOR=\"" + rowColor + "\"><A onmouseover=\"popup('{3}','lavender')\" onmouseout=\"kill()\" HREF=\""+href+"\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + linkColor + "\">{1}</FONT></A></TD>"+
												"<TD BGCOLOR=\"" + rowColor + "\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + linkColor + "\">{2:h:mm tt}</FONT></TD></TR>\n", ivsSent, cardShow, errMsg, command.Replace("'", "\\'").Replace("\"", "\\'\\'"));
										// The row colour alternates between the two blues and
										// carries over from one table section into the next.
										if(rowColor.Equals("#9999FF")) rowColor = "#CCCCFF";
										else rowColor = "#9999FF";
									}
								} // END OF FOR LOOP
							} //END of If Length > 0
							// Recent recordings are the guide rows with showid at or after the
							// cut-off, newest first; each reply row is rendered like a busy row.
							if(WiRNSMain.config.showRecent && rep.rtvtype != 4998) {
								//Show latest replay times available
								sql = "SELECT DISTINCT a.program, a.episode, a.description, a.showid, "+
									"a.recordtime, a.duration, a.quality, a.actors, a.gueststars, a.producers, "+
									"a.director, c.name, a.channelID, a.downloaded, a.duplicate, a.partNumber, "+
									"a.partTotal, a.Category, a.serialnumber, a.hidden, a.tuning, a.stationName, a.Flags "+
									"FROM replayguide AS a, replays AS c WHERE c.name='"+(rep.name ?? "").Replace("'", "''")+"' AND "+
									"a.serialnumber=c.serialnumber AND a.showid >= "+phour+" ORDER BY a.showid DESC";
								cmd.CommandText = sql;
								IDataReader reader = cmd.ExecuteReader();
								while(reader.Read ()) {
									linkColor = "black";
									ivsSent = reader.GetString(20);
									cardShow = sqlUnEscape(reader.GetString(0));
									command = "<i>" + sqlUnEscape(reader.GetString(0));
									if(!reader.IsDBNull(1) && reader.GetString(1).Length > 0) {
										command = command + ": " +  sqlUnEscape(reader.GetString(1));
									}
									command = command + "</i>";
									if(!WiRNSMain.config.awayMode && !reader.IsDBNull(2) && reader.GetString(2).Length > 0) {
										command = command + "<BR>" + sqlUnEscape(reader.GetString(2));
									}
									// A set 4 bit in Flags marks the row as a repeat.
									if ((reader.GetInt64(22) & 4) != 0) command +=" (Repeat)";
									// The record time string is parsed with the current culture
									// and shown as a short time.
									errMsg = DateTime.Parse(reader.GetString(4)).ToString("t", WiRNSMain.dtf);
									sb.AppendFormat("<TR><TD BGCOLOR=\"" + rowColor + "\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"black\">{0}</FONT></TD>"+
										"<TD BGCOLOR=\"" + rowColor + "\"><A onmouseover=\"popup('{3}','lavender')\" onmouseout=\"kill()\" HREF=\""+href+"\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + linkColor + "\">{1}</FONT></A></TD>"+
										"<TD BGCOLOR=\"" + rowColor + "\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + linkColor + "\">{2:h:mm tt}</FONT></TD></TR>\n", ivsSent, cardShow, errMsg, command.Replace("'", "\\'").Replace("\"", "\\'\\'"));
									if(rowColor.Equals("#9999FF")) rowColor = "#CCCCFF";
									else rowColor = "#9999FF";
								}					
								reader.Close();
							}
							// Only the last trailing separator is removed from the accumulated id
							// list.
							if(ids.EndsWith("|")) 
							{
								ids = ids.Remove(ids.Length-1, 1);
							}
							ivsSent = "IVS";
							errMsg = "IVS Send";
							sb.Append("</TABLE></TD>\n");
							// Replace runs over the whole builder, and each replay's marker is
							// replaced before the next table is added, so every header gets only
							// its own icon or an empty string.
							sb.Replace("--flashingIcon--", flashingIcon);
						}
					}
					sb.Append("</TR></TABLE>\n");
					conn.Close();
					
					sb.Append("<BR><FONT FACE=\"Verdana\" COLOR=\"black\" SIZE=\"2\"><I>This list is ONLY accurate if ToDo/ReplayGuide is up to date.</I></FONT><BR>\n");
					sb.Append("<FONT FACE=\"Verdana\" COLOR=\"black\" SIZE=\"2\"><I>Click <A HREF=\"/manage/RecordingGuideUpdate\">HERE</A> to update.</I></FONT><BR><BR>\n");
					// The tracker content is rendered once on the server, then the timer and the
					// countdown start on the client.
					if(WiRNSMain.config.IVSTracker) {
						sb.Append("<DIV ID=\"IVSTRACKER\">" + DoIVSTracker() + "</DIV>\n");
						sb.Append("\n<BR>Tracker refreshes in <SPAN ID=\"refresh\">"+(refreshRate+10)+"</SPAN> seconds<BR>");
						sb.Append("<SCRIPT language=JavaScript>doIVSInterval();</SCRIPT>\n");
						sb.Append("<SCRIPT language=JavaScript>countdown();</SCRIPT>\n");
					}
					
					if (CheckEmail) {
						WiRNSMain.newEmailReceived = true;
						sb.Append("<DIV ID=\"EmailTRACKER\">" + DoEmailTracker() + "</DIV>\n");
						if (!WiRNSMain.config.IVSTracker && ml > 0) {
							sb.Append("<SCRIPT language=JavaScript>doMailInterval();</SCRIPT>\n");
						}
					}
					
					// The queue tracker block is always included, whatever the tracker and email
					// settings.
					sb.Append("<DIV ID=\"QueueTRACKER\">" + DoQueueTracker() + "</DIV>\n");
					//If Downloading
					if(WiRNS.Replay.FileStuff.DownloadThread != null && WiRNS.Replay.FileStuff.IsFileDownloading()) {
						string getSaveIvs = WiRNS.Replay.FileStuff.name;
						// The last four characters of the file name are dropped for display and
						// for the hex-encoded cancel parameter, so a name shorter than four throws
						// into the catch below.
						getSaveIvs = getSaveIvs.Remove(getSaveIvs.Length-4, 4);
						string spacer = "<BR>"+ WiRNSMain.wirnsStatus;
						// The status line is shown only when it contains a percent sign.
						if(!spacer.Contains("%")) spacer = "";
						sb.Append(spacer + "<BR><A HREF=\"/manage/CancelDownload?show="+WiRNSMain.EncodeHex(getSaveIvs)+"\"><FONT FACE=\"Verdana\" SIZE=\"2\">Cancel current download</FONT></A>: "+getSaveIvs+"<BR />");
					}
					
					sb.Append("</BODY></HTML>\n");
				} catch(Exception e) {
					WiRNSMain.DebugLogger.Log("DoWhatsUp: " +  e);
					sb = new StringBuilder();
					sb.Append("\n<BR>Unable to display the current recordings.  Please try again");
					conn.Close();
				}
			}
			// This releases the wait taken at the start of either branch before the result is
			// returned.
			WiRNSMain.deQueue();
			return sb.ToString();		
		}
		
	}
}
