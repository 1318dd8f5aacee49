/*
 * Shows and edits the stored recording schedules (rows of jitRecording) and the per-title DNRA
 * entries in dnra_programs, building HTML by hand. UpdateJitRecords takes a raw url-encoded body.
 * With no body it opens the database and renders the entry form, the DNRA title picker and a table
 * of every schedule whose Edit buttons fill the form from the row's cells. With a body it parses
 * the fields, attaches dnra.db, and by the action value inserts or updates a schedule, deletes one
 * along with its jitLimits rows, removes one dnra_programs row, or hands the chosen title to
 * EditDNRA, which lists that title's entries with per-row Remove forms. Text values reach SQL
 * inside double-quoted literals through EscapeSqlText.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Xml.XPath;
using Finisar.SQLite;

namespace WiRNS
{
	public partial class ServerManagementPlugin
	{
		/// <summary>
		/// Doubles every double quote so the value can sit inside a double-quoted SQL literal, e.g.
		/// say "hi" becomes say ""hi"". Null comes back as null, and concatenating null in C# adds
		/// nothing, so the literal ends up as "".
		/// </summary>
		private static string EscapeSqlText(string value)
		{
			return value == null ? null : value.Replace("\"", "\"\"");
		}

		/// <summary>
		/// requestValues is a body such as "title=abc&amp;startHour=07&amp;action=Save". Null
		/// selects the page-rendering branch. Otherwise the result is a status page, a bare 204
		/// status line, the EditDNRA page, or an empty string when no action matches.
		/// </summary>
		private string UpdateJitRecords(string requestValues)
		{
			SQLiteConnection cnn = new SQLiteConnection();
			SQLiteCommand cmd = new SQLiteCommand();
			IDbTransaction tran;
			StringBuilder sb = new StringBuilder();

			// A help icon whose tooltip is filled in per field by replacing REPLACE_ME with that
			// field's tip text.
			string updates = "<IMG BORDER=\"0\" SRC=\"/img/guideimage/?color=help&type=questionmark\" TITLE=\"REPLACE_ME\">";
			string title = "";
			string actor = "";
			string description = "";
			string starthour = "";
			// The form posts only hours, so minutes keep "00" unless startMin or endMin is sent,
			// and stored times come out as "07:00".
			string startmin = "00";
			string endmin = "00";
			string channels = "";
			string endhour = "";
			int rowid = 0;
			string replay = "";
			// Checkbox flags start as "N" and turn "Y" only when their key appears at all, because
			// browsers omit unchecked boxes from a post; the posted value is never read.
			string tryAll = "N";
			string dnra = "N";
			string excludeDesc = "N";
			string enabled = "N";
			string firstRun = "N";
			string dnralist = "";
			// "3" is kept when no quality is posted; the form itself offers only 0, 1 and 2.
			string quality = "3";
			int priority = 1;
			// 0 through 999999 stands for all channels when no range is given or the range can't
			// be parsed.
			int startChannel = 0;
			int maxChannel = 999999;
			int limit = 0;
			string action = "";
			bool dbWriteOK = true;

			if (requestValues != null)
			{
				// Each pair is split on '=' and the key picks a field; unknown keys are skipped.
				// Values are url-decoded, except priority, which is converted as sent.
				foreach (string nameValue in requestValues.Split('&'))
				{
					string[] nValues = nameValue.Split('=');
					switch (nValues[0])
					{
						case "title":
							title = HttpUtility.UrlDecode(nValues[1]);
							break;
						case "actor":
							actor = HttpUtility.UrlDecode(nValues[1]);
							break;
						case "description":
							description = HttpUtility.UrlDecode(nValues[1]);
							break;
						case "priority":
							try
							{
								// A non-numeric priority throws inside the try and leaves the
								// default of 1.
								priority = Convert.ToInt32(nValues[1]);
							}
							catch
							{
							}
							break;
						case "startHour":
							starthour = HttpUtility.UrlDecode(nValues[1]);
							break;
						case "endHour":
							endhour = HttpUtility.UrlDecode(nValues[1]);
							break;
						case "startMin":
							startmin = HttpUtility.UrlDecode(nValues[1]);
							break;
						case "endMin":
							endmin = HttpUtility.UrlDecode(nValues[1]);
							break;
						case "channels":
							channels = HttpUtility.UrlDecode(nValues[1]);
							// Only a dash after the first character counts as a range. For
							// "199-299,456" the halves are "199" and "299,456", the second is cut
							// at the comma, giving 199 to 299. For "100,199-299" the first half
							// "100,199" fails to convert, so the defaults remain. For "199-x"
							// startChannel becomes 199 before the second conversion throws,
							// leaving maxChannel at 999999.
							if (channels.IndexOf("-") > 0)
							{
								string[] ranges = channels.Split('-');
								if (ranges[1].IndexOf(",") >= 0)
								{
									ranges[1] = ranges[1].Substring(0, ranges[1].IndexOf(","));
								}
								try
								{
									startChannel = Convert.ToInt32(ranges[0]);
									maxChannel = Convert.ToInt32(ranges[1]);
								}
								catch
								{
								}
							}
							break;
						case "replay":
							replay = HttpUtility.UrlDecode(nValues[1]);
							break;
						case "tryAll":
							tryAll = "Y";
							break;
						case "dnra":
							dnra = "Y";
							break;
						case "nodesc":
							excludeDesc = "Y";
							break;
						case "dnralist":
							dnralist = HttpUtility.UrlDecode(nValues[1]);
							break;
						case "firstrun":
							firstRun = "Y";
							break;
						case "enabled":
							enabled = "Y";
							break;
						case "quality":
							quality = HttpUtility.UrlDecode(nValues[1]);
							break;
						case "rowid":
							// rowid is converted without a try, so a non-numeric value throws out
							// of the method.
							rowid = Convert.ToInt32(HttpUtility.UrlDecode(nValues[1]));
							break;
						case "limit":
							try
							{
								limit = Convert.ToInt32(HttpUtility.UrlDecode(nValues[1]));
							}
							catch
							{
								// 0 is the "no limit" value named in the form's Limit tip.
								limit = 0;
							}
							break;
						case "action":
							action = HttpUtility.UrlDecode(nValues[1]);
							break;
						case "delrowDNRA":
							// The Remove form posts its row id under delrowDNRA, which shares the
							// rowid variable with the schedule key.
							rowid = Convert.ToInt32(HttpUtility.UrlDecode(nValues[1]));
							break;
					}
				}

				// EditDNRA opens its own connection, so this branch skips opening one here.
				if (action != "Edit DNRA List")
				{
					cnn = WiRNSMain.OpenDatabase();
					cmd = cnn.CreateCommand();
					// Attaching dnra.db as dnra1 on this connection lets later statements use its
					// tables by unqualified name, since SQLite also searches attached databases
					// when resolving a table name.
					cmd.CommandText = "ATTACH DATABASE '" + WiRNSMain.aPath + "\\dnra.db' AS dnra1";
					cmd.ExecuteNonQuery();
				}

				switch (action)
				{
					case "Save":
						// A schedule needs at least one of title, actor, description or channels.
						// With all four empty nothing is written, and action becomes "None" so the
						// reply is only the 204 line.
						if (title != "" || actor != "" || description != "" || channels != "")
						{
							tran = cnn.BeginTransaction();
							try
							{
								// rowid 0 means a new schedule. The hidden rowid field defaults to
								// 0 and resetRow puts it back to 0, while EditRow sets it to the
								// edited row's ROWID.
								if (rowid == 0)
								{
									try
									{
										// Numeric fields go in unquoted and text fields
										// double-quoted. startTime is built as hour:minute, e.g.
										// startHour 07 gives "07:00", and lowChannel and
										// highChannel come from the parsed channel range.
										cmd.CommandText = "INSERT INTO jitRecording (title,actor,description,channels,lowChannel,highChannel,startTime,endTime,replay," +
											"tryAll,priority,dnra,excludeDesc,firstRun,quality,jitLimit,enabled) VALUES (" +
											"\"" + EscapeSqlText(title) + "\"," +
											"\"" + EscapeSqlText(actor) + "\"," +
											"\"" + EscapeSqlText(description) + "\"," +
											"\"" + EscapeSqlText(channels) + "\"," +
											startChannel + "," +
											maxChannel + "," +
											"\"" + EscapeSqlText(starthour) + ":" + EscapeSqlText(startmin) + "\"," +
											"\"" + EscapeSqlText(endhour) + ":" + EscapeSqlText(endmin) + "\"," +
											"\"" + EscapeSqlText(replay) + "\"," +
											"\"" + tryAll + "\"," +
											priority + "," +
											"\"" + dnra + "\"," +
											"\"" + excludeDesc + "\"," +
											"\"" + firstRun + "\"," +
											"\"" + EscapeSqlText(quality) + "\"," +
											limit + "," +
											"\"" + enabled + "\")";
										cmd.ExecuteNonQuery();
									}
									catch (Exception e)
									{
										// Statement errors are caught here and only flagged and
										// logged, so the outer catch sees none of them and the
										// commit below still runs.
										dbWriteOK = false;
										WiRNSMain.DebugLogger.Log("INSERT INTO jitRecording error: " + e);
									}
								}
								else
								{
									try
									{
										cmd.CommandText = "UPDATE jitRecording SET title = \"" + EscapeSqlText(title) + "\",actor = \"" + EscapeSqlText(actor) + "\",description = \"" +
										EscapeSqlText(description) + "\",channels = \"" + EscapeSqlText(channels) + "\"," + 
										" startTime = \"" + EscapeSqlText(starthour) + ":" + EscapeSqlText(startmin) + "\", endTime = \"" + EscapeSqlText(endhour) + ":" + EscapeSqlText(endmin) + "\", enabled =\"" +
										enabled + "\", priority = " + priority + ",replay = \"" + EscapeSqlText(replay) + "\", tryAll = \"" + tryAll + "\", excludeDesc = \"" + excludeDesc +
										 "\", dnra = \"" + dnra + "\", firstRun = \"" + firstRun + "\", quality = \"" + EscapeSqlText(quality) + "\", lowChannel = " + startChannel + ", highChannel = " +
											 maxChannel + ", jitLimit = " + limit + " WHERE ROWID = " + rowid;
										cmd.ExecuteNonQuery();
									}
									catch (Exception e)
									{
										dbWriteOK = false;
										WiRNSMain.DebugLogger.Log("UPDATE jitRecording error: " + e);
									}
								}
							}
							catch
							{
								dbWriteOK = false;
							}
							// Commit runs whether or not the write failed, since the failure was
							// already caught. dbWriteOK alone picks the reply text.
							tran.Commit();
						}
						else
						{
							action = "None";
						}
						break;
					case "Delete":
						tran = cnn.BeginTransaction();
						try
						{
							cmd.CommandText = "DELETE FROM jitRecording WHERE ROWID = " + rowid;
							cmd.ExecuteNonQuery();
							// jitLimits rows are tied to a schedule through their jit column
							// holding the schedule's ROWID, so they go in the same transaction.
							cmd.CommandText = "DELETE FROM jitLimits WHERE jit = " + rowid;
							cmd.ExecuteNonQuery();
						}
						catch(Exception e)
						{
							dbWriteOK = false;
							WiRNSMain.DebugLogger.Log("DELETE jitRecording error: " + e);
						}
						tran.Commit();
						break;
					case "Edit DNRA List":
						// dnralist carries the title chosen in the picker, already url-decoded.
						sb.Append(EditDNRA(dnralist));
						break;
					case "Remove":
						tran = cnn.BeginTransaction();
						try
						{
							cmd.CommandText = "DELETE FROM dnra_programs WHERE ROWID = " + rowid;
							cmd.ExecuteNonQuery();
							// The 204 line is added only if the delete didn't throw. The message
							// block below covers only Save and Delete, so a failed Remove returns
							// an empty string.
							sb.Append("HTTP/1.1 204 OK\r\n\r\n");
						}
						catch(Exception e)
						{
							dbWriteOK = false;
							WiRNSMain.DebugLogger.Log("DELETE DNRA error: " + e);
						}
						tran.Commit();
						break;
				}

				if (action == "Save" || action == "Delete")
				{
					if (dbWriteOK)
					{
						// Appending "d" to the action yields "Saved" or "Deleted". The META tag
						// sends the browser back to /manage/Recordings after 2 seconds, and the
						// title is HTML-encoded before display.
						sb.Append("<META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/Recordings\"></DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">JIT Recording of " + HttpUtility.HtmlEncode(title) + " " + action + "d.</FONT><BR>");
					}
					else
					{
						sb.Append("<META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/Recordings\"></HEAD><BODY bgcolor=\"#FF0000\"></DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">" + action + " of JIT recording of " + HttpUtility.HtmlEncode(title) + " FAILED.</FONT><BR>");
					}
				}
				// "None" is set only by a Save with all four match fields empty.
				if (action == "None")
				{
					sb.Append("HTTP/1.1 204 OK\r\n\r\n");
				}
			}
			else
			{
				sb.Append("<HTML><HEAD><title>WiRNS - Edit Just In Time Recordings</title></DIV>");
				sb.Append("<SCRIPT language=JavaScript>contentTop();</SCRIPT>");
				// Reset sets rowid to 0 so the next Save inserts instead of updating.
				sb.Append("<SCRIPT LANGUAGE=\"JavaScript\">function resetRow(){\nvar table = document.getElementById(\"recordings\")\ntable.rowid.value = \"0\";\nreturn true\n}\n</script>\n");
				// EditRow reads the row's cells by position: 0 title, 1 actor, 2 description, 3
				// channels, 4 start, 5 end, 6 replay, 7 tryAll, 8 priority, 9 firstrun, 10
				// quality, 11 dnra, 12 nodesc, 13 limit, 14 enabled. That order must match the
				// cells the listing loop writes. It undoes the &lt;, &gt; and &amp; encoding,
				// turns '-' and 'Any' back into empty, takes the hour from the first two
				// characters of "HH:mm", and takes the quality from the first character of labels
				// such as "2-Std".
				sb.Append("<SCRIPT LANGUAGE=\"JavaScript\">function EditRow(row){\nvar table = document.getElementById(\"recordings\")\nvar trow = document.getElementById(\"row\"+row)\nvar cells = trow.getElementsByTagName(\"TD\")\ntable.rowid.value = row\n" +
					"table.title.value = cells.item(0).innerHTML.replace(new RegExp(/&lt;/g),'<').replace(new RegExp(/&gt;/g),'>').replace(new RegExp(/&amp;/g),'&')\nif(table.title.value == '-'){table.title.value = ''}\n" +
					"table.actor.value = cells.item(1).innerHTML.replace(new RegExp(/&lt;/g),'<').replace(new RegExp(/&gt;/g),'>').replace(new RegExp(/&amp;/g),'&')\nif(table.actor.value == '-'){table.actor.value = ''}\n" +
					"table.description.value = cells.item(2).innerHTML.replace(new RegExp(/&lt;/g),'<').replace(new RegExp(/&gt;/g),'>').replace(new RegExp(/&amp;/g),'&')\nif(table.description.value == '-'){table.description.value = ''}\n" +
					"table.channels.value = cells.item(3).innerHTML\nif(table.channels.value == 'Any'){table.channels.value = ''}\n" +
					"table.startHour.value = (cells.item(4).innerHTML).substring(0,2)\ntable.endHour.value = (cells.item(5).innerHTML).substring(0,2)\n" +
					"table.replay.value = cells.item(6).innerHTML\n" +
					"table.tryAll.value = cells.item(7).innerHTML\nif(table.tryAll.value == 'Y'){table.tryAll.checked = true}else{table.tryAll.checked = false}\n" +
					"table.priority.value = cells.item(8).innerHTML\n" +
					"table.firstrun.value = cells.item(9).innerHTML\nif(table.firstrun.value == 'Y'){table.firstrun.checked = true}else{table.firstrun.checked = false}\n" +
					"table.dnra.value = cells.item(11).innerHTML\nif(table.dnra.value == 'Y'){table.dnra.checked = true}else{table.dnra.checked = false}\n" +
					"table.nodesc.value = cells.item(12).innerHTML\nif(table.nodesc.value == 'Y'){table.nodesc.checked = true}else{table.nodesc.checked = false}\n" +
					"table.quality.value = cells.item(10).innerHTML.substring(0,1) \n" +
					"table.limit.value = cells.item(13).innerHTML \n" +
					"table.enabled.value = cells.item(14).innerHTML \n" +
					"if(table.enabled.value == 'Y'){table.enabled.checked = true}else{table.enabled.checked = false}\n" +
					"}\n</script>\n");
				sb.Append(WiRNSMain.pupWindow);
				sb.Append("\n</HEAD><BODY><FORM ACTION=\"/manage/Recordings\" NAME=\"recordings\" METHOD=\"POST\" id=\"recordings\" onReset=\"return resetRow()\">");
				sb.Append("\n<TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2 WIDTH=\"100%\" STYLE=\"font-size: 10pt;font-family: verdana;\">");
				sb.Append("\n<TR WIDTH=\"90%\" STYLE=\"font-size: 11pt;font-weight:bold;font-family: verdana;\">");
				string rsslink = "";
				if (WiRNSMain.doRSS)
				{
					rsslink = "<a href=\"/RSS/JITLog\" target=\"_blank\"><IMG SRC=\"/img/guideimage/?color=rss&type=feed\" border=0 alt=\"WiRNS JIT Log Feed.\"/></a>";
				}
				sb.Append("\n<TD COLSPAN=\"8\">Just In Time Recordings &nbsp;" + rsslink + "</TD></TR>");
				sb.Append("\n<TR STYLE=\"font-weight:bold\"><TD ALIGN=\"CENTER\">");

				string tm = "";
				string tmImg = "";
				// Builds 24 options valued "00" to "23". Each label is the {0:t} short-time text
				// of the DateTime MakeTime returns for cnt*3600 seconds. The same list serves both
				// the start and end selects.
				for (int cnt = 0; cnt < 24; cnt++)
				{
					DateTime tt = WiRNSMain.MakeTime(cnt * 60 * 60);
					tm = String.Format("{0:t}", tt);
					tmImg = tmImg + "<OPTION VALUE=\"" + String.Format("{0:00}", cnt) + "\">" + tm;
				}
				string tip = "Earliest time show will be scheduled";
				sb.Append("<SELECT NAME=\"startHour\">" + tmImg + "</SELECT><BR>" + updates.Replace("REPLACE_ME", tip) + " Start Time</TD>");
				tip = "Can be earlier than Start Time, will wrap over Midnight";
				sb.Append("<TD ALIGN=\"CENTER\"><SELECT NAME=\"endHour\">" + tmImg + "</SELECT><BR>" + updates.Replace("REPLACE_ME", tip) + " End Time</TD>");
				tip = "Must be numeric, 1 is highest priority, can be any value";
				sb.Append("\n<TD ALIGN=\"CENTER\"><INPUT TYPE=\"TEXT\" NAME=\"priority\" VALUE=\"1\" STYLE=\"width:65px;\"><BR>" + updates.Replace("REPLACE_ME", tip) + " Priority</TD>");
				tip = "If checked, will not schedule shows marked as 'Repeat'";
				sb.Append("\n<TD ALIGN=\"CENTER\"><INPUT TYPE=\"CHECKBOX\" NAME=\"firstrun\" VALUE=\"Y\"><BR>" + updates.Replace("REPLACE_ME", tip) + " First-Run</TD>");
				tip = "Preferred Replay";
				sb.Append("\n<TD ALIGN=\"CENTER\"><SELECT NAME=\"replay\">");
				int replayCount = 0;
				for (int ndx = 0; ndx < WiRNSMain.replays.Count; ndx++)
				{
					Replay.ReplayType rt = (Replay.ReplayType)WiRNSMain.replays.GetByIndex(ndx);
					// Only replays with doJIT and enabled set, and whose rtvtype is neither of the
					// two excluded codes, are offered. The name is both the value and the label,
					// and it is what gets stored in the replay column.
					if (rt.rtvtype != 4998 && rt.rtvtype != 4999 && rt.doJIT && rt.enabled)
					{
						sb.Append("<OPTION VALUE=\"" + rt.name + "\">" + rt.name);
						replayCount++;
					}
				}
				sb.Append("</SELECT><BR>" + updates.Replace("REPLACE_ME", tip) + " Replay</TD>");
				tip = "Try to schedule on another Replay if preferred Replay is busy";
				sb.Append("\n<TD ALIGN=\"CENTER\"><INPUT TYPE=\"CHECKBOX\" NAME=\"tryAll\" VALUE=\"Y\"><BR>" + updates.Replace("REPLACE_ME", tip) + " Any Replay</TD>");
				// Option values 2, 1 and 0 match the labels the listing maps back: "0" High, "1"
				// Med, anything else Std.
				string options = "NAME=\"quality\"><option value=\"2\">Standard<option value=\"1\">Medium<option value=\"0\">High";
				sb.Append("\n<TD align=CENTER><SELECT " + options + "</select><BR>Quality</TD>");
				tip = "Limit the number of saved recordings (0 for no limit)";
				sb.Append("\n<TD ALIGN=\"CENTER\"><INPUT TYPE=\"TEXT\" NAME=\"limit\" VALUE=\"0\" STYLE=\"width:60px;\"<BR>" + updates.Replace("REPLACE_ME", tip) + " Limit</TD></TR>");
				tip = "Comma delimited (Ex. 123,456), range is allowed (Ex. 199-299,456), leave blank for All Channels";
				sb.Append("\n<TR STYLE=\"font-weight:bold\"><TD COLSPAN=\"2\" ALIGN=\"CENTER\"><INPUT TYPE=\"TEXT\" NAME=\"channels\" STYLE=\"width:200px\"><BR>" + updates.Replace("REPLACE_ME", tip) + " Channels</TD>");
				tip = "Not case sensitive, use % for wildcard (Ex. %simpsons%)";
				sb.Append("\n<TD COLSPAN=\"2\" ALIGN=\"CENTER\"><INPUT TYPE=\"TEXT\" NAME=\"title\" STYLE=\"width:200px\"><BR>" + updates.Replace("REPLACE_ME", tip) + " Show Title</TD>");
				tip = "Not case sensitive, always treated as 'contains', searches Episode & Description";
				sb.Append("\n<TD ALIGN=\"CENTER\"><INPUT TYPE=\"TEXT\" NAME=\"description\" STYLE=\"width:200px\"><BR>" + updates.Replace("REPLACE_ME", tip) + " Episode/Description</TD>");
				tip = "Not case sensitive, use % for wildcard (Ex. %connery%)";
				sb.Append("\n<TD COLSPAN=\"2\" ALIGN=\"CENTER\"><INPUT TYPE=\"TEXT\" NAME=\"actor\" STYLE=\"width:200px\"><BR>" + updates.Replace("REPLACE_ME", tip) + " Actor</TD>");
				tip = "Enable/Disable this schedule";
				// The hidden rowid field sits in this cell with the default 0 that marks a new
				// schedule.
				sb.Append("\n<TD ALIGN=\"CENTER\"><INPUT TYPE=\"CHECKBOX\" NAME=\"enabled\" VALUE=\"Y\" CHECKED><BR>" + updates.Replace("REPLACE_ME", tip) + "<INPUT TYPE=\"HIDDEN\" NAME=\"rowid\" VALUE=\"0\"> Enabled</TD></TR>");
				tip = "Do Not Record Again.  Prevent scheduling a previously recorded show";
				sb.Append("\n<TR><TD>&nbsp;</TD><TD>&nbsp;</TD><TD>&nbsp;</TD><TD ALIGN=\"CENTER\"><INPUT TYPE=\"CHECKBOX\" NAME=\"dnra\" VALUE=\"Y\"><BR>" + updates.Replace("REPLACE_ME", tip) + " DNRA</TD>");
				tip = "Do not include show description in DNRA matching";
				sb.Append("\n<TD COLSPAN=\"1\" ALIGN=\"CENTER\"><INPUT TYPE=\"CHECKBOX\" NAME=\"nodesc\" VALUE=\"Y\"><BR>" + updates.Replace("REPLACE_ME", tip) + " DNRA Exclude Description</TD><TD>&nbsp;</TD><TD>&nbsp;</TD></TR>");
				sb.Append("\n<TR><TD COLSPAN=\"8\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"action\" VALUE=\"Save\">");
				sb.Append("\n<INPUT TYPE=\"SUBMIT\" NAME=\"action\" VALUE=\"Delete\">");
				sb.Append("\n<INPUT TYPE=\"RESET\" NAME=\"reset\" VALUE=\"New/Clear\"></TD></TR>");
				tip = "Click 'Edit' to display the DNRA List for the selected title";
				sb.Append("\n<TR><TD COLSPAN=\"8\" ALIGN=\"CENTER\"><SELECT NAME=\"dnralist\">");
				sb.Append("<OPTION VALUE=\"\">Choose DNRA List show title");
				// The render branch opens its own connection and attaches dnra.db the same way as
				// the write branch, so dnra_programs can be queried below.
				cnn = WiRNSMain.OpenDatabase();
				cmd = cnn.CreateCommand();
				cmd.CommandText = "ATTACH DATABASE '" + WiRNSMain.aPath + "\\dnra.db' AS dnra1";
				cmd.ExecuteNonQuery();

				// Both SELECTs run inside this transaction, which is committed after the second
				// reader is closed.
				tran = cnn.BeginReaderTransaction();
				cmd.CommandText = "SELECT DISTINCT title FROM dnra_programs ORDER BY title";
				IDataReader reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					// Each distinct title is attribute-encoded for the value and HTML-encoded for
					// the label. The browser posts back the decoded text as dnralist, which ends
					// up in EditDNRA.
					sb.Append("<OPTION VALUE=\"" + HttpUtility.HtmlAttributeEncode(reader.GetString(0)) + "\">" + HttpUtility.HtmlEncode(reader.GetString(0)));
				}
				reader.Close();
				sb.Append("</SELECT>" + updates.Replace("REPLACE_ME", tip));
				sb.Append("\n<INPUT TYPE=\"SUBMIT\" NAME=\"action\" VALUE=\"Edit DNRA List\"></TD></TR>");
				sb.Append("\n<BR><TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2 WIDTH=\"100%\" STYLE=\"font-size: 10pt;font-family: verdana;\">");
				sb.Append("<TR STYLE=\"font-weight:bold\"><TD COLSPAN=\"16\">Defined Recordings List</TD>");
				sb.Append("\n<TR ALIGN=\"CENTER\" STYLE=\"font-weight:bold\"><TD ALIGN=\"LEFT\">Title</TD><TD>Actor</TD><TD>Episode &<BR>Description</TD><TD ALIGN=\"LEFT\">Channels</TD><TD>Start<BR>Time</TD><TD>End<BR>Time</TD><TD ALIGN=\"LEFT\">Replay</TD><TD>Any<BR>Rep</TD><TD>Prty</TD><TD>1st<BR>Run</TD><TD>Qual</TD><TD>DNRA</TD><TD>Excl<br>Desc</TD><TD>Limit</TD><TD>Enab</TD><TD>&nbsp;</TD></TR>");
				// CASE swaps empty text for '-' so an empty cell still shows something, and
				// EditRow turns '-' back into empty. Column ordinals: 0 title, 1 channels, 2
				// startTime, 3 endTime, 4 replay, 5 tryAll, 6 enabled, 7 ROWID, 8 actor, 9
				// description, 10 priority, 11 dnra, 12 firstRun, 13 quality, 14 excludeDesc, 15
				// jitLimit.
				cmd.CommandText = "SELECT CASE WHEN title = '' THEN '-' ELSE title END as title, channels, startTime, endTime, replay, tryAll, enabled, ROWID, " +
					"CASE WHEN actor = '' THEN '-' ELSE actor END AS actor, CASE WHEN description = '' THEN '-' ELSE description END as description" +
					", priority, dnra, firstRun, quality, excludeDesc, jitLimit from jitRecording ORDER BY priority, title, channels, startTime, endTime, enabled";
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					// The id "row" plus ROWID is what EditRow looks up with getElementById.
					sb.Append("\n<TR  ALIGN=\"CENTER\" ID=\"row" + reader.GetInt32(7) + "\">");
					sb.Append("\n<TD ALIGN=\"LEFT\">" + HttpUtility.HtmlEncode(reader.GetString(0)) + "</TD>");
					sb.Append("\n<TD>" + HttpUtility.HtmlEncode(reader.GetString(8)) + "</TD>");
					sb.Append("\n<TD>" + HttpUtility.HtmlEncode(reader.GetString(9)) + "</TD>");
					// The title variable is reused for the channels text, and an empty value is
					// shown as "Any".
					title = reader.GetString(1);
					if (title == null || title == "") { title = "Any"; }
					sb.Append("\n<TD ALIGN=\"LEFT\">" + HttpUtility.HtmlEncode(title) + "</TD>");
					DateTime frmtdt = DateTime.Now.Date;
					// Today's short date is put in front of the stored "HH:MM" so DateTime.Parse
					// accepts it. The result is written as 24-hour HH:mm, whose first two
					// characters EditRow reads as the hour.
					DateTime dt = DateTime.Parse(frmtdt.ToShortDateString() + " " + reader.GetString(2));
					sb.Append("\n<TD>" + dt.ToString("HH:mm") + "</TD>");
					frmtdt = DateTime.Now.Date;
					dt = DateTime.Parse(frmtdt.ToShortDateString() + " " + reader.GetString(3));
					sb.Append("\n<TD>" + dt.ToString("HH:mm") + "</TD>");
					sb.Append("\n<TD ALIGN=\"LEFT\">" + HttpUtility.HtmlEncode(reader.GetString(4)) + "</TD>");
					sb.Append("\n<TD>" + reader.GetString(5) + "</TD>");
					sb.Append("\n<TD>" + reader.GetString(10) + "</TD>");
					sb.Append("\n<TD>" + reader.GetString(12) + "</TD>");//firstrun
					// Builds a label from the stored code and a name: "0" gives "0-High", "1"
					// gives "1-Med", and "2" or "3" give "2-Std" and "3-Std".
					string qual = "Std";
					switch (reader.GetString(13))//quality
					{
						case "0": qual = "High"; break;
						case "1": qual = "Med"; break;
					}
					qual = reader.GetString(13) + "-" + qual;
					sb.Append("\n<TD>" + HttpUtility.HtmlEncode(qual) + "</TD>");//quality
					sb.Append("\n<TD>" + reader.GetString(11) + "</TD>");//dnra
					sb.Append("\n<TD>" + reader.GetString(14) + "</TD>");//excludeDesc
					sb.Append("\n<TD>" + reader.GetString(15) + "</TD>");//limit
					sb.Append("\n<TD>" + reader.GetString(6) + "</TD>");//enabled
					sb.Append("\n<TD><INPUT TYPE=\"BUTTON\" NAME=\"EDIT\" VALUE=\"Edit\" onclick=\"EditRow(" + reader.GetInt32(7) + ")\"></TD>");
					sb.Append("\n</TR>");
				}
				reader.Close();
				sb.Append("</TABLE></FORM>");
				sb.Append("\n<BR>");
				sb.Append("</BODY></HTML>");
				tran.Commit();
			}
			// Closes the connection in both branches before the built text is returned.
			cnn.Close();
			return sb.ToString();
		}

		/// <summary>
		/// Lists one title's dnra_programs entries on its own connection. The attach alias dnra2 is
		/// separate from the dnra1 used in UpdateJitRecords. The title goes into a single-quoted
		/// literal through sqlEscape rather than EscapeSqlText, and stored text is passed through
		/// sqlUnEscape before HTML encoding.
		/// </summary>
		private string EditDNRA(string title)
		{
			SQLiteConnection cnn = WiRNSMain.OpenDatabase();
			SQLiteCommand cmd = cnn.CreateCommand();
			IDbTransaction tran;
			string doc = "<HTML><HEAD><title>WiRNS - Edit DNRA List</title></DIV>";
			doc = doc + "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
			doc = doc + "</HEAD>\n<BODY>\n<TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2 WIDTH=\"100%\" STYLE=\"font-size: 10pt;font-family: verdana;\">";
			doc = doc + "\n<TR STYLE=\"font-size: 11pt;font-weight:bold;font-family: verdana;\">";
			doc = doc + "\n<TD COLSPAN=\"5\">Do Not Record Again List for:<FONT COLOR=\"BLUE\" SIZE=\"3\"> " + HttpUtility.HtmlEncode(title) + "</FONT></TD></TR><TR>";
			cmd.CommandText = "ATTACH DATABASE '" + WiRNSMain.aPath + "\\dnra.db' AS dnra2";
			cmd.ExecuteNonQuery();

			cmd.CommandText = "SELECT episode,description,recordDate,partNumber,partTotal,ROWID FROM dnra_programs WHERE title = '" + WiRNSMain.sqlEscape(title) + "' ORDER BY episode, partNumber, recordDate";
			tran = cnn.BeginReaderTransaction();
			IDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				string ep = HttpUtility.HtmlEncode(WiRNSMain.sqlUnEscape(reader.GetString(0)));
				int partNum = reader.GetInt32(3);
				int partTot = reader.GetInt32(4);
				// A positive partNumber adds a line such as "(Part 2 of 3)"; 0 means the entry has
				// no parts.
				if (partNum > 0) { ep = ep + "<br> (Part " + partNum + " of " + partTot + ")"; }
				doc = doc + "\n<TD>" + ep + "</TD>";
				doc = doc + "\n<TD>" + HttpUtility.HtmlEncode(WiRNSMain.sqlUnEscape(reader.GetString(1))) + "</TD>";
				// recordDate is parsed and shown as a short date in the dtf format, with a 12-hour
				// time below it.
				DateTime dt = DateTime.Parse(reader.GetString(2));
				doc = doc + "\n<TD STYLE=\"width:80px\">" + dt.ToString("d", WiRNSMain.dtf) + "<BR>" + dt.ToString("h:mm tt") + "</TD>";
				// Each entry gets its own form posting action=Remove with delrowDNRA set to the
				// entry's ROWID. The onclick climbs input, form, td to reach the tr and hides it
				// at once, because the Remove branch answers with only a 204 status line and no
				// page.
				doc = doc + "\n<TD><FORM ACTION=\"/manage/DeleteDNRA\" METHOD=\"POST\">\n<INPUT TYPE=\"SUBMIT\" STYLE=\"font-size: 7pt;height:18px;width:50px;\" NAME=\"action\" VALUE=\"Remove\" onclick=\"parentNode.parentNode.parentNode.style.display='none'\"><INPUT TYPE=\"HIDDEN\" NAME=\"delrowDNRA\" VALUE=\"" + reader.GetString(5) + "\"></FORM></TD></TR>";
			}
			reader.Close();
			tran.Commit();
			cnn.Close();
			doc = doc + "</TABLE></BODY></HTML>";
			return doc;
		}
	}
}
