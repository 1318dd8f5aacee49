/*
 * Serves the web page for configuring the list of Replay units and applies the form and query
 * actions posted to it, keeping the SQLite tables and the in-memory WiRNSMain.replays list in
 * step. A request string is split into name=value pairs and read in order, so the name, serial and
 * option fields are known before an action key such as delete, move, edit, reboot or netconnect
 * acts on them. Saving an add or edit, importing and scanning return short refresh pages that come
 * back with a wait parameter. The wait pass blocks until WiRNSMain reports it is idle, then shows
 * a result or reopens the edit form. With no request string, or after a FIND lookup by IP address,
 * the method builds the table of configured units and an empty or pre-filled add form. SqlSafe,
 * Html and UrlArg encode values for SQL text, HTML text and URL arguments inside script
 * attributes.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using Finisar.SQLite;
using WiRNS.Replay;


namespace WiRNS
{
	public partial class ServerManagementPlugin
	{
		/// <summary>
		/// Turns null into an empty string before escaping, so it can be placed between single
		/// quotes in SQL text even when a form field was never posted.
		/// </summary>
		private static string SqlSafe(string value)
		{
			return value == null ? "" : WiRNSMain.sqlEscape(value);
		}

		/// <summary>
		/// HTML-encodes text for element content and double-quoted attribute values, such as replay
		/// names and input VALUE attributes.
		/// </summary>
		private static string Html(string value)
		{
			return HttpUtility.HtmlEncode(value);
		}

		/// <summary>
		/// Encodes in three layers, innermost context first: URL encoding for the query argument,
		/// then JavaScript string encoding because the URL sits inside a quoted string in an
		/// onclick handler or CSS url(), then HTML attribute encoding because that script sits
		/// inside an attribute. Changing the order would let one layer's output be misread by an
		/// outer context.
		/// </summary>
		private static string UrlArg(string value)
		{
			return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.UrlEncode(value)));
		}

		/// <summary>
		/// Returns a complete HTML fragment for every request. requestValues is a raw form or query
		/// string; null means show the list and add form. When configServer is true, the help-icon
		/// HTML is blanked, so every help tooltip comes out empty.
		/// </summary>
		private string UpdateReplaysConfiguration(string requestValues, bool configServer) 
		{
			
			string r;
			string name="";
			string oldName="";
			string serial="";
			string oldSerial="";
			// These hold SQL literal text and not plain names: either the bare keyword null or a
			// single-quoted, escaped lineup name. They are spliced into the INSERT and UPDATE
			// statements without further quoting.
			string lineup1="null", lineup2="null", lineup3="null";
			string ipaddress="";
			int rtvtype = 0;
			// Option list for the model selector, including the closing select tag, so callers
			// write only the opening tag. One option is marked selected later by replacing its
			// exact 'option value="N"' text, so the markup here must keep that spelling for the
			// replace to match.
			string RTVTYPE = "<option value=\"5532\">Replay 5532</option><option value=\"5516\">Replay 5516</option><option value=\"5508\">Replay 5508</option><option value=\"5504\">Replay 5504</option><option value=\"5160\">Replay 5160</option><option value=\"5080\">Replay 5080</option><option value=\"5060\">Replay 5060</option><option value=\"5040\">Replay 5040</option><option value=\"5000\">Replay 5000</option><option value=\"4532\">Replay 4532</option><option value=\"4516\">Replay 4516</option><option value=\"4508\">Replay 4508</option><option value=\"4504\">Replay 4504</option><option value=\"4320\">Replay 4320</option><option value=\"4160\">Replay 4160</option><option value=\"4080\">Replay 4080</option><option value=\"4040\">Replay 4040</option><option value=\"4000\">Replay 4000</option><option value=\"4998\">WiRNS</option><option value=\"4999\">DVA</option><option value=\"3060\">Replay 3060</option><option value=\"3030\">Replay 3030</option><option value=\"3020\">Replay 3020</option><option value=\"2020\">Replay 2020</option><option value=\"2004\">Replay 2004</option><option value=\"2003\">Replay 2003</option><option value=\"2002\">Replay 2002</option><option value=\"2001\">Replay 2001</option><option value=\"3000\">PVHS 3000</option><option value=\"2000\">PVHS 2000</option><option value=\"1000\">PVHS 1000</option><option value=\"2710\">PVSS 2710</option></select>";
			string Stype_Select = "";
			string isn="";
			string port="";
			string ivsNickname="";
			bool doConsumerDevice = false;
			bool doPoopli=false;
			bool remoteFlag = false;
			bool includeReceived = true;
			bool doJIT=true;
			bool IVSIntercept = true;
			bool RemoteReplay=false;
			// Picks a default icon colour by cycling through WiRNSMain.colors. For example, with 3
			// configured replays and 8 colours the new one gets colors[3], and with 9 replays it
			// wraps round to colors[1].
			string replayColor = WiRNSMain.colors[WiRNSMain.replays.Count % WiRNSMain.colors.Length];
			int quality=2;
			string Squality="<option value=\"2\">Standard</option><option value=\"1\">Medium</option><option value=\"0\">High</option></select>";
			int keep=5;
			string Skeep="";
			long guaranteed=0;
			string category="Uncategorized";
			string Scategory="<option value=\"Uncategorized\">Uncategorized</option><option value=\"Movies\">Movies</option><option value=\"News\">News</option><option value=\"Sports\">Sports</option><option value=\"Kids\">Kids</option><option value=\"Family\">Family</option><option value=\"TV Shows\">TV Shows</select>";
			string Sguaranteed="<option value=\"1\">Only for new episode/Yes</option><option value=\"0\">If space needed/No</option></select>";
			bool doPhotoGuide = true;
			bool enabled = true;
			// New units are numbered after the existing ones. With 3 replays configured, a new one
			// defaults to unit 4.
			int unit = WiRNSMain.replays.Count + 1;
			string lastNetConnect = "";
			string imgHelp = "";
			// Help-icon template. Each form row swaps REPLACE_ME for its tooltip text, so the
			// placeholder must stay in the TITLE attribute.
			string imgQuestionMark = "<IMG BORDER=\"0\" SRC=\"/img/guideimage/?color=help&type=questionmark\" TITLE=\"REPLACE_ME\">";
			if (configServer) 
				imgQuestionMark = "";
				
			// Start off by building the episodes-to-keep options
			for (int i = 1; i <= 99; i++)
				Skeep += "<option value=\"" + i + "\"> " + i + "</option>";
			// The episodes-to-keep selector offers values 1 to 99. The closing tag is included so
			// the default can be marked by string replace, just as with the other option lists.
			Skeep+="</select>";
			
			
			// It's ugly because HTML, javascript, webform-data is stateless
			// The state that was in a few fields is created right from other
			// fields that are present.
			
			// This section is for Webfield creation and parsing
			if (requestValues != null)
			{
				string FIND = null;
				string wait = null;
				
				// HTML forms leave out unchecked checkboxes entirely, so every checkbox-backed
				// flag is reset to false here and turns true only when its field is present. For
				// this reason the add form sends enabled as a hidden TRUE field. The type falls
				// back to 5000 and the colour to empty when those fields are absent.
				rtvtype = 5000;
				replayColor="";
				doPoopli=false;
				includeReceived = false;
				doJIT=false;
				IVSIntercept = false;
				doPhotoGuide = false;
				enabled = false;
				RemoteReplay=false;

				// Pairs are handled in the order they appear. Action cases read the name, serial
				// and oldName values set by earlier pairs, which is why every generated link puts
				// name= first. Keys with no '=' (such as "?import") reach only cases that don't
				// read parts[1]. A valued key without '=' would fail on the index.
				foreach(string pair in requestValues.Split('&'))
				{
					string[] parts = pair.Split('=');
					// Value fields only store what they read. Action keys (delete, move, edit,
					// netconnect, import, export, scan) return a page at once. reboot and
					// netconnect with no matching replay let parsing go on. FIND and wait set
					// flags that are handled after the loop.
					switch(parts[0])
					{
						case "name":
							name=HttpUtility.UrlDecode(parts[1]);
							break;
						case "oldName":
							oldName=HttpUtility.UrlDecode(parts[1]);
							break;
						case "serial":
							serial=HttpUtility.UrlDecode(parts[1]);
							break;
						case "oldSerial":
							oldSerial=HttpUtility.UrlDecode(parts[1]);
							break;
						case "ipaddress":
							ipaddress=HttpUtility.UrlDecode(parts[1]);
							break;
						case "lineup1":
							// Lineup names travel hex-encoded through the select options. After
							// decoding, the text "null" means the None option and becomes the bare
							// SQL null. Any other name becomes an escaped, single-quoted literal.
							// For example, a decoded name of Cable gives 'Cable'.
							if (WiRNSMain.DecodeHex(parts[1]) != "null")
								lineup1 = "'" + WiRNSMain.sqlEscape(WiRNSMain.DecodeHex(parts[1])) + "'"; 
							else
								lineup1 = "null";
							break;
						case "lineup2":
							if (WiRNSMain.DecodeHex(parts[1]) != "null")
								lineup2 = "'" + WiRNSMain.sqlEscape(WiRNSMain.DecodeHex(parts[1])) + "'"; 
							else
								lineup2 = "null";
							break;
						case "lineup3":
							if (WiRNSMain.DecodeHex(parts[1]) != "null")
								lineup3 = "'" + WiRNSMain.sqlEscape(WiRNSMain.DecodeHex(parts[1])) + "'"; 
							else
								lineup3 = "null";
							break;
						case "type":
							// int.Parse throws on text that isn't a number. This method doesn't
							// catch that, so a bad type value ends the request with an exception.
							rtvtype=int.Parse(HttpUtility.UrlDecode(parts[1]));
							break;
						case "isn":
							isn=HttpUtility.UrlDecode(parts[1]);
							break;
						case "port":
							port=HttpUtility.UrlDecode(parts[1]);
							break;
						case "ivsNickname":
							ivsNickname=HttpUtility.UrlDecode(parts[1]);
							break;
						case "doPoopli":
							// Checkboxes post TRUE, and the hidden fields post bool.ToString()
							// output (True or False). Convert.ToBoolean accepts both without
							// regard to case.
							doPoopli=System.Convert.ToBoolean(HttpUtility.UrlDecode(parts[1]));
							break;
						case "color":
							replayColor=HttpUtility.UrlDecode(parts[1]);
							break;
						case "includeReceived":
							includeReceived=System.Convert.ToBoolean(HttpUtility.UrlDecode(parts[1]));
							break;
						case "doJIT":
							doJIT=System.Convert.ToBoolean(HttpUtility.UrlDecode(parts[1]));
							break;
						case "IVSIntercept":
							IVSIntercept=System.Convert.ToBoolean(HttpUtility.UrlDecode(parts[1]));
							break;
						case "RemoteReplay":
							RemoteReplay=System.Convert.ToBoolean(HttpUtility.UrlDecode(parts[1]));
							break;
						case "quality":
							// These numeric fields come straight from select options holding plain
							// digits, so they are converted without URL-decoding.
							quality = Convert.ToInt32(parts[1]);
							break;
						case "keep":
							keep = Convert.ToInt32(parts[1]);
							break;
						case "guaranteed":
							guaranteed = Convert.ToInt64(parts[1]);
							break;
						case "category":
							category = HttpUtility.UrlDecode(parts[1]);
							break;
						case "doPhotoGuide":
							doPhotoGuide=System.Convert.ToBoolean(HttpUtility.UrlDecode(parts[1]));
							break;
						case "enabled":
							enabled=System.Convert.ToBoolean(HttpUtility.UrlDecode(parts[1]));
							break;
						case "unit":
							unit = Convert.ToInt32(parts[1]);
							break;
						case "lastNetConnect":
							lastNetConnect = HttpUtility.UrlDecode(parts[1]);
							break;
						case "delete":
							if (serial == "" && WiRNSMain.FindReplay(name) != null)
								serial = WiRNSMain.FindReplay(name).serial;
							WiRNSMain.waitForQueue(30);
							SQLiteConnection conn = WiRNSMain.OpenDatabase();
							SQLiteCommand cmd = conn.CreateCommand();
							cmd.CommandText = "DELETE FROM replays WHERE name='"+SqlSafe(name)+"'";
							cmd.ExecuteNonQuery();
							cmd.CommandText = "DELETE FROM replays WHERE name='"+SqlSafe(oldName)+"'";
							cmd.ExecuteNonQuery();
							cmd.CommandText = "DELETE FROM replayguide where serialnumber='" + SqlSafe(serial) + "'";
							cmd.ExecuteNonQuery(); 
							cmd.CommandText = "DELETE FROM replayguide where serialnumber='" + SqlSafe(oldSerial) + "'";
							cmd.ExecuteNonQuery(); 
							cmd.CommandText = "DELETE FROM todo where serialnumber='" + SqlSafe(serial) + "'";
							cmd.ExecuteNonQuery(); 
							cmd.CommandText = "DELETE FROM todo where serialnumber='" + SqlSafe(oldSerial) + "'";
							cmd.ExecuteNonQuery(); 
							conn.Close();
							// Removing a missing key is wrapped in try/catch so the in-memory list
							// can still be cleaned under both names. The path list is then rebuilt
							// before the refresh page goes back.
							try{WiRNSMain.replays.Remove( name );} catch {};
													
							r = "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureReplays\">"+
								"<SCRIPT language=JavaScript>contentTop();</SCRIPT>"+
								"<BR><FONT FACE=\"Verdana\" SIZE=\"3\">&nbsp;Replay Deleted.</FONT>";
							try{WiRNSMain.replays.Remove( oldName );} catch {};
							WiRNSMain.deQueue();
							WiRNSMain.BuildPathList();
							return r;
						case "move":
							string moved = "Not Moved";
							
							// Both names must already exist in the list. The two units then swap
							// their unit numbers and nothing else changes. If either lookup is
							// null, nothing is written and the page reports "Not Moved".
							SortedList list = (SortedList)WiRNSMain.replays;
							ReplayType oldReplay = (ReplayType)list[ name ];
							ReplayType newReplay = (ReplayType)list[ oldName ];
							
							if( oldReplay != null )
							{
								if( newReplay != null )
								{
									int oldunit = oldReplay.unit;
									int newunit = newReplay.unit;

									WiRNSMain.waitForQueue(30);
									SQLiteConnection conn1 = WiRNSMain.OpenDatabase();
									SQLiteCommand cmd1 = conn1.CreateCommand();
									// For example, if name has unit 2 and oldName has unit 3, the
									// database first gives name unit 3 and then gives oldName unit
									// 2. The in-memory objects are then updated to match.
									cmd1.CommandText = "UPDATE replays SET unit = " + newunit + " WHERE name='"+SqlSafe(name)+"'";
									cmd1.ExecuteNonQuery();
									cmd1.CommandText = "UPDATE replays SET unit = " + oldunit + " WHERE name='"+SqlSafe(oldName)+"'";
									cmd1.ExecuteNonQuery();
									conn1.Close();
									WiRNSMain.deQueue();
									
									((ReplayType)list[name]).unit = newunit;
									((ReplayType)list[oldName]).unit = oldunit;
									
									// Writes the same list object, cast back to the Replays type,
									// into WiRNSMain.replays after the unit fields on its entries
									// have been changed in place.
									WiRNSMain.replays = (WiRNSMain.Replays)list;
									
									moved = "Moved";
								}
							}
							
							return "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureReplays\">"+
								"<SCRIPT language=JavaScript>contentTop();</SCRIPT>"+
								"<BR><FONT FACE=\"Verdana\" SIZE=\"3\">&nbsp;Replay " + moved + ".</FONT>";
						// Builds the edit form for one existing replay. Fields are loaded from the
						// in-memory entry, and rows are shown or hidden by model type. The name
						// and serial it loads are also written into hidden oldName and oldSerial
						// fields, so a rename can later find and replace the old rows.
						case "edit":
							string	none;
							// Each of the three lineup selectors starts with a None option whose
							// value is the hex encoding of "null". On submit this decodes back to
							// the bare SQL null.
							none = "\n<OPTION VALUE=\"" + WiRNSMain.EncodeHex("null") + "\">None\n";
							string[] lineups = new string[] {none, none, none};
							string[] selectLineup = new string[3];
							
							Stype_Select = "";
							SQLiteConnection conn2 = WiRNSMain.OpenDatabase();
							SQLiteCommand cmd2 = conn2.CreateCommand();
							
							try
							{
								// If no replay matches the name, the form still renders, using the
								// defaults and values parsed so far.
								ReplayType replay = WiRNSMain.FindReplay(name);
								if( replay != null )
								{
									name=replay.name;
									oldName=replay.name;
									serial=replay.serial;
									oldSerial=replay.serial;
									selectLineup[0]=replay.input1;
									selectLineup[1]=replay.input2;
									selectLineup[2]=replay.input3;
									ipaddress=replay.ip;
									rtvtype= replay.rtvtype;
									isn=replay.isn;
									port=replay.port;
									ivsNickname=replay.ivsNickname;
									doPoopli=replay.doPoopli;
									replayColor=replay.color;
									lastNetConnect=replay.lastNetConnect;
									includeReceived=replay.includeReceived;
									doJIT=replay.doJIT;
									IVSIntercept=replay.IVSIntercept;
									RemoteReplay=replay.RemoteReplay;
									quality=replay.quality;
									keep=replay.keep;
									guaranteed=replay.guaranteed;
									category=replay.category;
									doPhotoGuide=replay.doPhotoGuide;
									enabled=replay.enabled;
									unit=replay.unit;
								}
								
								// This is ugly, wish I could use a switch here.
								Stype_Select = RTVTYPE.Replace("option value=\"" + rtvtype + "\"", "option SELECTED=\"selected\" VALUE=\"" + rtvtype + "\"");
										
								// Lists every lineup in the table, once for each of the three
								// selectors. The stored input names are compared as plain text
								// here, unlike the add form, which compares against quoted
								// literals.
								cmd2.CommandText = "SELECT name FROM lineups";
								IDataReader reader = cmd2.ExecuteReader();
	
								// Store our internal type information, selected or
								// unselected.
								while (reader.Read())
								{
									for (int i = 0; i < 3; i++)
									{
										if (selectLineup[i] == reader.GetString (0))
											lineups[i] += "<OPTION VALUE=\"" + WiRNSMain.EncodeHex(reader.GetString (0)) + "\" SELECTED>" + Html(reader.GetString (0)) + "\n";
										else
											lineups[i] += "<OPTION VALUE=\"" + WiRNSMain.EncodeHex(reader.GetString (0)) + "\">" + Html(reader.GetString (0)) + "\n";
									}
								}
								reader.Close();
								conn2.Close();
							}
							catch (Exception e)
							{
								// Any failure while loading closes the connection, and the form is
								// still built from whatever values were filled in before the
								// error.
								conn2.Close();
							};

							r = "\n<title>WiRNS - Edit " + Html(name) + "</title></DIV>";
							r += "\n<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
							r += "\n<FORM ACTION=\"/manage/ConfigureReplays\" METHOD=\"POST\"><TABLE BORDER=1>";

							imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Ex: Family Room");
							r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Name:</FONT></TD>"+
								"<TD><INPUT TYPE=\"text\" NAME=\"name\" STYLE=\"width: 100% \" VALUE=\"" + Html(name) + "\"></TD></TR>";

							imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "18-char alpha-numeric string.  Ex: RTV5504AA11AAAA111");
							r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Serial Number:</FONT></TD>"+
								"<TD><INPUT TYPE=\"text\" STYLE=\"width: 100% \" NAME=\"serial\" VALUE=\"" + Html(serial) + "\"></TD></TR>";

							// IP address, ISN, port and IVS nickname rows appear only for types
							// 4000 and above. The DVA type (4999) gets the IP row but not the
							// other three. Fields not shown aren't posted, so on save they come
							// back as empty strings.
							if (rtvtype >= 4000)
							{
								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Ex: 192.168.0.11");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"IP Address:</FONT></TD>"+
									"<TD><INPUT TYPE=\"text\" NAME=\"ipaddress\" STYLE=\"width: 100% \" VALUE=\"" + Html(ipaddress) + "\"></TD></TR>";

								if (rtvtype != 4999)
								{
									imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "17-digit numeric ISN.  Ex: 00004-54111-11111");
									r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"ISN:</FONT></TD>"+
										"<TD><INPUT TYPE=\"text\" STYLE=\"width: 100% \" NAME=\"isn\" VALUE=\"" + Html(isn) + "\"></TD></TR>";

									imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Port that the ReplayTV uses for IVS.");
									r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Port:</FONT></TD>"+
										"<TD><INPUT TYPE=\"text\" NAME=\"port\" STYLE=\"width: 100% \" VALUE=\"" + Html(port) + "\"></TD></TR>";

									imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Replay's IVS Nickname.");
									r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"IVS Nickname:</FONT></TD>"+
										"<TD><INPUT TYPE=\"text\" NAME=\"ivsNickname\" STYLE=\"width: 100% \" VALUE=\"" + Html(ivsNickname) + "\"></TD></TR>";
								}
							}

							imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Model of your ReplayTV.");
							r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Type:</FONT></TD>"+
								"<TD><SELECT NAME=\"type\">" + Stype_Select + "</TD></TR>";

							// The same editCheck variable is reused for each checkbox row below.
							// Each row sets it again just before use.
							string editCheck = enabled ? "CHECKED" : "";
							imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Enable monitoring this Replay.");
							r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Enabled:</FONT></TD>"+
								"<TD><INPUT TYPE=\"CHECKBOX\" NAME=\"enabled\" "+editCheck+" VALUE=\"TRUE\"></TD></TR>";

							imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Replay's icon color.");
							// The colour cell shows the current icon as its background, and the
							// select's onchange swaps that background to the chosen colour without
							// a round trip.
							r += "\n<TR><TD ID=\"iconColor\" STYLE=\"background-image: url('/img/guideimage/?color=" + UrlArg(replayColor) +
								"'); background-repeat: no-repeat; background-position: right;\"><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Color:</FONT></TD>"+
								"<TD><SELECT NAME=\"color\" " + 
								"onchange=\"document.getElementById('iconColor').style.backgroundImage='" +
								"url(/img/guideimage/?color=' + this.value + ')'\">";

							// Colour names are matched case-insensitively here, so a stored "Red"
							// still selects an option listed as "red". The add form below compares
							// case-sensitively.
							for (int i = 0; i < WiRNSMain.colors.Length; i++)
							{
								if (WiRNSMain.colors [i].ToLower() == replayColor.ToLower())
									r += "<OPTION SELECTED=\"selected\" VALUE=\"" + WiRNSMain.colors [i] + "\">" + WiRNSMain.colors [i] + "\n";
								else
									r += "<OPTION VALUE=\"" + WiRNSMain.colors [i] + "\">" + WiRNSMain.colors [i]  + "\n";
							}

							r += "</SELECT></TD></TR>";

							// Lineup selectors are left out for the WiRNS (4998) and DVA (4999)
							// types. Their lineup fields aren't posted, so on save these units
							// keep null in all three lineup columns.
							if (rtvtype != 4998 && rtvtype != 4999)
							{
								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "First channel lineup served to your Replay.");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Lineup 1 (Offset " + WiRNSMain.config.Offset1 + "):</FONT></TD>" +
									"<TD><SELECT NAME=\"lineup1\">" + lineups[0] + "</SELECT></TD></TR>";

								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Second channel lineup served to your Replay.");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Lineup 2 (Offset " + WiRNSMain.config.Offset2 + "):</FONT></TD>" +
									"<TD><SELECT NAME=\"lineup2\">" + lineups[1] + "</SELECT></TD></TR>";

								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Third channel lineup served to your Replay.");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Lineup 3 (Offset " + WiRNSMain.config.Offset3 + "):</FONT></TD>" +
									"<TD><SELECT NAME=\"lineup3\">" + lineups[2] + "</SELECT></TD></TR>";
							}

							// Carries the loaded name and serial, and the last net-connect text,
							// through the post. Saving can then delete the rows stored under the
							// old name and move show paths from the old serial.
							r += "\n<INPUT TYPE=\"HIDDEN\" NAME=\"oldName\" VALUE=\"" + Html(oldName) + "\">\n";
							r += "\n<INPUT TYPE=\"HIDDEN\" NAME=\"oldSerial\" VALUE=\"" + Html(oldSerial) + "\">\n";
							r += "\n<INPUT TYPE=\"HIDDEN\" NAME=\"lastNetConnect\" VALUE=\"" + Html(lastNetConnect) + "\">\n";

							// The doPoopli and includeReceived checkboxes are shown for a
							// WiRNS-type unit when doIVS is on or its IP differs from the
							// configured WiRNS IP. They are also shown for any non-WiRNS, non-DVA
							// type at or above 4000.
							if ((WiRNSMain.doIVS && rtvtype == 4998) ||
								(rtvtype == 4998 && ipaddress != WiRNSMain.config.wirnsip) ||
								(rtvtype != 4998 && rtvtype != 4999 && rtvtype >= 4000))
							{
								editCheck = doPoopli ? "CHECKED" : "";
								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Publishes the ReplayTV's show list on Poopli.");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Send guide data to Poopli:</FONT></TD>"+
									"<TD><INPUT TYPE=\"CHECKBOX\" NAME=\"doPoopli\" "+editCheck+" VALUE=\"TRUE\"></TD></TR>";

								editCheck = includeReceived ? "CHECKED" : "";
								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Includes sharing received shows on Poopli.");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Include received shows:</FONT></TD>"+
									"<TD><INPUT TYPE=\"CHECKBOX\" NAME=\"includeReceived\" "+editCheck+" VALUE=\"TRUE\"></TD></TR>";
							}
							else
							{
								// When the checkboxes are hidden, their current values go through
								// as hidden fields. Otherwise the false defaults set during
								// parsing would clear them on every save.
								r += "\n<INPUT TYPE=\"HIDDEN\" NAME=\"doPoopli\" VALUE=\"" + doPoopli.ToString() + "\">\n";
								r += "\n<INPUT TYPE=\"HIDDEN\" NAME=\"includeReceived\" VALUE=\"" + includeReceived.ToString() + "\">\n";
							}

							// JIT, IVS intercept, photo scan and NetConnects-only rows appear only
							// for types 4000 and above, other than 4998 and 4999. For other types
							// these flags aren't posted and are saved as false.
							if (rtvtype != 4998 && rtvtype != 4999 && rtvtype >= 4000)
							{
								editCheck = doJIT ? "CHECKED" : "";
								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Include in Just In Time recording Replay list.");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Include in JIT:</FONT></TD>"+
									"<TD><INPUT TYPE=\"CHECKBOX\" NAME=\"doJIT\" "+editCheck+" VALUE=\"TRUE\"></TD></TR>";

								editCheck = IVSIntercept ? "CHECKED" : "";
								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Have WiRNS intercept IVS Sends to this Replay.");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Intercept IVS Sends:</FONT></TD>"+
									"<TD><INPUT TYPE=\"CHECKBOX\" NAME=\"IVSIntercept\" "+editCheck+" VALUE=\"TRUE\"></TD></TR>";

								editCheck = doPhotoGuide ? "CHECKED" : "";
								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Scan Replay for photos.");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Scan for photos:</FONT></TD>"+
									"<TD><INPUT TYPE=\"CHECKBOX\" NAME=\"doPhotoGuide\" "+editCheck+" VALUE=\"TRUE\"></TD></TR>";

								editCheck = RemoteReplay ? "CHECKED" : "";
								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Replay only NetConnects (incoming only).");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"NetConnects only:</FONT></TD>"+
									"<TD><INPUT TYPE=\"CHECKBOX\" NAME=\"RemoteReplay\" "+editCheck+" VALUE=\"TRUE\"></TD></TR>";
							}

							if (rtvtype != 4998 && rtvtype != 4999)
							{
								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Default recording quality.");
								// Marks the stored quality by text replace. For example, quality 1
								// turns 'option value="1"' into a SELECTED option, and the other
								// options stay as they are.
								string editQuality = Squality.Replace("option value=\"" + quality + "\"", "option SELECTED=\"selected\" VALUE=\"" + quality + "\"");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Quality:</FONT></TD>"+
									"<TD><SELECT NAME=\"quality\">" + editQuality + "</TD></TR>";

								// For types 5000 and above, the category choices come from that
								// serial's own categories table and not from the fixed list the
								// add form uses. If the query fails, the selector is left with no
								// options.
								if (rtvtype >= 5000)
								{
									string categories = "";
									conn2 = WiRNSMain.OpenDatabase();
									cmd2 = conn2.CreateCommand();
									try
									{
										// Categories are ordered by categoryID. The option
										// matching the stored category name exactly is marked
										// selected.
										cmd2.CommandText = "SELECT categoryID, categoryName from categories where serialnumber='" + SqlSafe(serial) + "' ORDER by categoryID";
										IDataReader categoryReader = cmd2.ExecuteReader();
										while (categoryReader.Read())
										{
											string categoryName = categoryReader.GetString(1);
											string selected = (categoryName == category) ? " SELECTED=\"selected\"" : "";
											categories += "<OPTION VALUE=\"" + Html(categoryName) + "\"" + selected + ">" + Html(categoryName) + "</OPTION>";
										}
										categoryReader.Close();
									}
									catch (Exception)
									{
									}
									// The closing tag is added whether or not the query succeeded,
									// so the SELECT element is always closed.
									categories += "</select>";
									conn2.Close();

									imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Default recording category.");
									r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Category:</FONT></TD>"+
										"<TD><SELECT NAME=\"category\">" + categories + "</TD></TR>";
								}

								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Default number of episodes to keep.");
								// The match includes the closing quote, so keep 5 selects only
								// 'option value="5"' and not the 50 to 59 options. The replacement
								// writes a lowercase value attribute, while the add form writes
								// uppercase VALUE.
								string editKeep = Skeep.Replace("option value=\"" + keep + "\"", "option SELECTED=\"selected\" value=\"" + keep + "\"");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Episodes to Keep:</FONT></TD>"+
									"<TD><SELECT NAME=\"keep\">" + editKeep + "</TD></TR>";

								imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Default recording guarantee.");
								// Any nonzero guaranteed value maps to option 1. For example, a
								// stored 2 still shows "Only for new episode/Yes".
								string guaranteeValue = guaranteed != 0 ? "1" : "0";
								string editGuaranteed = Sguaranteed.Replace("option value=\"" + guaranteeValue + "\"", "option SELECTED=\"selected\" VALUE=\"" + guaranteeValue + "\"");
								r += "\n<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Delete oldest/Guaranteed:</FONT></TD>"+
									"<TD><SELECT NAME=\"guaranteed\">" + editGuaranteed + "</TD></TR>";
							}

							// The unit number is carried as a hidden field, so saving an edit
							// keeps the unit's place in the order.
							r += "\n<INPUT TYPE=\"HIDDEN\" NAME=\"unit\" VALUE=\"" + unit + "\">\n";
							r += "\n<TR><TD COLSPAN=\"2\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM>";
							return r;
						// Creates an empty reboot.rtv marker in the unit's folder under aPath,
						// which is named by serial, and creates the folder first if it is missing.
						// The case then breaks instead of returning, so the netconnect key that
						// follows in the Reboot button's link starts the net connect.
						case "reboot":
							
							try
							{
								
								ReplayType replay = WiRNSMain.FindReplay(name);
								if( replay != null )
								{
									// The folder is built with a backslash separator, giving for
									// example aPath\RTV5504AA11AAAA111\reboot.rtv.
									string fullPathName = WiRNSMain.aPath + @"\" + replay.serial;
									if (!Directory.Exists(fullPathName))
									{
											Directory.CreateDirectory(fullPathName);
									}
									
									string rebootPath = fullPathName + @"\" + "reboot.rtv"; 
									
									File.Create(rebootPath);
								}
							}
							catch {};
							// Errors are swallowed and parsing goes on with the next pair, so a
							// reboot request still reaches netconnect.
							break;
							
						// Uses the stored IP when the named replay exists, otherwise the ipaddress
						// value parsed earlier in the request.
						case "netconnect":
							
							try
							{
								
								ReplayType replay = WiRNSMain.FindReplay(name);
								if (replay != null)
								{
									ipaddress = replay.ip;
								}
								
								// The started NetConnect is kept in the shared myNetConnect field,
								// replacing any earlier one.
								myNetConnect = new NetConnect(ipaddress);
								myNetConnect.Start();
								
								r="<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/Index\">"+
									"<SCRIPT language=JavaScript>contentTop();</SCRIPT>"+
									"<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Net Connect Initiated for " + Html(name) + ".</FONT>";
							}
							catch (Exception e)
							{
								// On failure this leaves the switch without a page, and parsing
								// continues with the remaining pairs.
								break;
							}

							return r;
							
						// After the import, the path list and replay list are rebuilt, and the
						// refresh comes back with wait=import. That pass blocks until the server
						// is idle and then reports the import.
						case "import":
							ImportExport.ImportRL();							
							WiRNSMain.BuildPathList();

							// forces a refresh, otherwise the new data never shows.
							WiRNSMain.RefreshReplays();
							return "</DIV><HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureReplays?wait=import\">"+
								"</HTML><BR><FONT FACE=\"Verdana\" SIZE=\"2\">"+
								"Processing import data, please wait...</FONT><BR>";
						// Export runs synchronously and returns straight to the list.
						case "export":
							ImportExport.ExportRL();
							return "</DIV><HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureReplays\">"+
								"<BR><FONT FACE=\"Verdana\" SIZE=\"3\"><BR>&nbsp;Replay and Lineup Data Exported.</FONT>";
	
						// Starts the auto-add search and refreshes after 10 seconds with
						// wait=scan. That pass waits for replay updating to finish before
						// reporting.
						case "scan":
	
							WiRNSMain.AutoAddThread();
							r = "</DIV><HTML><META HTTP-EQUIV=Refresh CONTENT=\"10; URL=/manage/ConfigureReplays?wait=scan\">"+
								"<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Attempting to find more Replays.</FONT><P>";
							r += "<FONT FACE=\"Verdana\" SIZE=\"2\">If more are found, they will be added to the database.</FONT><P>";
							r += "<FONT FACE=\"Verdana\" SIZE=\"2\">This can take up to 5 minutes or more.</FONT><P>";
							return r;
						
						// These are intermediary, webform-exists types to manage
						// state.  They require a state-check to decide whether
						// or not to process them.  It means that we've initiated
						// an action in a webform, and we're either queried from 
						// zero-state, or we need to finish our action and 
						// return to zero-state
						case "FIND":
							// FIND is set to the key itself, so any FIND field marks a lookup
							// whatever its value. The submit button labelled "IP Address:" in the
							// add form posts it.
							FIND=HttpUtility.UrlDecode(parts[0]);
							break;
						case "wait":
							// wait takes the raw value, such as scan, import or edit, and is
							// compared to literal strings below.
							wait=parts[1];
							break;
						
					}
				}
				
				// A lookup queries the device at the posted IP address and copies its reported
				// details into the add-form fields. requestValues is then nulled so the
				// list-and-form section below renders the pre-filled form and nothing is saved.
				if (FIND!=null)
				{
					try 
					{
						ReplayDevice replayDevice = new ReplayDevice(ipaddress, null);
						name = replayDevice.friendlyName;
						serial = replayDevice.serialNumber;
						ipaddress = replayDevice.ip;
						// The model number reported by the device is converted to the numeric
						// type. A non-numeric value throws and takes the not-found path.
						rtvtype = Convert.ToInt32(replayDevice.modelNumber);
						isn = replayDevice.isn;
						port = replayDevice.port;
						ivsNickname = replayDevice.ivsNickname;

					}
					catch
					{
						// Any failure in the lookup shows NOT FOUND as the name and clears the
						// device fields, but keeps the IP address the user typed.
						name = "NOT FOUND";
						serial = "";
						rtvtype = 0;
						isn = "";
						port = "";
						ivsNickname = "";
					}
						
					// Get us out of FIND state
					requestValues = null;
				}
				else if (wait != null)
				{
					// For a scan, first poll every half second until the replay update finishes.
					if (wait == "scan")
					{
						while (WiRNSMain.IsReplayUpdating())
						{
							System.Threading.Thread.Sleep (500);
						}
					}
					
					// The add/edit thread takes some time to start.  Allow it
					// to get up to speed.
					Thread.Sleep (5000);
	
					// The fixed sleep before this loop lets the background add/edit work set its
					// busy flag. Otherwise this check could see it still false and return too
					// early.
					while ( WiRNSMain.wirnsBusy )
					{
						Thread.Sleep( 1000 );
					}

					Thread.Sleep( 1000 );
					// The status text is compared in upper case, so "Idle" or "idle" also ends the
					// wait.
					while ( WiRNSMain.wirnsStatus.ToUpper() != "IDLE" )
					{
						Thread.Sleep( 1000 );
					}
					
					// Import and scan passes report their result and go back to the list. An edit
					// pass instead redirects to that replay's edit form.
					if (wait != "edit") 
						return ("<META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureReplays\"></HEAD><BODY bgcolor=\"#FF0000\">"+
							"</DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">" +
							((wait == "scan") ? "Scan completed" : "Replay and Lineup Data Imported") + ".</FONT><BR>");
						
					// The name is URL-encoded for the query string. The reloaded edit form then
					// shows what was just saved.
					return "<META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureReplays?name=" + HttpUtility.UrlEncode(name) + "&edit=true\"></HEAD><BODY bgcolor=\"#FF0000\">"+
						"</DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">" +
						"Replay added/changed.</FONT><BR>";
				}
				else
				{ 
					// For a WiRNS-type unit with an ISN under 17 characters, when PoopliSender is
					// on and ispport isn't "0", the ISN is built locally. The port is replaced
					// with the configured ispport and the nickname with upnpHost minus "WiRNS".
					// GetLocalISN receives the posted port and IP before they are overwritten.
					if (rtvtype == 4998 && isn.Length < 17 && WiRNSMain.PoopliSender && WiRNSMain.config.ispport != "0")
					{
						isn = ReplayDevice.GetLocalISN (ivsNickname, WiRNSMain.config.upnpHost.Replace("WiRNS", ""), port, ipaddress);
						port = WiRNSMain.config.ispport;
						ivsNickname = WiRNSMain.config.upnpHost.Replace("WiRNS", "");
					}
					
					SQLiteConnection conn3 = WiRNSMain.OpenDatabase();
					SQLiteCommand cmd3 = conn3.CreateCommand();

					try
					{
						// Show paths are keyed by serial. They are read under the old serial
						// before anything changes, so a serial change can re-attach them to the
						// new one.
						ArrayList showPaths = new ArrayList();

						// Store paths in a temporary list
						if (name != "")
						{
							cmd3.CommandText = "SELECT pathkey, type FROM replayShowPaths WHERE serialnumber = '" + SqlSafe(oldSerial) + "'";
							IDataReader showPathReader = cmd3.ExecuteReader();
							while(showPathReader.Read())
							{
								// Each entry is the tail of an INSERT ... SELECT. For example, key
								// 7 of type 'x' gives "'NEWSERIAL',7, 'x' FROM showPaths as b
								// WHERE b.pathKey = 7". A row is inserted only if path 7 still
								// exists in showPaths.
								showPaths.Add ("'"+SqlSafe(serial)+"'," + showPathReader.GetInt32(0) + ", '" + SqlSafe(showPathReader.GetString(1)) + "' FROM showPaths as b WHERE b.pathKey = " + showPathReader.GetInt32(0));
							}
							showPathReader.Close();
						}
						
						// Remove our current replays entries
						cmd3.CommandText = "DELETE FROM replays WHERE name = '"+SqlSafe(name)+"'";
						// Deleting under both the new and the old name makes a rename replace the
						// row instead of leaving a duplicate. An empty name still runs both
						// deletes but inserts nothing afterwards.
						cmd3.ExecuteNonQuery();
						cmd3.CommandText = "DELETE FROM replays WHERE name = '"+SqlSafe(oldName)+"'";
						cmd3.ExecuteNonQuery();

						// Make our new replays entries
						if (name != "")
						{
							// Values are positional and must follow the replays column order
							// exactly. Booleans are stored as "True" or "False" text.
							// doConsumerDevice and remoteFlag are never assigned in this method,
							// so they are always stored as False. The lineup values go in unquoted
							// because they already hold SQL literals.
							cmd3.CommandText = "INSERT INTO replays VALUES('"+WiRNSMain.fixupNames(name)+"', '"+SqlSafe(serial)+"',"+lineup1+","+
								lineup2+","+lineup3+",\'"+SqlSafe(ipaddress)+"\',\'"+rtvtype+"\',\'"+SqlSafe(isn)+"\',\'"+SqlSafe(port)+"\',\'"+WiRNSMain.fixupNames(ivsNickname)+"\',\'"+
								doConsumerDevice.ToString()+"\',\'"+doPoopli.ToString()+"\',\'"+remoteFlag.ToString()+"\',\'"+SqlSafe(lastNetConnect)+"\',\'"+
								includeReceived.ToString() + "\',\'" + doJIT.ToString() + "\',\'" +
								IVSIntercept.ToString() + "\',\'" +  RemoteReplay.ToString() + "\',\'" + SqlSafe(replayColor) + "\',\'" + 
								quality + "\',\'" + keep + "\',\'" + guaranteed + "\',\'" + SqlSafe(category) + "\',\'" + doPhotoGuide.ToString() + "\',\'" +
								enabled.ToString() + "\'," + unit + ")";

							cmd3.ExecuteNonQuery();
							// Make sure our inputs are enabled
							cmd3.CommandText = "UPDATE lineups set included = 'true' where name = " + lineup1;
							// When a lineup variable holds the bare null, "name = null" is never
							// true in SQL, so an empty slot updates no row.
							cmd3.ExecuteNonQuery();
							cmd3.CommandText = "UPDATE lineups set included = 'true' where name = " + lineup2;
							cmd3.ExecuteNonQuery();
							cmd3.CommandText = "UPDATE lineups set included = 'true' where name = " + lineup3;
							cmd3.ExecuteNonQuery();
							
							// Re-creates each saved show path under the new serial, using the
							// fragments collected before the delete.
							for (int i = 0; i < showPaths.Count; i++)
							{
								cmd3.CommandText = "INSERT INTO replayShowPaths SELECT " + showPaths[i];
								cmd3.ExecuteNonQuery();
							}
						}
					}
					catch (Exception e)
					{
						// Errors are logged and not shown. The page still goes on to the wait=edit
						// refresh.
						WiRNSMain.DebugLogger.Log("EditReplay(): " + e);
					}   
					conn3.Close();
					cmd3.Dispose();

					// The queue wait and release run after the writes here. The lists are then
					// rebuilt so the following wait=edit pass sees the saved replay.
					WiRNSMain.waitForQueue(30);
					WiRNSMain.deQueue();
					WiRNSMain.BuildPathList();
					WiRNSMain.RefreshReplays();
					// Flow after saving: this page refreshes to wait=edit, that pass waits for
					// idle and refreshes to edit=true, and that pass shows the saved form.
					return "<META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureReplays?name=" + Html(WiRNSMain.fixupNames(name)) + "&wait=edit\"></HEAD></DIV>"+
						"<BR><FONT FACE=\"Verdana\" SIZE=\"2\">" +
						"Processing Replay modification, please wait...</FONT><BR>";
				}
			}
			
			// Emit the list of configured Replays and the form for adding one,
			// filled in from a FIND if there was one.
			if (requestValues == null)
			{
				// Reached with no request string or after a FIND lookup. It lists each configured
				// replay and then the add form, pre-filled with whatever the lookup set.
				r =  "<title>WiRNS - Edit Replays</title></DIV>";
				r += "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
				r += "<TABLE BORDER=\"1\"><TR><TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\">Configured Replays</FONT></TD></TR>";
				// Each flag column shows the replay's colour icon when that flag is on and applies
				// to the model, and a blank cell otherwise. The Polled column is on when
				// RemoteReplay is off.
				r += "<TR ALIGN=\"CENTER\" STYLE=\"FONT-WEIGHT:BOLD\"><TD>Name</TD><TD>Type</TD><TD>IP</TD><TD>Port</TD><TD>ISN</TD><TD>Poopli</TD><TD>JIT</TD><TD>Polled</TD><TD>IVS Int</TD><TD>Photos</TD><TD>Action</TD></TR>";
				
				bool foundOne = false;
				for (int i = 0; i < WiRNSMain.replays.Count; i++)
				{
					// Rows are shown in the list's index order, which is also the order the Move
					// Up and Move Dn buttons work with.
					ReplayType replay = (ReplayType)WiRNSMain.replays.GetByIndex (i);
					
					r += "<TR><TD><IMG SRC=\"/img/guideimage/?color=" + UrlArg(replay.color) + "\"><FONT";
					if (!replay.enabled) r += " color = \"orange\"";
					r += ">" + Html(replay.name) + "</FONT></TD>";					
					
					string tmpType = replay.rtvtype.ToString();
					
					// The two pseudo types show as text. Every other model shows its number.
					if (replay.rtvtype == 4998)
						tmpType = "WiRNS";
					else if (replay.rtvtype == 4999)
						tmpType = "DVA";

					r += "<TD>" + tmpType + "</TD>";
					r += "<TD>" + (replay.ip.Length > 0 ? Html(replay.ip) : "N/A") + "</TD>";
					r += "<TD>" + (replay.port.Length > 0 ? Html(replay.port) : "N/A") + "</TD>";
					r += "<TD>" + (replay.isn.Length > 0 ? Html(replay.isn) : "N/A") + "</TD>";
					
					// The doPoopli column excludes only DVA and types below 4000, so WiRNS-type
					// units can show it. The later columns also exclude 4998.
					if (replay.doPoopli && replay.rtvtype != 4999 && replay.rtvtype >= 4000)
						r += "<TD><IMG SRC=\"/img/guideimage/?color=" + UrlArg(replay.color) + "\"></TD>";
					else 
						r += "<TD>&nbsp;</TD>";

					if (replay.doJIT && replay.rtvtype != 4998 && replay.rtvtype != 4999 && replay.rtvtype >= 4000)
						r += "<TD><IMG SRC=\"/img/guideimage/?color=" + UrlArg(replay.color) + "\"></TD>";
					else 
						r += "<TD>&nbsp;</TD>";

					if (!replay.RemoteReplay && replay.rtvtype != 4998 && replay.rtvtype != 4999 && replay.rtvtype >= 4000)
                                                        r += "<TD ALIGN=\"CENTER\"><IMG ALIGN=\"CENTER\" SRC=\"/img/guideimage/?color=" + UrlArg(replay.color) + "\"></TD>";
                                        else
                                                r += "<TD>&nbsp;</TD>";

					if (replay.IVSIntercept && replay.rtvtype != 4998 && replay.rtvtype != 4999 && replay.rtvtype >= 4000)
						r += "<TD ALIGN=\"CENTER\"><IMG ALIGN=\"CENTER\" SRC=\"/img/guideimage/?color=" + UrlArg(replay.color) + "\"></TD>";
					else 
						r += "<TD>&nbsp;</TD>";
					
					if (replay.doPhotoGuide && replay.rtvtype != 4998 && replay.rtvtype != 4999 && replay.rtvtype >= 4000)
						r += "<TD><IMG SRC=\"/img/guideimage/?color=" + UrlArg(replay.color) + "\"></TD>";
					else 
						r += "<TD>&nbsp;</TD>";

					// The name is passed through UrlArg because it sits in a URL inside a
					// JavaScript string inside an onclick attribute.
					r += "<TD><INPUT TYPE=\"BUTTON\" VALUE=\"Edit\" ONCLICK=\"location.href='/manage/ConfigureReplays?name=" +
						UrlArg(replay.name) + "&edit=true'\">";
					r += "<INPUT TYPE=\"BUTTON\" VALUE=\"Delete\" ONCLICK=\"location.href='/manage/ConfigureReplays?name=" +
						UrlArg(replay.name) + "&delete=true'\">";

					// The first row gets Move Dn, and only when there is a second row. Every other
					// row gets Move Up. Both send the two neighbouring names, and the move case
					// swaps their unit numbers.
					if (i == 0)
					{
						if (WiRNSMain.replays.Count > 1)
							r +=  "<INPUT TYPE=\"BUTTON\" VALUE=\"Move Dn\" ONCLICK=\"location.href='/manage/ConfigureReplays?name=" +
								UrlArg(((ReplayType)WiRNSMain.replays.GetByIndex (i + 1)).name) + "&oldName=" + UrlArg(replay.name) + "&move=true'\">";
					}
					else
					{
						r += "<INPUT TYPE=\"BUTTON\" VALUE=\"Move Up\" ONCLICK=\"location.href='/manage/ConfigureReplays?name=" +
							UrlArg(replay.name) + "&oldName=" + UrlArg(((ReplayType)WiRNSMain.replays.GetByIndex (i - 1)).name) + "&move=true'\">";
					}

					// Net Connect and Reboot appear only for enabled, polled, real models (4000
					// and above, other than 4998 and 4999). Reboot sends reboot=true before
					// netconnect=true, so the marker file exists before the connection starts.
					if (replay.rtvtype != 4998 && replay.rtvtype != 4999 && replay.rtvtype >= 4000 && 
						replay.enabled && (! replay.RemoteReplay ))
					{
						r += "<INPUT TYPE=\"BUTTON\" VALUE=\"Net Connect\" ONCLICK=\"location.href='/manage/ConfigureReplays?name=" +
							UrlArg(replay.name) + "&netconnect=true'\">";
						r += "<INPUT TYPE=\"BUTTON\" VALUE=\"Reboot\" ONCLICK=\"if(window.confirm('WiRNS will now trigger a Net Connect "+
						     "for this Replay, at the end of which your Replay will reboot.  Continue?')) {location.href='/manage/ConfigureReplays?name=" +
							UrlArg(replay.name) + "&reboot=true&netconnect=true'}\">";
					}
					
					// End each show cell
					r += "</TD></TR>";
					foundOne=true;
				}
				r += "</TABLE>";	
				r += "<TABLE BORDER=\"0\" CELLPADDING=\"3\" CELLSPACING=\"3\">";
				// Import and scan are always offered. Export appears only once at least one replay
				// has been listed.
				r += "<TD><INPUT TYPE=\"BUTTON\" VALUE=\"Import Replays\" ONCLICK=\"location.href='/manage/ConfigureReplays?import'\">";
				if (foundOne)
					r += "<TD><INPUT TYPE=\"BUTTON\" VALUE=\"Export Replays\" ONCLICK=\"location.href='/manage/ConfigureReplays?export'\">";
				r += "<TD><INPUT TYPE=\"BUTTON\" VALUE=\"Scan for Replays\" ONCLICK=\"location.href='/manage/ConfigureReplays?scan'\">";
				r += "</TD></TR></TABLE><BR>";
				
				string none;
				none = "\n<OPTION VALUE=\"" + WiRNSMain.EncodeHex("null") + "\">None\n";
				
				// After a FIND, these still hold the values from parsing: the bare keyword null or
				// a quoted literal. That is why the comparison below wraps each lineup name in
				// single quotes before comparing.
				string[] selectLineup={lineup1, lineup2, lineup3};
				string[] lineups = new string[] {none, none, none};
				
				SQLiteConnection conn3 = WiRNSMain.OpenDatabase();
				SQLiteCommand cmd3 = conn3.CreateCommand();
				// Build list of configured lineups
				cmd3.CommandText = "SELECT name FROM lineups";
				IDataReader reader = cmd3.ExecuteReader();
	
				// Store our internal type information, selected or
				// unselected.
				while (reader.Read())
				{
					// Every lineup gets an option in each of the three selectors, marked selected
					// when it matches that slot.
					for (int i = 0; i < 3; i++)
					{
						if (selectLineup[i] == "\'"+reader.GetString (0)+ "\'")
							lineups[i] += "<OPTION VALUE=\"" + WiRNSMain.EncodeHex(reader.GetString (0)) + "\" SELECTED>" + Html(reader.GetString (0)) + "\n";
						else
							lineups[i] += "<OPTION VALUE=\"" + WiRNSMain.EncodeHex(reader.GetString (0)) + "\">" + Html(reader.GetString (0)) + "\n";
					}
				}
	
				reader.Close();
				conn3.Close();
				cmd3.Dispose();
					
				// Add new lineup selector
				r += "</TABLE>";
				r += "<FORM ACTION=\"/manage/ConfigureReplays\" METHOD=\"POST\"><TABLE BORDER=1>";

				// The add form sets the fields out as two side-by-side pairs per table row. Unlike
				// the edit form, it shows every field whatever the model type.
				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Ex: Family Room");
				r += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Name:</FONT></TD>"+
					"<TD><INPUT TYPE=\"text\" NAME=\"name\" VALUE=\"" + Html(name) + "\"></TD>";
				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "First channel lineup served to your Replay.");
				r += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Lineup 1 (Offset " + WiRNSMain.config.Offset1 + "):</FONT></TD>" +
					"<TD><SELECT NAME=\"lineup1\">" + lineups[0] + "</SELECT></TD></TR>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "18-char alpha-numeric string.  Ex: RTV5504AA11AAAA111");
				r += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Serial Number:</FONT></TD>"+
					"<TD><INPUT TYPE=\"text\" STYLE=\"width: 100% \" NAME=\"serial\" VALUE=\"" + Html(serial) + "\"></TD>";
				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Second channel lineup served to your Replay.");
				r += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Lineup 2 (Offset " + WiRNSMain.config.Offset2 + "):</FONT></TD>" +
					"<TD><SELECT NAME=\"lineup2\">" + lineups[1] + "</SELECT></TD></TR>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Ex: 192.168.0.11. Press button after entering IP to fill in Replay info");
				// This submit button is named FIND, so pressing it after typing an IP address runs
				// the device lookup instead of a save.
				r += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"<INPUT TYPE=\"SUBMIT\" NAME=\"FIND\" VALUE=\"IP Address:\" TITLE=\"Press after entering IP address to fill in Replay info\"></FONT></TD>"+
					"<TD><INPUT TYPE=\"text\" NAME=\"ipaddress\" VALUE=\"" + Html(ipaddress) + "\"></TD>";
				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Third channel lineup served to your Replay.");
				r += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Lineup 3 (Offset " + WiRNSMain.config.Offset3 + "):</FONT></TD>" +
					"<TD><SELECT NAME=\"lineup3\">" + lineups[2] + "</SELECT></TD></TR>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "17-digit numeric ISN.  Ex: 00004-54111-11111");
				r += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"ISN:</FONT></TD>"+
					"<TD><INPUT TYPE=\"text\" STYLE=\"width: 100% \" NAME=\"isn\" VALUE=\"" + Html(isn) + "\"></TD>";
				r += "</TR>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Port that the ReplayTV uses for IVS.");

				r += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Port:</FONT></TD>" +
					"<TD><INPUT TYPE=\"text\" NAME=\"port\" VALUE=\"" + Html(port) + "\"></TD>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Publishes the ReplayTV's show list on Poopli.");
				string strCheck = doPoopli?"CHECKED":"";
					
				r += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Send guide data to Poopli:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"doPoopli\" "+strCheck+" VALUE=\"TRUE\"></TD></TR>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Replay's IVS Nickname.");
				r += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"IVS Nickname:</FONT></TD>" +
					"<TD><INPUT TYPE=\"text\" NAME=\"ivsNickname\" VALUE=\"" + Html(ivsNickname) + "\"></TD>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Have WiRNS intercept IVS Sends to this Replay.");
				strCheck = IVSIntercept ? "CHECKED" : "";
					
				r += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"IVS Intercept:</FONT></TD>"+
					"<TD><INPUT TYPE=\"CHECKBOX\" NAME=\"IVSIntercept\" "+strCheck+" VALUE=\"TRUE\"></TD></TR>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Model of your ReplayTV.");

				// Marks the current type in the model list. After a failed lookup the type is 0,
				// which matches no option, so the browser shows the first one.
				Stype_Select = RTVTYPE.Replace("option value=\"" + rtvtype + "\"", "option SELECTED=\"selected\" VALUE=\"" + rtvtype + "\"");
				r += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Type:</FONT></TD>"+
					"<TD><SELECT NAME=\"type\">" + Stype_Select + "</TD>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Includes sharing received shows on Poopli.");
				strCheck = includeReceived ? "CHECKED" : "";
				
				r += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Include received shows:</FONT></TD>"+
					"<TD><INPUT TYPE=\"CHECKBOX\" NAME=\"includeReceived\" "+strCheck+" VALUE=\"TRUE\"></TD></TR>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Replay's icon color.");

				r += "\n<TR><TD ID=\"iconColor\" STYLE=\"background-image: url('/img/guideimage/?color=" + UrlArg(replayColor) +
					"'); background-repeat: no-repeat; background-position: right;\"><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Color:</FONT></TD>"+
					"<TD><SELECT NAME=\"color\" " + 
					"onchange=\"document.getElementById('iconColor').style.backgroundImage='" +
					"url(/img/guideimage/?color=' + this.value + ')'\">";

				for (int i = 0; i < WiRNSMain.colors.Length; i++)
				{
					if (WiRNSMain.colors [i] == replayColor)
						r += "<OPTION SELECTED=\"selected\" VALUE=\"" + WiRNSMain.colors [i] + "\">" + WiRNSMain.colors [i] + "\n";
					else
						r += "<OPTION VALUE=\"" + WiRNSMain.colors [i] + "\">" + WiRNSMain.colors [i]  + "\n";
				}

				r += "</SELECT></TD>";
				
				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Include in Just In Time recording Replay list.");
				strCheck = doJIT ? "CHECKED" : "";

				r += "\n<TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Include in JIT:</FONT></TD>"+
					"<TD><INPUT TYPE=\"CHECKBOX\" NAME=\"doJIT\" "+strCheck+" VALUE=\"TRUE\"></TD></TR>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Default recording quality.");
				string Squality_Select = Squality.Replace("option value=\"" + quality + "\"", "option SELECTED=\"selected\" VALUE=\"" + quality + "\"");
				r += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Quality:</FONT></TD>"+
					"<TD><SELECT NAME=\"quality\">" + Squality_Select + "</TD>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Scan Replay for photos.");
				strCheck = doPhotoGuide ? "CHECKED" : "";

				r += "\n<TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Scan for photos:</FONT></TD>"+
					"<TD><INPUT TYPE=\"CHECKBOX\" NAME=\"doPhotoGuide\" "+strCheck+" VALUE=\"TRUE\"></TD></TR>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Default number of episodes to keep.");
				string Skeep_Select = Skeep.Replace("option value=\"" + keep + "\"", "option SELECTED=\"selected\" VALUE=\"" + keep + "\"");
				r += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Episodes to Keep:</FONT></TD>"+
					"<TD><SELECT NAME=\"keep\">" + Skeep_Select + "</TD>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Replay only NetConnects (incoming only).");
				strCheck = RemoteReplay ? "CHECKED" : "";
				r += "\n<TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"NetConnects only:</FONT></TD>"+
					"<TD><INPUT TYPE=\"CHECKBOX\" NAME=\"RemoteReplay\" "+strCheck+" VALUE=\"TRUE\"></TD></TR>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Default recording guarantee.");
				string Sgaurantee_check = guaranteed != 0 ? "1" : "0";
				string Sguaranteed_Select = Sguaranteed.Replace("option value=\"" + Sgaurantee_check + "\"", "option SELECTED=\"selected\" VALUE=\"" + Sgaurantee_check + "\"");
				r += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Delete oldest/Guaranteed:</FONT></TD>"+
					"<TD><SELECT NAME=\"guaranteed\">" + Sguaranteed_Select + "</TD>";

				imgHelp = imgQuestionMark.Replace ("REPLACE_ME", "Default recording category.");
				// The add form uses the fixed category list and not the per-serial categories
				// table, since a new unit has no stored categories. A category not in the list
				// selects nothing.
				string Scategory_Select = Scategory.Replace("option value=\"" + category + "\"", "option SELECTED=\"selected\" VALUE=\"" + category + "\"");
				r += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+imgHelp+"Category:</FONT></TD>"+
					"<TD><SELECT NAME=\"category\">" + Scategory_Select + "</TD></TR>";

				// Sent as a hidden field because the add form has no enabled checkbox. Without it,
				// the false default set during parsing would save new replays as disabled.
				r += "<INPUT TYPE=\"HIDDEN\" NAME=\"enabled\" VALUE=\"TRUE\">";
				r += "<TR><TD COLSPAN=\"4\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM>";
				
				return (r);
			}
			return null;
		}
   }
}
