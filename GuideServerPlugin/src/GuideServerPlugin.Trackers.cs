/*
 * Builds the IVS and e-mail tracker page for the web management interface, along with two helpers
 * for show lookups and schedule changes. DisplayIVSTracker reads the e-mail and tracker settings
 * from the registry. It writes the client scripts (setState, popUp, delTrack, ITracker, ETracker,
 * countdown) and embeds the first output of DoIVSTracker and DoEmailTracker in the IVSTRACKER and
 * EmailTRACKER divs. Those scripts later fetch /manage/IVSTracker and /manage/EmailTracker and
 * swap the div contents. DoEmailTracker shares the static WiRNSMain.newEmailReceived flag:
 * DisplayIVSTracker sets it true so the first call builds a table, and every call clears it, so
 * later calls return "NoChange" until the flag is set again.
 */
namespace WiRNS
{
	using System;
	using System.Text;
	using System.Drawing.Imaging;
	using System.Collections;
	using System.Data;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Web;
	using System.Xml.Serialization;
	using Microsoft.Win32;

	using Finisar.SQLite;

	using WiRNS;
	using WiRNS.Replay;

	public partial class GuideServerPlugin
	{
		/// <summary>
		/// Returns an HTML table with one row per transfer from GetAllIVSxfer, or an empty string
		/// when the list is empty.
		/// </summary>
		private string DoIVSTracker()
		{
			StringBuilder buf = new StringBuilder();
			// This first instance is only used to call GetAllIVSxfer; xf is reassigned to each
			// list element inside the loop.
			IVSxfer xf = new IVSxfer();
			string rowcolor = "darkrow";
			string rsslink = "";

			if (WiRNSMain.doRSS)
			{
				rsslink = "<a href=\"/RSS/IVS\" target=\"_blank\"><IMG SRC=\"/img/guideimage/?color=rss&type=feed\" border=0 alt=\"WiRNS IVSTracker Feed\"/></a>";
			}

			try
			{
				ArrayList ivslist = xf.GetAllIVSxfer();
				// An empty list leaves buf empty, so the check at the end skips the closing tag
				// and the method returns "".
				if (ivslist.Count > 0)
				{
					buf.Append("\n<BR><TABLE CELLPADDING=1 CELLSPACING=1 BORDER=1>");
					buf.Append("\n<TR><TD style=\"font-weight: bold\" COLSPAN=\"9\"><SPAN style=\"float: left\">IVS Tracker " + rsslink + "</SPAN><SPAN style=\"float: right;font-weight: normal\">Updated: " + DateTime.Now.ToString("G", WiRNSMain.dtf) + "</SPAN></TD></TR>");
					buf.Append("\n<TR style=\"color: white; font-weight: bold; background-color:#29414A;\"><TD>Replay</TD><TD>Program</TD><TD>Action</TD><TD>From/To</TD><TD>Progress</TD><TD>Est. Completion</TD><TD>Last Update</TD><TD>KB/s</TD><TD> </TD></TR>");

					for (int ivsi = 0; ivsi < ivslist.Count; ivsi++)
					{
						xf = (IVSxfer)ivslist[ivsi];
						// A receive by another host that is below 100% is refreshed through
						// UpdateReceive, and the returned object replaces xf for this row.
						if (xf.Action == "Receive" && xf.RecipientIP != WiRNSMain.config.wirnsip && xf.Percent < 100)
						{
							xf = xf.UpdateReceive();
						}
						// wirnsReceive marks a receive whose recipient is this server's own
						// configured IP. It decides the button labels, which buttons are disabled,
						// and whether Pause and Deny are drawn.
						bool wirnsReceive = false;
						if (xf.Action == "Receive" && xf.RecipientIP == WiRNSMain.config.wirnsip)
						{
							wirnsReceive = true;
						}
						string fromisn = "";
						string toisn = "";
						string frompag = "javascript://";
						string topag = "javascript://";
						string nickname;
						string tonickname;
						if (xf.Action == "Send")
						{
							nickname = xf.ReplayNickName;
							if (xf.ReplayISN != null && xf.ReplayISN != "")
							{
								fromisn += xf.ReplayISN;
								frompag = "/manage/RddnsLookup?isn=" + xf.ReplayISN + "&Submit=Submit\" target=\"_blank";
							}
							if (xf.ReplayIP != null && xf.ReplayIP != "")
							{
								if (fromisn != "") fromisn += "<BR>";
								fromisn += xf.ReplayIP;
								if (xf.ReplayPort != null && xf.ReplayPort != "")
								{
									fromisn += ":" + xf.ReplayPort;
								}
							}

							tonickname = xf.RecipientNickName;
							if (xf.RecipientISN != null && xf.RecipientISN != "")
							{
								toisn += xf.RecipientISN;
								topag = "/manage/RddnsLookup?isn=" + xf.RecipientISN + "&Submit=Submit\" target=\"_blank";
							}
							if (xf.RecipientIP != null && xf.RecipientIP != "")
							{
								if (toisn != "") toisn += "<BR>";
								toisn += xf.RecipientIP;
								if (xf.RecipientPort != null && xf.RecipientPort != "")
								{
									toisn += ":" + xf.RecipientPort;
								}
							}
						}
						else
						{
							nickname = xf.RecipientNickName;
							if (xf.RecipientISN != null && xf.RecipientISN != "")
							{
								fromisn += xf.RecipientISN;
								frompag = "/manage/RddnsLookup?isn=" + xf.RecipientISN + "&Submit=Submit\" target=\"_blank";

								// When a different real ISN is present, the nickname becomes "IVS
								// Intercept", the real ISN is appended directly after RecipientISN
								// with no separator, and the link points at the real ISN.
								if (xf.RecipientRealISN != null && xf.RecipientRealISN != "" && xf.RecipientRealISN != xf.RecipientISN)
								{
									nickname = "IVS Intercept";
									fromisn += xf.RecipientRealISN;
									frompag = "/manage/RddnsLookup?isn=" + xf.RecipientRealISN + "&Submit=Submit\" target=\"_blank";
								}
							}
							if (xf.RecipientIP != null && xf.RecipientIP != "")
							{
								if (fromisn != "") fromisn += "<BR>";
								fromisn += xf.RecipientIP;
								if (xf.RecipientPort != null && xf.RecipientPort != "")
								{
									fromisn += ":" + xf.RecipientPort;
								}
							}

							tonickname = xf.ReplayNickName;
							if (xf.ReplayISN != null && xf.ReplayISN != "")
							{
								toisn += xf.ReplayISN;
								topag = "/manage/RddnsLookup?isn=" + xf.ReplayISN + "&Submit=Submit\" target=\"_blank";
							}
							if (xf.ReplayIP != null && xf.ReplayIP != "")
							{
								if (toisn != "") toisn += "<BR>";
								toisn += xf.ReplayIP;
								if (xf.ReplayPort != null && xf.ReplayPort != "")
								{
									toisn += ":" + xf.ReplayPort;
								}
							}
						}

						DateTime time1 = WiRNSMain.MakeTime(xf.showSent);
						DateTime time2 = time1.ToLocalTime();
						string rectime = time2.ToString("G", WiRNSMain.dtf);

						// This title is used only as popup text, so the show title and episode are
						// HTML-encoded before the later JavaScript and attribute encoding.
						string title = "<i>" + HttpUtility.HtmlEncode(xf.showTitle);
						if (xf.showEpisode != "")
						{
							title += ": " + HttpUtility.HtmlEncode(xf.showEpisode);
						}
						title += "</i>";
						// The size is divided by 1024 at most twice, with integer truncation, and
						// stops at MB: 5,000,000 bytes gives 4882 and then 4, shown as "4MB".
						if (xf.MPGSize > 0)
						{
							Int64 fsize = xf.MPGSize;
							string size = "&nbsp;bytes";
							if (fsize >= 1024)
							{
								fsize = fsize / 1024;
								size = "KB";
							}
							if (fsize >= 1024)
							{
								fsize = fsize / 1024;
								size = "MB";
							}
							title = title + " (" + fsize + size + ")";
						}
						string pcent = "%";
						// When the total size is unknown but bytes have arrived, the progress cell
						// gets the suffix " mb" in place of "%".
						if (xf.MPGSize == 0 && xf.MPGBytes > 0) { pcent = " mb"; }

						string disable = "";
						// Delete is disabled on this server's own receive until it is Complete,
						// but a denied receive turns it back on.
						if (wirnsReceive && xf.EstCompletion != "Complete") { disable = " DISABLED "; }

						string pausetext = "Pause";
						string pausecolor = "#66FF33";
						// A paused transfer shows a red Resume button, or Accept when it is this
						// server's own receive and no bytes have arrived yet.
						if (xf.Paused)
						{
							pausetext = "Resume";
							pausecolor = "#FF0000";
							if (wirnsReceive && xf.MPGBytes == 0) { pausetext = "Accept"; }
						}

						string denytext = "Deny";
						string denycolor = "#66FF33";
						if (wirnsReceive)
						{
							denytext = "Cancel";
						}
						string denydisable = "";
						// A denied own receive disables both Pause and Cancel and enables Delete;
						// any other denied transfer offers Allow. In both cases the button is red.
						if (xf.Denied)
						{
							if (wirnsReceive)
							{
								denydisable = " DISABLED ";
								disable = "";
							}
							else
							{
								denytext = "Allow";
							}
							denycolor = "#FF0000";
						}

						// If EstCompletion parses as a date more than 10 minutes in the past, the
						// row shows N/A and a rate of 0. Text such as "Complete" fails to parse
						// and is left unchanged by the empty catch.
						try
						{
							DateTime compdate = DateTime.Parse(xf.EstCompletion);
							if (compdate.AddMinutes(10) < DateTime.Now)
							{
								xf.EstCompletion = "N/A";
								xf.xferRate = 0;
							}
						}
						catch
						{
						}
						// Placeholders {0}–{7} are, in order: title, action, percent,
						// from-nickname, to-nickname, estimated completion, local last-update time
						// and rate. The popup title is pasted into the format string itself, so
						// its braces are doubled to stay literal. The Delete button calls delTrack
						// on "R" plus the key, which matches this row's ID.
						buf.AppendFormat("\n<TR CLASS=\"" + rowcolor + "\" ID=\"R" + xf.key + "\" CLASS=\"\"  STYLE=\"font-size: 10pt;font-family: verdana;\">"
							+ (fromisn == "" ? "<TD>{3}</TD>" : "<TD><A onmouseover=\"popup('" + fromisn + "','lavender')\" onmouseout=\"kill()\" HREF=\"" + frompag + "\">{3}</A></TD>")
							+ "<TD><A onmouseover=\"popup('" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(title)).Replace("{", "{{").Replace("}", "}}") + "','lavender')\" onmouseout=\"kill()\" HREF=\"javascript://\">{0}</A></TD>"
							+ "<TD>{1}</TD>"
							+ (toisn == "" ? "<TD>{4}</TD>" : "<TD><A onmouseover=\"popup('" + toisn + "','lavender')\" onmouseout=\"kill()\" HREF=\"" + topag + "\">{4}</A></TD>")
							+ "<TD ALIGN=\"RIGHT\">{2}" + pcent + "</TD>"
							+ "<TD ALIGN=\"CENTER\">{5}</TD>"
							+ "<TD>{6}</TD>"
							+ "<TD ALIGN=\"RIGHT\">{7}</TD>"
							+ "<TD STYLE=\"text-align:center\"><FORM ACTION=\"/manage/CurrentRecording2\" METHOD=\"POST\" STYLE=\"display:inline\">"
							+ "<INPUT TYPE=\"HIDDEN\" NAME=\"ROWID\" VALUE=\"" + xf.key + "\">"
							+ "<INPUT TYPE=\"HIDDEN\" NAME=\"showID\" VALUE=\"" + xf.showid + "\">"
							+ "<INPUT TYPE=\"HIDDEN\" NAME=\"showSent\" VALUE=\"" + xf.showSent + "\">"
							+ "<INPUT TYPE=\"HIDDEN\" NAME=\"wirnsReceive\" VALUE=\"" + wirnsReceive + "\">"
							+ "<INPUT TYPE=\"SUBMIT\" NAME=\"submit\" VALUE=\"Delete\""
								+ disable + "onclick=\"delTrack('R" + xf.key
								+ "')\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px; background-color: #FF0000\">",
							HttpUtility.HtmlEncode(WiRNSMain.sqlUnEscape(xf.showTitle)), xf.Action, xf.Percent, HttpUtility.HtmlEncode(nickname), HttpUtility.HtmlEncode(tonickname), xf.EstCompletion,
							WiRNSMain.MakeTime(xf.LastUpdate).ToLocalTime().ToString("G", WiRNSMain.dtf),
							xf.xferRate);
						// Pause/Resume and Deny/Cancel appear only for sends and own receives that
						// are not yet Complete, and both take denydisable.
						if (xf.Action == "Send" || wirnsReceive)
						{
							if (xf.EstCompletion != "Complete")
							{
								buf.Append("<INPUT TYPE=\"SUBMIT\" NAME=\"submit\" VALUE=\"" + pausetext + "\"" + denydisable
									+ " onclick=\"setState(this)\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px; background-color:" + pausecolor + "\">"
									+ "<INPUT TYPE=\"SUBMIT\" NAME=\"submit\" VALUE=\"" + denytext + "\"" + denydisable
									+ " onclick=\"setState(this);\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px; background-color:" + denycolor
									+ "\">");
							}
						}
						buf.Append("</FORM></TR>");
						// Row classes alternate, beginning with darkrow.
						if (rowcolor == "lightrow") { rowcolor = "darkrow"; }
						else { rowcolor = "lightrow"; }
					}
				}
			}
			catch (Exception ee)
			{
				WiRNSMain.DebugLogger.Log("DoIVSTracker(): " + ee);
			}
			// The table is closed whenever anything was written. If an exception stops the loop
			// partway, the rows already built still get the closing tag.
			if (buf.Length > 0)
			{
				buf.Append("</TABLE>");
			}
			return buf.ToString();
		}

