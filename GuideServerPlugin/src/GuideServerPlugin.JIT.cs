/*
 * Builds the JIT list web page and records Do Not Record Again (DNRA) entries. DisplayJITlist
 * reads an optional "days" setting, saves it in the registry, queries the database for matching
 * shows in that many days ahead, and renders them as an HTML table. Each row carries buttons that
 * call /manage/AddToDNRA through script or open a SlotRequest popup. UpdateJitMatchRecord reads
 * the same hex-encoded title, episode, description and part fields that the DNRA buttons send,
 * inserts them into dnra_programs, and returns a short page that refreshes back to
 * /manage/JITlist.
 */
using System;
using System.Text;
using System.Data;
using System.Web;
using System.Text.RegularExpressions;
using Finisar.SQLite;
using Microsoft.Win32;


using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using WiRNS;

namespace WiRNS
{
	/// <summary>
	/// The GuideServer for ReplayTV replacement
	/// </summary>
	public partial class GuideServerPlugin
	{
		private static string DisplayJITlist(string requestValues)
		{
            // Paired with deQueue in the finally block, so the queue slot is released on every
            // exit path, including exceptions.
            WiRNSMain.waitForQueue(30);
			SQLiteConnection dbc = null;
			IDbTransaction myTransaction = null;
			IDataReader dr = null;
			try
			{

			// check for do not record all exclude list
			RegistryKey wirnsKey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration",true);
			// Only the "days" key is acted on. It is written to JITdays, so the chosen lookahead
			// persists for later requests that carry no parameters.
			if (requestValues != null)
			{
				foreach (string parameters in requestValues.Split('&'))
				{
					string[] keyVal = parameters.Split('=');
					switch (keyVal[0])
					{
						case "days":
							wirnsKey.SetValue("JITdays",keyVal[1]);
							break;
					}
				}
			}
			// Falls back to 14 when the registry value is unset. For example, days=3 gives a
			// lookahead of 3, and endUnixTime becomes now + 259200.
			int lookaheadDays = Convert.ToInt32(wirnsKey.GetValue("JITdays","14"));

			StringBuilder o = new StringBuilder();
            DateTime n = DateTime.Now;
            // The header date is cut to the whole hour, so 14:37 is shown as 14:00.
            int year = n.Year, month = n.Month, day = n.Day, hour = n.Hour;

			dbc = WiRNSMain.OpenDatabase();
			
			SQLiteCommand Sql = dbc.CreateCommand();
			o.Append("<title>WiRNS - Upcoming JIT List</title></DIV>");
			o.Append(WiRNSMain.pupWindow);
			o.Append("<SCRIPT language=JavaScript>contentTop();</SCRIPT>");
			o.Append("\n<SCRIPT LANGUAGE=javascript>");
			o.Append("\nfunction dnraNow(params) {");
			o.Append("\n\tvar baseURL= \"/manage/AddToDNRA\";");
			o.Append("\n\ttry{ xmlhttp=new ActiveXObject('Microsoft.XMLHTTP');}");
			o.Append("\n\tcatch(e) {try { xmlhttp = new XMLHttpRequest();}");
			o.Append("\n\tcatch(E) { try { xmlhttp = window.createRequest();}");
			o.Append("\n\tcatch(eE){}}}");
			o.Append("\n\txmlhttp.open('GET',baseURL + params,false);");
			o.Append("\n\txmlhttp.setRequestHeader('Cache-Control','no-store');");
			o.Append("\n\txmlhttp.send(null);");
			o.Append("\n\tvar resp = xmlhttp.responseText;");
			// Success means the response contains "Added to DNRA list:" somewhere after position
			// 0, which is the wording of the page UpdateJitMatchRecord returns.
			o.Append("\n\tif(resp.indexOf('dded to DNRA list:') > 0) ");
			o.Append("\n\treturn true; else return false;}");
			o.Append("\n</SCRIPT>");
			
			o.Append("<SCRIPT LANGUAGE=\"JavaScript\">function popUp(URL) {\nday = new Date();\nid = day.getTime();\neval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=0,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=1,width=530,height=420,left = 262,top = 134');\");}\n</script>");
					
			o.Append("<TABLE CLASS=\"pageheader\" BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR>");
			o.Append("<TD><IMG SRC=\"/img/guideimage/?color=banner1&type=WiRNS\"><FONT FACE=\"Verdana\" SIZE=\"3\" WIDTH=\"99%\">JIT List</FONT></TD>");
			o.Append("<TD align=\"right\"><FONT FACE=\"Verdana\" SIZE=\"2\"> Date: " + String.Format("{0:yyyy-MM-dd HH:mm}",new DateTime(year, month, day, hour, 0, 0, 0)) + "</FONT></TD>");
			o.Append("</TR></TABLE>");
			
			// The 8 columns are Time, Length, Channel, Title and Episode, plus three action cells
			// under one COLSPAN=3 header. The replay column raises this to 9.
			int titleStyleColspan = 8; // default number of columns for the display header
			string titleStyleReplay = ""; // title style replay column
			int replayTally = 0;
			
            // check replays to see if we need to add more columns
			for(int index = 0; index < WiRNSMain.replays.Count; index++) {
				WiRNS.Replay.ReplayType replay = (WiRNS.Replay.ReplayType)WiRNSMain.replays.GetByIndex(index);
				// Counts enabled, JIT-enabled replays whose rtvtype is 4000 or above, excluding
				// 4998 and 4999.
				if (replay.rtvtype != 4998 && replay.rtvtype != 4999 && replay.rtvtype >= 4000 && replay.doJIT && replay.enabled )
				{
					replayTally++;
				}
			}
			
            // if more than one replay is selected for jit, add a column to be displayed
			if (replayTally > 1) // add replay header
			{
				titleStyleReplay = "<TD>Replay</TD>";
				titleStyleColspan = 9;
			}
			
			o.Append("<DIV ID=\"up\"><TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2 WIDTH=\"100%\" STYLE=\"font-size: 10pt;font-family: verdana;\">");
			o.Append("<FORM METHOD=\"POST\" ACTION=\"/manage/JITlist\"><TR STYLE=\"font-weight:bold\">");
			string feedIcon = "";
			if (WiRNSMain.doRSS)
			{
				feedIcon = "<a href=\"/RSS/JITLog\" target=\"_blank\"><IMG SRC=\"/img/guideimage/?color=rss&type=feed\" border=0 alt=\"WiRNS JIT Log Feed.\"/></a>";
			}
			o.Append("<TD COLSPAN=\"3\">Upcoming Matching Shows</TD>");
			// This cell spans every column after the first three, so its width follows
			// titleStyleColspan.
			o.Append("<TD COLSPAN=\"" + (titleStyleColspan - 3) + "\">Display Days:&nbsp;<SELECT NAME=\"days\">");
			// Offers 1 to 14 days. A stored value outside that range matches no option, so the
			// browser shows the first one.
			for(int k = 1; k < 15; k++)
			{
				string selected="";
				if (k == lookaheadDays)
					selected = "SELECTED=\"selected\"";
				o.Append("<OPTION " + selected + " VALUE=\"" + k + "\">" + k);
			}
			o.Append("</SELECT>&nbsp;<INPUT TYPE=\"submit\" STYLE=\"width:33px;\" VALUE=\"List\">&nbsp;" + feedIcon + "</TD></TR></FORM>");
			o.Append("\n<TR STYLE=\"font-weight:bold\"><TD ALIGN=\"CENTER\">Time</TD><TD>Length</TD><TD>Channel</TD>" + titleStyleReplay + "<TD>Title</TD><TD>Episode</TD><TD COLSPAN=\"3\">Match Actions</TD></TR>");
			
			// The window is in UTC Unix seconds, with 86400 seconds per day.
			int currentUnixTime = WiRNSMain.UnixTime(DateTime.Now.ToUniversalTime());
			int endUnixTime = currentUnixTime + (lookaheadDays * 86400);
			
			// dnra.db is attached on this same connection before the query runs, so its tables are
			// reachable under the alias dnra.
			Sql.CommandText = "ATTACH DATABASE '" + WiRNSMain.aPath + "\\dnra.db' AS dnra";
			Sql.ExecuteNonQuery();
			
			// The read runs inside this transaction. It is committed after the reader closes, or
			// rolled back in the catch block.
			myTransaction = dbc.BeginReaderTransaction();

			string prevTitle = "";
			string prevEpTitle = "";
			string rowColor = "darkrow";
			SQLiteCommand cmd = Sql;
			cmd.CommandText = WiRNSMain.JITMatchQuery(currentUnixTime, endUnixTime);

			// Starting two days back sets beforeTime apart from rows in a window that starts now,
			// so the first shown row gets a date header and is not treated as a repeat.
			DateTime beforeTime = DateTime.Now.AddDays(-2);
			
			dr = Sql.ExecuteReader();
			// Counts every row read, including rows that InJITHours filters out. Row IDs R1, R2…
			// are therefore unique but can skip numbers.
			long currentRow = 0;
			while (dr.Read())
			{
				currentRow++;
				// Column 0 is a Unix time. The local copy drives display and grouping, while the
				// Schedule button uses recordTime as returned by MakeTime.
				DateTime recordTime = WiRNSMain.MakeTime(dr.GetInt32(0));
				DateTime recordTimeLocal = recordTime.ToLocalTime();

				// Rows outside the hours given by columns 6 and 7 are skipped entirely and leave
				// beforeTime, prevTitle and prevEpTitle unchanged.
				if (WiRNSMain.InJITHours(recordTimeLocal, dr.GetString(6), dr.GetString(7)))
				{
					int partNumber, partTotal = 0;
					partNumber = dr.GetInt32(11);
					partTotal = dr.GetInt32(12);
					// A date banner is emitted whenever the local date differs from that of the
					// previous shown row.
					if (recordTimeLocal.Date.Equals(beforeTime.Date) == false)
						o.Append("\n<TR><TD BGCOLOR=\"#214563\" COLSPAN=\"" + titleStyleColspan + "\"><FONT FACE=\"Verdana\" COLOR=\"white\" SIZE=\"2\"><B>" + recordTimeLocal.ToString("dddd, MMMM d yyyy") + "</B></TD></TR>");

					// A row with the same start time, title (column 4) and episode (column 9) as
					// the previous shown row is skipped, which drops back-to-back repeats of one
					// program.
					if (recordTimeLocal.Equals(beforeTime) == false || prevTitle != dr.GetString(4) || prevEpTitle != dr.GetString(9))
					{
						// Alternates the row colour once per emitted row.
						if (rowColor == "darkrow")
							rowColor = "lightrow";
						else rowColor = "darkrow";
						string ts1 = recordTimeLocal.ToString("t",WiRNSMain.dtf);
						// A different show starting at the same time as the previous one leaves
						// the time cell blank, so simultaneous shows group under one time.
						if(recordTimeLocal.Equals(beforeTime))
							ts1 = "";
						o.Append("\n<TR ID=\"R" + currentRow + "\" CLASS=\"" + rowColor + "\" VALIGN=\"TOP\">");
						o.Append("\n<TD ALIGN=\"RIGHT\" STYLE=\"width:80px\">" + ts1 + "</TD>");
						// Column 1 is in seconds and is divided with integer division, so 5400
						// shows as 90 m.
						o.Append("\n<TD>" + dr.GetInt32(1)/60 + " m</TD>");
						o.Append("\n<TD>" + dr.GetString(2) + "</TD>");
						if (titleStyleReplay != "")
							o.Append("\n<TD>" + WiRNSMain.sqlUnEscape(dr.GetString(5)) + "</TD>"); // replay name column
						o.Append("\n<TD><A HREF=/manage/ShowSearch?option=is&field=title&showtitle=" + HttpUtility.UrlEncode(dr.GetString(4)) + " target=\"_blank\">" + HttpUtility.HtmlEncode(WiRNSMain.sqlUnEscape(dr.GetString(4))) + "</A></TD>");
						// The episode cell takes one of three forms: an episode title with a
						// description popup when there is an episode or a positive part number,
						// otherwise the plain description, otherwise "-".
						if (WiRNSMain.sqlUnEscape(dr.GetString(9)) != "-" || partNumber > 0)
						{
							// Quotes are escaped so the description can sit inside the
							// single-quoted script string within a double-quoted attribute. A
							// double quote becomes two escaped single quotes.
							string fullEpisode = WiRNSMain.sqlUnEscape(dr.GetString(10)).Replace("'","\\'").Replace("\"","\\'\\'");
							string episodeTitle = WiRNSMain.sqlUnEscape(dr.GetString(9));
							// For example, part 2 of 3 renders as "Title (Part 2 of 3)".
							if (partNumber > 0)
								episodeTitle += " (Part " + partNumber + " of " + partTotal + ")";
							o.Append("\n<TD><A onmouseover=\"popup('" + fullEpisode + "','lavender')\" onmouseout=\"kill()\" HREF=\"javascript://\">" + HttpUtility.HtmlEncode(episodeTitle) + "</A></TD>");
						}
						else if (WiRNSMain.sqlUnEscape(dr.GetString(10)) != "")
							o.Append("\n<TD>" + HttpUtility.HtmlEncode(WiRNSMain.sqlUnEscape(dr.GetString(10))) + "</TD>");
						else
							o.Append("\n<TD>-</TD>");

						// DNRA episode
						o.Append("\n<TD STYLE=\"width:66px;\">");
						string questionImg = "<IMG BORDER=\"0\" SRC=\"/img/guideimage/?color=help&type=questionmark\" TITLE=\"REPLACE_ME\">";
						string questionMark = "Adds this episode for this title to the Do Not Record Again (DNRA) list now, so that it will not be scheduled by Just In Time Recording";
						o.Append("\n  " + questionImg.Replace("REPLACE_ME", questionMark));
						// On success the onclick handler disables the button and sets the row's
						// class to 'deleted'. The request fields are hex-encoded after unescaping.
						o.Append("\n  <INPUT TYPE=\"BUTTON\" NAME=\"DNRAnow" + currentRow + "\" VALUE=\"DNRA\" STYLE=\"font-size: 7pt;height:18px;width:46px;\"");
						o.Append(" ONCLICK=\"if(dnraNow('");
						o.Append("?title=" + WiRNSMain.EncodeHex(WiRNSMain.sqlUnEscape(dr.GetString(4)))); // title
						o.Append("&episode=" + WiRNSMain.EncodeHex(WiRNSMain.sqlUnEscape(dr.GetString(9)))); // episode
						o.Append("&description=" + WiRNSMain.EncodeHex(WiRNSMain.sqlUnEscape(dr.GetString(10)))); // description
						o.Append("&partNumber=" + partNumber); // partNumber
						o.Append("&partTotal=" + partTotal); // partTotal
						o.Append("')) {this.disabled = true; document.getElementById('R" + currentRow + "').className='deleted';}\"");
						o.Append(">");
						o.Append("\n</TD>");

						// DNRA title
						o.Append("\n<TD STYLE=\"width:80px;\">");
						questionMark = "Adds this title (ALL EPISODES) to the Do Not Record Again (DNRA) list";
						o.Append("\n  " + questionImg.Replace("REPLACE_ME", questionMark));
						o.Append("\n  <INPUT TYPE=\"BUTTON\" NAME=\"DNRAall" + currentRow + "\" VALUE=\"DNRA ALL\" STYLE=\"font-size: 7pt;height:18px;width:56px;\"");
						o.Append(" ONCLICK=\"if(dnraNow('");
						o.Append("?title=" + WiRNSMain.EncodeHex(WiRNSMain.sqlUnEscape(dr.GetString(4)))); // title
						// Sends a literal % as the episode for the whole-title entry, together
						// with the title.
						o.Append("&episode=" + WiRNSMain.EncodeHex("%")); // episode
						o.Append("')) {this.disabled = true; document.getElementById('R" + currentRow + "').className='deleted';}\"");
						o.Append(">");
						o.Append("\n</TD>");

						// schedule now
						o.Append("\n<TD STYLE=\"width:74px;height=1px;\">");
						questionMark = "Schedules this episode on your ReplayTV now, so that it will not lose to Just In Time Recording scheduling conflicts";
						o.Append("\n  " + questionImg.Replace("REPLACE_ME", questionMark));
						o.Append("\n  <INPUT TYPE=\"BUTTON\" NAME=\"ScheduleNow" + currentRow + "\" VALUE=\"Schedule\" STYLE=\"font-size: 7pt;height:18px;width:50px;\"");
						o.Append(" ONCLICK=\"javascript:popUp('/manage/SlotRequest");
						// The popup receives the start time both as a Unix time and as separate
						// year, month, day, hour and minute fields from recordTime, plus column 3
						// as tmsid and the duration in minutes.
						o.Append("?ShowTime=" + WiRNSMain.UnixTime(recordTime));
						o.Append("&tmsid=" + dr.GetInt32(3));
						o.Append("&year=" + recordTime.Year);
						o.Append("&month=" + recordTime.Month);
						o.Append("&day=" + recordTime.Day);
						o.Append("&hour=" + recordTime.Hour);
						o.Append("&minute=" + recordTime.Minute);
						o.Append("&duration=" + dr.GetInt32(1)/60);
						o.Append("&title=" + WiRNSMain.EncodeHex(WiRNSMain.sqlUnEscape(dr.GetString(4)))); // title
						o.Append("&subtitle=" + WiRNSMain.EncodeHex(WiRNSMain.sqlUnEscape(dr.GetString(9)))); // episode
						string Rtag = "";
						// When column 13 is "true", " (Repeat)" is appended to the description
						// before it is unescaped and encoded.
						if (dr.GetString(13) == "true")
							Rtag = " (Repeat)";
						o.Append("&description=" + WiRNSMain.EncodeHex(WiRNSMain.sqlUnEscape(dr.GetString(10) + Rtag))); // description
						o.Append("&keep=0");
						o.Append("&replayid=" + WiRNSMain.sqlUnEscape(dr.GetString(5)));
						o.Append("&guaranteed=0"); // guaranteed
						o.Append("&recordtype=3"); // recordType
						o.Append("')\"");
						o.Append(">");
						o.Append("\n</TD>");

						o.Append("\n</TR>");
					}

					beforeTime = recordTimeLocal;
					prevTitle = dr.GetString(4);
					prevEpTitle = dr.GetString(9);
				}
			}
			// The reader is closed before commit so the transaction can finish.
			dr.Close();
			myTransaction.Commit();
			o.Append("</TABLE></DIV></BODY></HTML>");
			return(o.ToString());
			}
			catch
			{
				if (dr != null)
					dr.Close();
				if (myTransaction != null)
					myTransaction.Rollback();
				// Rethrows after cleanup. The finally block still closes the connection and
				// releases the queue.
				throw;
			}
			finally
			{
				if (dbc != null)
					dbc.Close();
				WiRNSMain.deQueue();
			}
		}
		/// <summary>
		/// Returns an empty string without touching the database when requestValues is null.
		/// </summary>
		private string UpdateJitMatchRecord(string requestValues)
		{
			StringBuilder output = new StringBuilder();
			if (requestValues != null)
			{
				// The title defaults to "", and every other field stays null when its key is
				// absent.
				string pgmId = null, episodeTitle, pgmTitle = "", pgmDescription = null, partNumber = null, partTotal = null;

				foreach (string parameters in requestValues.Split('&'))
				{
					string[] keyVal = parameters.Split('=');
					switch (keyVal[0])
					{
						case "title":
							pgmTitle = WiRNSMain.DecodeHex(keyVal[1]);
							break;
						case "episode":
							pgmId = WiRNSMain.DecodeHex(keyVal[1]);
							break;
						case "description":
							pgmDescription = WiRNSMain.DecodeHex(keyVal[1]);
							break;
						case "partNumber":
							partNumber = keyVal[1];
							break;
						case "partTotal":
							partTotal = keyVal[1];
							break;
					}
				}
				// An episode of "-" or "" is stored as null, as is an empty description.
				if ((pgmId == "-") || (pgmId == ""))
					episodeTitle = null;
				else
					episodeTitle = pgmId;
				if (pgmDescription == "")
					pgmDescription = null;
				if (partNumber == "0")
					partNumber = null;
				if (partTotal == "0")
					partTotal = null;
				int partValue;
				// Part values of "0" or non-numeric text such as "abc" become null. Concatenating
				// null yields an empty string, so the insert then writes ''.
				if (partNumber != null && !int.TryParse(partNumber, out partValue))
					partNumber = null;
				if (partTotal != null && !int.TryParse(partTotal, out partValue))
					partTotal = null;

				SQLiteConnection dbc = WiRNSMain.OpenDatabase();
				SQLiteCommand Sql = dbc.CreateCommand();
				try
				{
					// This method attaches under its own alias, dnra1. The unqualified
					// dnra_programs in the insert is resolved by SQLite searching the main
					// database and then attached ones.
					Sql.CommandText = "ATTACH DATABASE '" + WiRNSMain.aPath + @"\dnra.db' AS dnra1";
					Sql.ExecuteNonQuery();


					string dbTime = DateTime.Now.ToString("yyyy/MM/dd hh:mm tt");
					string addsql = "INSERT INTO dnra_programs(title, episode, description, recordDate, partNumber, partTotal) values ('" + WiRNSMain.sqlEscape(pgmTitle) + "','" + WiRNSMain.sqlEscape(episodeTitle) + "','" + WiRNSMain.sqlEscape(pgmDescription) + "','" + dbTime + "','" + partNumber + "','" + partTotal + "')";
					// Logged before the insert runs, so this entry appears even if the insert then
					// fails.
					WiRNSMain.WiRNSLogger.Log("Added: " + pgmTitle + ": " + episodeTitle + ": " + pgmDescription + " (Part " + partNumber + " of " + partTotal + ") to DNRA list");

					Sql.CommandText = addsql;

					Sql.ExecuteNonQuery();

					dbc.Close();

				}
				catch (Exception ex)
				{
					// Failures are only logged, and the confirmation page below is still returned.
					WiRNSMain.DebugLogger.Log("Error adding to DNRA: " + ex);
					dbc.Close();
				}

				// Refreshes to /manage/JITlist after 2 seconds. All echoed fields are
				// HTML-encoded, and the episode line appears only when episodeTitle is not null.
				output.Append("<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/JITlist\"><FONT FACE=\"Verdana\" SIZE=\"3\">Added to DNRA list:<BR></FONT>" +
					"<FONT FACE=\"Verdana\" SIZE=\"4\">" + HttpUtility.HtmlEncode(pgmTitle) + "</FONT>" +
					"<FONT FACE=\"Verdana\" SIZE=\"3\">" + (episodeTitle != null ? ": " + HttpUtility.HtmlEncode(episodeTitle) : "") + "</FONT>" +
					"<BR><FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(pgmDescription) + "</FONT></HTML>");
			}
			return output.ToString();
		}
		private static int CAP_HANDLES_BOTH = 0;
		private static int VERSION_HANDLES_BOTH = 12;

		private static string DshowID = "";
		private static string DchannelID = "";
		private static string DreplayIP = "";
		private static bool Dflags = true;
	}
}