		/// <summary>
		/// When the flag is false this returns "NoChange", which the ETracker script treats as
		/// "keep the current table". The flag is cleared on every path.
		/// </summary>
		private string DoEmailTracker()
		{
			StringBuilder buf = new StringBuilder();
			if (WiRNSMain.newEmailReceived)
			{
				string rowcolor = "darkrow";

				SQLiteConnection db = WiRNSMain.OpenDatabase();
				SQLiteCommand cmd = db.CreateCommand();
				try
				{
					// The first SELECT pairs each request with guide entries on replays whose type
					// is not 4999. A match needs the first 34 characters of title and program to
					// be equal, the guide episode to contain the requested episode or be empty,
					// and recordtime to end with showTime. Column indexes used below follow this
					// order: 0 requester, 1 isn, 2 title, 3 episode, 4 recordtime, 9 showid, 12
					// replay name, 13 status, 14 ROWID, 15 startTimeGMT, 16 source.
					cmd.CommandText = "SELECT a.requester as requester, a.isn, a.title as title, a.episode as episode, b.recordtime, b.duration, b.quality, " +
						"b.tuning, b.callSign, b.showid, b.channelID, c.ipaddress, c.name, a.status as status, a.ROWID, b.startTimeGMT, a.source FROM " +
						"sendRequests as a, replayguide as b, replays as c WHERE b.serialnumber = c.serialnumber AND c.type != '4999' AND " +
						"substr(a.title,1,34) = substr(b.program,1,34) AND ((b.episode like '%'||a.episode||'%')" +
						" OR (b.episode IS NULL or b.episode = '')) AND b.recordtime like '%'||a.showTime ";
					// With IVS off, type 4998 replays are also excluded here. The same filter is
					// added to the subquery in the branch at 286.
					if (!WiRNSMain.doIVS) {
						cmd.CommandText += " and c.type != '4998' ";
					}
					// The UNION adds requests whose title is not among the matching programs, with
					// status "Not Found", nulls for the guide columns and 0 as the start time.
					cmd.CommandText += 
						"UNION " +
						"SELECT a.requester, a.isn, a.title, a.episode, a.showTime, null, null, null, null, null, null, null, null, \"Not Found\" as status, a.ROWID, 0, a.source FROM " +
						"sendRequests as a WHERE a.title NOT IN " +
						"(SELECT b.program from replayguide as b, replays as c WHERE (b.serialnumber = c.serialnumber AND c.type != '4999' and " +
						"(substr(a.title,1,34) = substr(b.program,1,34) AND ((b.episode like '%'||a.episode||'%')" +
						" OR (b.episode IS NULL or b.episode = '')) AND b.recordtime like '%'||a.showTime)";
					// Both branches close the two open parentheses of the NOT IN subquery; only
					// the 4998 filter differs between them.
					if (WiRNSMain.doIVS) {
						cmd.CommandText+=")) ";
					} else {
						cmd.CommandText += 
							" and c.type != '4998')) ";
					}
					// This ORDER BY applies to the combined UNION result, so rows are grouped by
					// status first.
					cmd.CommandText+= 
						"order by status, requester, title, episode";

					int trkcount = 0;

					// The first row is read before any header is written, so an empty result
					// produces no table, and the do/while then handles that first row.
					IDataReader reader = cmd.ExecuteReader();
					if (reader.Read())
					{
						buf.Append("\n<BR><TABLE CELLPADDING=1 CELLSPACING=1 BORDER=1>");
						buf.Append("\n<TR><TD style=\"font-weight: bold\" COLSPAN=\"11\"><SPAN style=\"float: left\">" +
							"e-mail Show Requests</SPAN><SPAN style=\"float: right;font-weight: normal\">Updated: " + DateTime.Now.ToString("G", WiRNSMain.dtf) + "</SPAN></TD></TR>");
						buf.Append("\n<TR BGCOLOR=\"#29414A\" STYLE=\"color: white; font-weight: bold;\"><TD>Request</TD><TD>Requester</TD><TD>Program</TD><TD>Episode</TD><TD>Replay</TD><TD>Recorded</TD><TD>Duration</TD><TD>Quality</TD><TD>Status</TD><TD>Send</TD><TD>Delete</TD></TR>");
						do
						{
							trkcount++;
							// The row ID is "T" plus ROWID, which is the value the Delete button
							// passes to delTrack.
							buf.Append("\n<TR CLASS=\"" + rowcolor + "\" ID=\"T" + reader.GetString(14) + "\" style=\"vertical-align: middle;\">");
							buf.Append("<TD>" + HttpUtility.HtmlEncode(reader.GetString(16)) + "</TD>");
							buf.Append("<TD>" + HttpUtility.HtmlEncode(reader.GetString(0)) + "</TD>");
							buf.Append("<TD>" + HttpUtility.HtmlEncode(sqlUnEscape(reader.GetString(2))) + "</TD>");
							buf.Append("<TD>" + HttpUtility.HtmlEncode(sqlUnEscape(reader.GetString(3))) + "</TD>");
							buf.Append("<TD>" + HttpUtility.HtmlEncode(reader.GetString(12)) + "</TD>");
							string rectime = reader.GetString(4);
							// A positive startTimeGMT is read as a Windows file time and replaces
							// the raw recordtime with a local short date plus " h:mm tt". Not
							// Found rows carry 0 and keep the showTime text, and a failed
							// conversion also keeps the raw text.
							if (reader.GetInt64(15) > 0)
							{
								try
								{
									DateTime rt1 = DateTime.FromFileTimeUtc(reader.GetInt64(15));
									DateTime rt2 = rt1.ToLocalTime();
									rectime = rt2.ToString("d", WiRNSMain.dtf) + rt2.ToString(" h:mm tt");
								}
								catch
								{}
							}
							buf.Append("<TD ALIGN=\"RIGHT\">" + HttpUtility.HtmlEncode(rectime) + "</TD>");
							buf.Append("<TD ALIGN=\"CENTER\">" + reader.GetString(5) + "</TD>");
							buf.Append("<TD>" + reader.GetString(6) + "</TD>");
							buf.Append("<TD>" + reader.GetString(13) + "</TD>");
							string disable = "";
							// Send is enabled only for "Pending" requests; a "Sent" request shows
							// a disabled "Sent" label.
							if (reader.GetString(13) != "Pending") { disable = " DISABLED "; }
							string rbutton = "Send";
							if (reader.GetString(13) == "Sent") { rbutton = "Sent"; }
								// The hidden fields post the request's title, episode, ROWID,
								// requester, source, showID, ISN and replay back to
								// CurrentRecording2.
								buf.AppendFormat(
									"\n<FORM ACTION=\"/manage/CurrentRecording2\" METHOD=\"POST\">"
									+ "<TD ALIGN=\"CENTER\">"
									+ "<INPUT TYPE=\"HIDDEN\" NAME=\"title\" VALUE=\"" + HttpUtility.HtmlEncode(reader.GetString(2)) + "\">"
									+ "<INPUT TYPE=\"HIDDEN\" NAME=\"episode\" VALUE=\"" + HttpUtility.HtmlEncode(reader.GetString(3)) + "\">"
									+ "<INPUT TYPE=\"HIDDEN\" NAME=\"ROWID\" VALUE=\"" + HttpUtility.HtmlEncode(reader.GetString(14)) + "\">"
									+ "<INPUT TYPE=\"HIDDEN\" NAME=\"requester\" VALUE=\"" + HttpUtility.HtmlEncode(reader.GetString(0)) + "\">"
									+ "<INPUT TYPE=\"HIDDEN\" NAME=\"source\" VALUE=\"" + HttpUtility.HtmlEncode(reader.GetString(16)) + "\">"
									+ "<INPUT TYPE=\"HIDDEN\" NAME=\"showID\" VALUE=\"" + HttpUtility.HtmlEncode(reader.GetString(9)) + "\">"
									+ "<INPUT TYPE=\"HIDDEN\" NAME=\"ISN\" VALUE=\"" + HttpUtility.HtmlEncode(reader.GetString(1)) + "\">"
									+ "<INPUT TYPE=\"HIDDEN\" NAME=\"replay\" VALUE=\"" + HttpUtility.HtmlEncode(reader.GetString(12)) + "\">"
									+ "<INPUT TYPE=\"SUBMIT\" NAME=\"Request\" VALUE=\"" + rbutton + "\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px; background-color: #66FF33; vertical-align:middle;\"\""
									+ disable + "></TD></FORM>");

							buf.Append("\n<FORM ACTION=\"/manage/CurrentRecording2\" METHOD=\"POST\">"
								+ "<TD ALIGN=\"CENTER\">"
								+ "<INPUT TYPE=\"HIDDEN\" NAME=\"ROWID\" VALUE=\"" + reader.GetString(14) + "\">"
								+ "<INPUT TYPE=\"SUBMIT\" NAME=\"Request\" VALUE=\"Delete\" onclick=\"delTrack('T"
								+ reader.GetString(14) + "')\" STYLE=\"font-size: 7pt;font-family: verdana;width: 45px; background-color: #FF0000; vertical-align:middle;\"></TD></FORM>");
							buf.Append("</TR>");
							if (rowcolor == "darkrow") { rowcolor = "lightrow"; }
							else { rowcolor = "darkrow"; }
						} while (reader.Read());
						buf.Append("</TABLE>");
					}
					// The reader is closed only when no exception occurs, while the connection
					// close below runs in both cases.
					reader.Close();
				}
				catch (Exception ee)
				{
					WiRNSMain.DebugLogger.Log("Email Tracker: " + ee);
				}
				db.Close();
			}
			else
			{
				buf.Append("NoChange");
			}
			// Clearing the flag here also covers the NoChange branch, so only a fresh set makes
			// the next call rebuild the table.
			WiRNSMain.newEmailReceived = false;
			return buf.ToString();
		}

		/// <summary>
		/// Returns the complete tracker page. The e-mail settings are read before the try block, so
		/// a failure there reaches the caller instead of the fallback message.
		/// </summary>
		private string DisplayIVSTracker()
		{
			RegistryKey emailsk = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\email", true);

			bool doPoopli = Convert.ToBoolean((string)emailsk.GetValue("Poopli", "false"));

			// CheckInterval is given in minutes and turned into milliseconds, so 5 gives 300000. A
			// value of 0 means no timed e-mail polling, and the mailbox is checked synchronously
			// each time the page is built.
			int checkInterval = 1000 * 60 * Convert.ToInt32(emailsk.GetValue("CheckInterval", 0));
			bool doCheckEmail = Convert.ToBoolean((string)emailsk.GetValue("CheckEmail", "false"));

			StringBuilder buf = new StringBuilder();
			if (doCheckEmail)
			{
				if (checkInterval == 0)
				{
					Email.CheckEmail();
				}
			}
			try
			{
				string title = "";

				RegistryKey config = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration", true);
				// TrackerFreq is the IVS refresh period in seconds, 60 when not set.
				int TrackerFreq = Convert.ToInt32(config.GetValue("IVSTrackerFrequency", 60));

				buf.Append("\n<title>WiRNS - IVSTracker: " + title + "</title>");
				buf.Append("\n<TABLE CLASS=\"pageheader\" BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\">" +
					"<TR><TD><IMG SRC=\"/img/guideimage/?color=banner1&type=WiRNS\">" +
					"<FONT FACE=\"Verdana\" SIZE=\"3\" WIDTH=\"99%\">IVSTracker: " + title + "</FONT>" +
					"</TD><TD align=\"right\"><FONT FACE=\"Verdana\" SIZE=\"2\">Date: " + DateTime.Now.ToString("G", WiRNSMain.dtf) +
					"</FONT></TD></TR></TABLE>");

				// setState relabels a clicked button before its form posts: Pause becomes a red
				// Resume, Deny becomes a red Allow, Allow becomes a green Deny, and Cancel stays
				// Cancel but turns red. Any other label, such as Resume or Accept, becomes a green
				// Pause.
				buf.Append("\n<SCRIPT LANGUAGE=\"JavaScript\">function setState(button) " +
					"{var btext=button.value;\n" +
					"var newv='Pause';\n" +
					"var newc='#66FF33';\n" +
					"switch(btext){\n" +
					"case 'Pause': \n" +
					"newv='Resume';newc='#FF0000';break;\n" +
					"case 'Deny': \n" +
					"newv='Allow';newc='#FF0000';break; \n" +
					"case 'Allow': \n" +
					"newv='Deny';break; \n" +
					"case 'Cancel': \n" +
					"newv='Cancel';newc='#FF0000';break;} \n" +
					"button.value=newv; button.style.background=newc;}\n" +
					"</script>");

				// popUp opens URL in a fixed-size window named from the current timestamp, so each
				// call gets a new window.
				buf.Append("\n<SCRIPT LANGUAGE=\"JavaScript\">function popUp(URL) {\n" +
					"day = new Date();\n" +
					"id = day.getTime();\n" +
					"eval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=0,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=1,width=530,height=420,left = 262,top = 134');\");}\n" +
					"</script>");

				// delTrack hides the row with the given ID and renames it to 'gone', so it
				// disappears before the Delete form's response arrives.
				buf.Append("\n<SCRIPT LANGUAGE=\"JavaScript\">function delTrack(TR) {var allT=document.getElementsByName(TR); var x=0; for(x in allT){var tline = document.getElementById(TR); tline.style.display = 'none'; tline.id='gone';}}\n" +
					"</script>" +
					"</DIV>" +
					"<BR>");

				buf.Append("\n<SCRIPT language=JavaScript>contentTop();</SCRIPT>");

				// TRACKER
				if (WiRNSMain.config.IVSTracker)
				{
					// ITracker makes a synchronous, no-store GET to /manage/IVSTracker and puts
					// the response into the IVSTRACKER div. When e-mail checking is on it also
					// calls ETracker, so both tables refresh on one timer, and it resets the
					// countdown to TrackerFreq+10.
					buf.Append("\n<SCRIPT LANGUAGE=\"JavaScript\">\n" +
						"function ITracker() {\n" +
						"var div = document.getElementById('IVSTRACKER'); \n");

					buf.Append("\ntry{ xmlhttp=new ActiveXObject('Microsoft.XMLHTTP');} catch(e) {try { xmlhttp = new XMLHttpRequest();} catch(E) { try { xmlhttp = window.createRequest();} catch(eE){}}}\n" +
						"xmlhttp.open('GET','/manage/IVSTracker',false);\n" +
						"xmlhttp.setRequestHeader('Cache-Control','no-store');\n" +
						"xmlhttp.send(null);\n" +
						"div.innerHTML=xmlhttp.responseText;");

					if (doCheckEmail)
					{
						buf.Append("ETracker();");
					}

					buf.Append("\n(document.getElementById(\"refresh\")).innerHTML = \"" + (TrackerFreq + 10) + "\";");
					buf.Append("}\n</script>\n");

					// doIVSInterval runs ITracker every TrackerFreq seconds. countdown lowers the
					// shown number by 10 every 10 seconds and by 1 every second once it falls
					// below 20. Starting from 70, the display shows 60, 50, 40, 30, 20, 10, then
					// 9, 8 and so on, until ITracker writes a new value.
					buf.Append("<SCRIPT LANGUAGE=\"JavaScript\">function doIVSInterval() {\n" +
						"interval = setInterval(\"ITracker()\"," + (TrackerFreq * 1000) + ");\n}\n" +
						"function countdown() {\n" +
						"var d = document.getElementById('refresh'); \n" +
						"t = parseInt(d.innerHTML); \n" +
						"var cd = 10; \n" +
						"if(t < 20) {cd = 1;} \n" +
						"d.innerHTML = (t-cd); \n" +
						"if((t-cd) < 20) {cd = 1;} \n" +
						"setTimeout(\"countdown()\",(cd*1000)); \n" +
						"}\n</script>\n");
				}
				if (doCheckEmail)
				{
					// ETracker is needed when ITracker calls it or when it polls on its own timer.
					// It leaves the div unchanged when the response is "NoChange".
					if (WiRNSMain.config.IVSTracker || checkInterval > 0)
					{
						buf.Append("\n<SCRIPT LANGUAGE=\"JavaScript\">\n" +
							"function ETracker() {\n" +
							"var div = document.getElementById('EmailTRACKER'); \n");

						buf.Append("\ntry{ xmlhttp=new ActiveXObject('Microsoft.XMLHTTP');} catch(e) {try { xmlhttp = new XMLHttpRequest();} catch(E) { try { xmlhttp = window.createRequest();} catch(eE){}}}\n" +
							"xmlhttp.open('GET','/manage/EmailTracker',false);\n" +
							"xmlhttp.setRequestHeader('Cache-Control','no-store');\n" +
							"xmlhttp.send(null);\n" +
							"resp=xmlhttp.responseText;\n" +
							"if(resp != 'NoChange') {div.innerHTML=resp;}" +
							"}\n</script>\n");
						// E-mail gets its own timer only when the IVS tracker is off and an
						// interval is set; otherwise it refreshes along with ITracker.
						if ((!WiRNSMain.config.IVSTracker) && checkInterval > 0)
						{
							buf.Append("\n<SCRIPT LANGUAGE=\"JavaScript\">function doMailInterval() {" +
								"minterval = setInterval(\"ETracker()\"," + checkInterval + ");" +
								"}\n</script>");
						}
					}
				}
				buf.Append(WiRNSMain.pupWindow);

				if (WiRNSMain.config.IVSTracker)
				{
					buf.Append("\n<DIV ID=\"IVSTRACKER\">" + DoIVSTracker() + "</DIV>");
				}
				if (doCheckEmail)
				{
					// Setting the flag first makes the page's initial e-mail table always render
					// instead of "NoChange".
					WiRNSMain.newEmailReceived = true;
					buf.Append("\n<DIV ID=\"EmailTRACKER\">" + DoEmailTracker() + "</DIV>");
					if ((!WiRNSMain.config.IVSTracker) && checkInterval > 0)
					{
						buf.Append("\n<SCRIPT language=JavaScript>doMailInterval();</SCRIPT>");
					}
				}
				if (WiRNSMain.config.IVSTracker)
				{
					// The initial countdown uses TrackerFreq+10, the same value ITracker writes
					// after each refresh.
					buf.Append("\n<BR>Tracker refreshes in <SPAN ID=\"refresh\">" + (TrackerFreq + 10) + "</SPAN> seconds<BR>");
					buf.Append("\n<SCRIPT language=JavaScript>doIVSInterval();</SCRIPT>");
					buf.Append("\n<SCRIPT language=JavaScript>countdown();</SCRIPT>");
				}

				buf.Append("\n<BR><FONT FACE=\"Verdana\" COLOR=\"black\" SIZE=\"2\"><I>IVSTracker data refreshes every " + TrackerFreq + " seconds.</I><BR></FONT><BR>");
				buf.Append("\n</BODY></HTML>\n");
			}
			catch (Exception ee)
			{
				WiRNSMain.DebugLogger.Log("DoIVSTracker: " + ee);
				// On any failure the partly built page is thrown away and only a retry message is
				// returned.
				buf = new StringBuilder();
				buf.Append("\n<BR>Unable to display the IVSTracker Data.  Please try again");
			}

			return (buf.ToString());
		}

		/// <summary>
		/// Returns a text summary of a scheduled show. It returns "" unless the replay is found,
		/// has a type of at least 4000 that is not 4998 or 4999, and showid is longer than 8
		/// characters, which is then read as a Unix time.
		/// </summary>
		private string SendShowData(string serialnumber, string showid)
		{
			string ret = "";
			DateTime now = DateTime.Now;
			long nowunix = WiRNSMain.UnixTime(now.ToUniversalTime());
			try
			{
				ReplayType rep = WiRNSMain.FindReplay(serialnumber);
				if (rep != null && rep.rtvtype != 4998 && rep.rtvtype != 4999 && rep.rtvtype >= 4000)
				{
					SQLiteConnection db = WiRNSMain.OpenDatabase();
					long unixtime;
					SQLiteCommand cmd = db.CreateCommand();
					string nowstring = Convert.ToString(WiRNSMain.UnixTime(DateTime.Now.ToUniversalTime()));
					if (showid.Length > 8)
					{
						unixtime = Convert.ToInt64(showid);
						cmd.CommandText = "SELECT DISTINCT a.tuning, a.unixtime, a.conflict, b.title, b.subtitle, b.description, d.unixduration, d.station, a.priority, a.program, " +
							"a.provider, a.PrePad, a.PostPad, a.channelType, a.autorecord, c.name, a.channelID, a.daysofweek, a.category, c.type, a.keep FROM todo AS a, " +
							"programs AS b, replays AS c, schedules as d WHERE c.name='" + (rep.name ?? "").Replace("'", "''") + "' AND a.serialnumber=c.serialnumber AND d.station=a.station AND b.id=a.program AND " +
							"d.program=a.program AND (a.unixtime >= " + unixtime + "-a.showduration) AND (a.unixtime < " + unixtime + "+a.showduration) AND " +
							"a.unixtime=d.unixtime AND a.conflict=0";

						IDataReader sreader = cmd.ExecuteReader();
						while (sreader.Read())
						{
							// The start time is moved back by PrePad and the duration extended by
							// PostPad, both stored as text. A start of 1000 with PrePad "60", a
							// duration of 1800 and PostPad "120" gives stime 940 and duration
							// 1920, so the show counts as current while now is at most 2860.
							int stime = sreader.GetInt32(1) - Convert.ToInt32(sreader.IsDBNull(11) ? "0" : sreader.GetString(11));

							int duration = sreader.GetInt32(6) + Convert.ToInt32(sreader.IsDBNull(12) ? "0" : sreader.GetString(12));
							if ((stime+duration) >= nowunix)
							{

								int add = 0;
								int rtvID = sreader.GetInt32(16);
								// The tuning offset comes from whichever of the replay's three
								// inputs matches the provider column; if none matches, it is 0.
								if (rep.input1 == sreader.GetString(10))
								{
									add = WiRNSMain.config.Offset1;
								}
								else
								{
									if (rep.input2 == sreader.GetString(10))
									{
										add = WiRNSMain.config.Offset2;
									}
									else
									{
										if (rep.input3 == sreader.GetString(10))
										{
											add = WiRNSMain.config.Offset3;
										}
									}
								}
								int tuning = sreader.GetInt32(0);
								int newtune = tuning + add;
								int signalType = sreader.GetInt32(13);
								// ret is overwritten for each row, so the last row read decides
								// the result, whether a summary or "Recording already ended.".
								ret = "Title: " + (sreader.IsDBNull(3) ? "" : sqlUnEscape(sreader.GetString(3)));
								ret += "<BR>Episode: " + (sreader.IsDBNull(4) ? "" : sqlUnEscape(sreader.GetString(4)));
								ret += "<BR>Description: " + (sreader.IsDBNull(5) ? "" : sqlUnEscape(sreader.GetString(5)));
								ret += "<BR>Tuning: " + Convert.ToString(newtune);
								ret += "<BR>StartTime: " + stime;
								ret += "<BR>Duration: " + duration;
							}
							else
							{
								ret = "Recording already ended.";
							}
						}
						sreader.Close();
					}
					db.Close();
				}
			}
			catch (Exception ebailout)
			{
				WiRNSMain.DebugLogger.Log("DoWhatsUp: " + ebailout);
				// Any exception, including a showid that is not numeric, gives "No Data.".
				return "No Data.";
			}
			return ret;
		}

		private string ReplayGuideShow(string requestValues, bool localIP)
		{
            // reconstruct the request so that ManageReplayShow can process it
			string x = this.ManageReplayShow(requestValues + "&submit=Submit", localIP);
			// if found, then return that, else return 204
			if (x.IndexOf("been deleted") > 0 || x.Contains("appended to schedule"))
			{
				// The return value is a raw HTTP response: a status line, a blank line, then the
				// ManageReplayShow output as the body.
				return "HTTP/1.1 200 OK\r\n\r\n" + x;
			}
			else
			{
				return "HTTP/1.1 204 OK\r\n\r\n";
			}
		}
	}
}
