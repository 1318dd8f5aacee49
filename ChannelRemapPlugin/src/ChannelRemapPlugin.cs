/*
 * Serves a web page for editing a channel remap CSV file, and writes the submitted form back to
 * that file. The host learns from the getters that requests starting with /manage/ConfigureRemap
 * come here, then calls HandleMessage with the raw request text and body bytes. HandleMessage
 * passes the body to UpdateChannelRemapping. A non-empty body is parsed as form fields and
 * rewrites remapchan.csv, keeping a .bak copy. An empty body makes it read the file, merge it with
 * station rows queried from the SQLite database and render an editable HTML table. The page goes
 * back in an HTTP 200 response, gzipped when the request's Accept-Encoding mentions gzip.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Data;
using System.Text;
using System.Collections;
using System.Timers;
using Finisar.SQLite;
using System.Web;

namespace WiRNS
{
	//		============================================================
	//		ChannelRemapPlugin class
	//		============================================================
	public class ChannelRemapPlugin
	{
		/// <summary>
		/// These static fields are set through the setters below and are shared by every instance
		/// of the class.
		/// </summary>
		static string rnsip;
		static int rnsport;
		static string delimeter;
		/// <summary>
		/// Nothing shown in this class changes this field, so GetSecondaryWeb returns true.
		/// </summary>
		private bool		secondaryWeb = true;
		static int           CAP_HANDLES_BOTH      = 0;    //The plugin both handles messages (messages that this
		//"server" plugin needs to handle) and requests messages
		//(requests from the web that this "server" plugin needs
		//to handle)
		static int           VERSION_HANDLES_BOTH  = 12;   //the plugin is both a client and a server (makes client requests of the
		//rns in addition to handling requests from the rns)

		public static GuideTimer myGuideTimer;

		//		////////////////////////////////////////////////////////////
		//		Method:		The following methods are used by WiRNS
		//					to identify to WiRNS what types of messages this 
		//					plugin DLL would like to handle.
		//		
		//		Inputs:		none
		//		
		//		Outputs:	as described
		//		////////////////////////////////////////////////////////////
		//First method: return the capabilities that your plugin needs - pick from the constants above.
		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_BOTH;
		}

		public bool GetSecondaryWeb()
		{
			return secondaryWeb;
		}

		//Second Method: return what version you are - pick from the constants above.
		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_BOTH;
		}

		//Third Method: return the strings that locate the start of an HTTP request that this DLL is supposed to handle.
		//This DLL knows only one request type: the channel remap configuration page.
		public string[] GetHTTPRequests()
		{
			// One prefix only, so every request the host routes here is the remap configuration
			// page.
			string[] s = new string[1];
			s[0] = "/manage/ConfigureRemap";
			return s;
		}

		public void SetRNSIP(String l_rnsIp)
		{
			rnsip = l_rnsIp;
		}

		public void SetRNSPort(int l_rnsPort)
		{
			rnsport = l_rnsPort;
		}

		public void SetDelimeter(String l_delimeter)
		{
			delimeter = l_delimeter;
		}

		/// <summary>
		/// One row of remapchan.csv; the fields follow the file's columns in order, as given by the
		/// #FORMAT header line.
		/// </summary>
		private struct remapStruct
		{
			public string oldChannel;
			public string oldCallsign;
			public string newChannel;
			public string newCallsign;
			public bool includeChannel;
			public string provider;
		}


		private string UpdateChannelRemapping(byte[] requestValues)
		{
			// The path is built with a backslash separator under WiRNSMain.aPath, and the backup
			// sits beside it with .bak appended.
			string fname = WiRNSMain.aPath + "\\remapchan.csv";
			string backupFilename = fname+".bak";

			try
			{
				// A missing file is created with header comment lines only, and any error while
				// doing so is ignored. If creation fails, the display branch later finds no file
				// and returns the not-found message.
				if (!File.Exists(fname))
				{
					try
					{
						StreamWriter sw = new StreamWriter(File.Create(fname), Encoding.Default);
						sw.WriteLine("#Created by WiRNS Configuration");
						sw.WriteLine("#IMPORTANT - the ReplayTV will automatically remap channels in the 8000-9000 range and may with others as well.");
						sw.WriteLine("#FORMAT old_channel,old_callsign,new_channel,new_callsign,include_channel,provider");
						sw.WriteLine("#");
						sw.Flush();
						sw.Close();
						sw.Dispose();

						WiRNSMain.WiRNSLogger.Log(fname + " does not exist.  Created a new one.");
					}
					catch(Exception){}

				}

				StringBuilder sb = new StringBuilder();

				sb.Append("<title>WiRNS - Edit Remap File</title>");
				sb.Append("<BODY></DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT>");

				// A non-empty body means the form was posted and the file is rewritten; an empty
				// body means the page is only being shown.
				if (requestValues.Length > 0)
				{
					string reqstr = "";
					// Each byte becomes one char, so the body is read as single-byte text; for
					// example, bytes 0x61 0x3D give "a=".
					for(int r = 0; r < requestValues.Length; r++)
					{
						reqstr = reqstr + Convert.ToChar(requestValues[r]);
					}
					//It's greater then 0 - that means there may be an update

					if (File.Exists(fname))
					{
						//Back it up
						WiRNSMain.WiRNSLogger.Log("Backing up " + fname + " to " + backupFilename);
						// File.Move throws when the target exists, so any older backup is deleted
						// first; only one backup is ever kept.
						if (File.Exists(backupFilename))File.Delete(backupFilename);
						File.Move(fname ,backupFilename);
					}

					//now create a new file.

					StreamWriter sw = new StreamWriter(File.Create(fname), Encoding.Default);
					sw.WriteLine("#Created by WiRNS Configuration");
					sw.WriteLine("#IMPORTANT - the ReplayTV will automatically remap channels in the 8000-9000 range and may with others as well.");
					sw.WriteLine("#FORMAT old_channel,old_callsign,new_channel,new_callsign,include_channel,provider");
					sw.WriteLine("#");

					// Fields arrive in page order: the dontincludenewchannels checkbox first, then
					// per row Provider, include (sent only when checked), oldchan, newchan, oldcs
					// and newcs. Because newcs closes each row, its case writes the line.
					string[] formfields = reqstr.Split('&');
					string line = "";
					string oldchan = "";
					string newchan = "";
					string oldcs = "";
					string newcs = "";
					string provider = "";
					string include = "FALSE";
					string dontincludenewchannels="FALSE";
					bool firstpassthrough = false;
					for(int x=0; x<formfields.Length;x++)
					{
						string[] parmvalue = formfields[x].Split('=');
						switch(parmvalue[0])
						{
							case "dontincludenewchannels":
								// This is honoured only before the first row is handled, so the
								// marker line comes right after the header comments, where the
								// reader looks for it before any data row.
								if((!firstpassthrough) && (parmvalue[1] == "TRUE"))
								{
									sw.WriteLine("# Don't include new channels (must not delete this line)");
									sw.WriteLine("#");
									dontincludenewchannels = "TRUE";
								}
								break;

							case "include":
								include = parmvalue[1];
								break;

							case "oldchan":
								oldchan = parmvalue[1];
								break;

							case "newchan":
								newchan = parmvalue[1];
								break;
								
							case "oldcs":
								// Callsigns and provider are URL-decoded, while channel numbers
								// are stored as received; for example, "WABC%2DTV" becomes
								// "WABC-TV".
								oldcs = HttpUtility.UrlDecode(parmvalue[1]);
								break;

							case "Provider":
								provider = HttpUtility.UrlDecode(parmvalue[1]);
								break;

							// A row is written when it changes the channel or callsign, or when
							// its include flag equals the "don't include" setting. With the
							// setting FALSE, an unchanged row is kept only when unchecked,
							// recording an exclusion; with TRUE, only checked rows are kept,
							// recording an inclusion.
							case "newcs":
								newcs = HttpUtility.UrlDecode(parmvalue[1]);
								
								// All parameters assigned, concat into
								// final string and write to file

								line = oldchan + "," +
										oldcs + "," +
										newchan + "," +
										newcs + "," +
										include + "," +
										provider;

								// Don't write lines that do not change anything.
								// This keeps the file compact, it only contains
								// necessary changes
								if (newchan.Length > 0 || newcs.Length > 0 || include == dontincludenewchannels) 
									sw.WriteLine(line);

								// reset Include flag
								include = "FALSE";
								// From here on, any later dontincludenewchannels field is ignored,
								// so the marker can only appear ahead of the data rows.
								firstpassthrough = true;
								break;

						}
					}

					sw.Flush();
					sw.Close();
					sw.Dispose();

					sb.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">Channel Remapping updated/reloaded.</FONT><BR>");
					sb.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">Changes will not take affect in the database until the next guide update.</FONT><BR></DIV>");
					return sb.ToString();
				}
				else
				{
					if (File.Exists(fname))
					{
						int i=0;
						// Holds the provider of the previously drawn table row, so that each
						// provider name is shown only once per group.
						string temp="";
						string line=null;
						// This becomes true when any data row has a sixth provider column, or when
						// the file has no data rows. Database stations are then keyed by their
						// lineup name instead of "default".
						bool includeall=false;
						bool dontincludenewchannels = false;
						
						// The toggle script sets every include checkbox at once, and the button's
						// label alternates between All and None.
						sb.Append("<script language=\"JavaScript\">\n");
						sb.Append("function toggle(theElement) {");
						sb.Append("\nvar theForm = theElement.form, z = 0; check = false;");
						sb.Append("\nif(theElement.value == 'All') \n{\ncheck = true;theElement.value = 'None';\n}else{theElement.value = 'All';}");
						sb.Append("\nfor(z=0; z<theForm.length;z++)\n{");
						sb.Append("\nif(theForm[z].type == 'checkbox' && theForm[z].name == 'include') theForm[z].checked = check;");
						sb.Append("\n}\n}\n</script>\n");

						// Read remap file into chanlist
						SortedList chanlist = new SortedList();

						long l = 0;
						TextReader r = new StreamReader(fname, System.Text.Encoding.Default);

						while((line = r.ReadLine()) != null)
						{
							if (!line.StartsWith("#"))
							{
								l++;

								// A missing fifth column means the row is included, and a missing
								// sixth means provider "default". Fewer than four fields throws,
								// which is logged and rethrown to the outer catch that renders the
								// error page.
								string[] fields = line.Split(',');
								remapStruct s = new remapStruct();
								try
								{
									s.oldChannel = fields[0];
									s.oldCallsign = fields[1];
									s.newChannel = fields[2];
									s.newCallsign = fields[3];
									//if they didn't specify the include then it is included
									if (fields.Length < 5) s.includeChannel = true;
									else s.includeChannel = Convert.ToBoolean(fields[4].ToLower());

									if (fields.Length < 6) s.provider = "default";
									else
									{
										s.provider = fields[5];
										includeall = true;
									}
								}
								catch  (Exception ex)
								{
									WiRNSMain.WiRNSLogger.Log("Bad format remapchan.csv file, insufficient number of parameters (probably old format).");
									WiRNSMain.DebugLogger.Log("Bad format remapchan.csv file, insufficient number of parameters (probably old format).");
									r.Close();
									r.Dispose();
									throw ex;
								}

								//if channel or callsign remapped add it back to the file return back
								//otherwise return back if included
								if (s.newChannel != "" || s.newCallsign != "")
								{
									try
									{
										// Key example: provider "default", channel "4", callsign
										// "WNBC" gives "default4WNBC". SortedList.Add throws on a
										// duplicate key, so the first occurrence in the file wins.
										chanlist.Add(s.provider+s.oldChannel+s.oldCallsign, s);
									}
									catch {}
								}
								else if (s.includeChannel == dontincludenewchannels)
								{
									// Mirrors the write rule: an unchanged row is kept only when
									// its include flag matches the "don't include new channels"
									// setting.
									try
									{
										chanlist.Add(s.provider+s.oldChannel+s.oldCallsign, s);
									}
									catch {}
								}
							}
							else if (l == 0 && line.StartsWith("# Don't include new channels"))
							{
								// The marker counts only while no data row has been read yet (l ==
								// 0).
								dontincludenewchannels = true;
							}	
						} // end while

						if (l == 0) includeall = true;
						r.Close();
						r.Dispose();

						SortedList oldchanlist = new SortedList();
						// Paired with deQueue in the finally block, so the pair stays balanced
						// even when opening or querying the database throws.
						WiRNSMain.waitForQueue(30);
						SQLiteConnection mydb = null;
						try
						{
						mydb = WiRNSMain.OpenDatabase();
						SQLiteCommand mycmd = mydb.CreateCommand();
						IDbTransaction mytrans = mydb.BeginTransaction();
						// Lists the distinct lineup name, original channel and original callsign
						// for included lineups that are referenced by any row of replays as
						// lineup1, lineup2 or lineup3. Multiplying the channel by 1 makes it sort
						// numerically.
						mycmd.CommandText = "SELECT DISTINCT a.name, a.originalChannel, b.originalCallsign from lineupmaps as a, stations as b, lineups as c, replays as d WHERE c.included = 'true' AND a.name = c.name AND a.station = b.id AND (a.name = d.lineup1 OR a.name = d.lineup2 OR a.name = d.lineup3) ORDER BY a.name,a.originalChannel*1";
						IDataReader myreader = mycmd.ExecuteReader();

						try
						{
							while(myreader.Read())
							{
								string newCallsignValue = "";
								string newChannelValue = "";
								i++;

								string nameValue = myreader.GetString(0);
								string oldChannelValue = myreader.GetString(1);
								string oldCallsignValue = myreader.GetString(2);
								string providerValue = "default";
								if (includeall) providerValue = nameValue;

								remapStruct repl = new remapStruct();
								// A station with no row in the file starts with the include box
								// opposite to the "don't include new channels" setting.
								repl.includeChannel = !dontincludenewchannels;

								// value.Replace required because config files use ,
								// as delimeter, but XMLTV uses ~
								if (chanlist.IndexOfKey(providerValue.Replace(",", "~") + oldChannelValue + oldCallsignValue) >= 0)
								{
									// Commas in a lineup name are replaced by ~ because the file
									// uses commas as separators. A match copies the stored row,
									// including its include flag.
									repl = (remapStruct) chanlist.GetByIndex(chanlist.IndexOfKey(providerValue.Replace(",", "~")+oldChannelValue+oldCallsignValue));
									if ((repl.newChannel != null))
									{
										newChannelValue = repl.newChannel;
										oldChannelValue = repl.oldChannel;
									}
									if ((repl.newCallsign != null))
									{
										newCallsignValue = repl.newCallsign;
										oldCallsignValue = repl.oldCallsign;
									}
								}

								repl.oldChannel = oldChannelValue;
								repl.oldCallsign = oldCallsignValue;
								repl.newChannel = newChannelValue;
								repl.newCallsign = newCallsignValue;
								repl.provider = providerValue;
								try
								{
									// Sort key: provider padded to 100 chars, then the channel
									// zero-padded to 10 chars. So channel "7" ("0000000007") sorts
									// before "12" ("0000000012") within one provider. Duplicate
									// keys are skipped.
									oldchanlist.Add (providerValue.PadRight(100) + oldChannelValue.PadLeft(10, '0') + oldCallsignValue, repl);
								}
								catch {}
							}
						}
						catch(Exception e3)
						{
							// A failure while reading is logged, and the rows collected so far are
							// still displayed.
							WiRNSMain.DebugLogger.Log("UpdateRemap: " + e3);
						}

						myreader.Close();
						// Only reads happen inside this transaction; the commit closes it before
						// the connection is closed.
						mytrans.Commit();
						}
						finally
						{
							if (mydb != null) mydb.Close();
							WiRNSMain.deQueue();
						}
						string checkedValue;

						sb.Append("<FORM METHOD=\"POST\"><TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2>");
						sb.Append("<TR><TD>Don't include new channels:&nbsp;");
						checkedValue = "";
						if (dontincludenewchannels) checkedValue = " CHECKED ";
						sb.Append("<INPUT TYPE=\"CHECKBOX\" ALIGN=\"CENTER\" NAME=\"dontincludenewchannels\" VALUE=\"TRUE\" "+checkedValue+"></TD></TR>");
						sb.Append("<TR><TD><b>Provider</b></TD>");
						sb.Append("<TD ALIGN=\"CENTER\"><INPUT TYPE=\"BUTTON\" NAME=\"All\" VALUE=\"None\" STYLE=\"font-size: 7pt;height:18px;width:40px;\" ONCLICK=\"javascript:toggle(this)\"><BR><b>Include</b>");
						sb.Append("</TD><TD ALIGN=\"RIGHT\"><BR><b>Old<br>Channel</b></TD><TD ALIGN=\"RIGHT\"><BR><b>New<br>Channel</b></TD><TD ALIGN=\"RIGHT\"><BR><b>Old Callsign</b></TD><TD ALIGN=\"RIGHT\"><BR><b>New Callsign</b></TD></TR>");

						string provider = "";
						string providerout = "";
						// i is reused here as the table row index.
						for (i=0; i<oldchanlist.Count; i++)
						{
							remapStruct repl = (remapStruct) oldchanlist.GetByIndex(i);

							string newCallsignValue = repl.newCallsign;
							string newChannelValue = repl.newChannel;
							checkedValue = repl.includeChannel ? " Checked " : "";	

							// value.Replace required because config files use ,
							// as delimeter, but XMLTV uses ~
							provider = repl.provider;
							providerout = provider;
							string oldChannelValue = repl.oldChannel;
							string oldCallsignValue = repl.oldCallsign;
	
							// Blanks the visible provider cell after the first row of each group.
							// The hidden Provider field below always carries the full name, with
							// commas turned into ~.
							if (provider == temp)
								provider = "";
							else
								temp = provider;

							sb.Append("\n<TR ALIGN=\"RIGHT\"><TD><FONT FACE=\"Verdana\" SIZE=\"2\">"+HttpUtility.HtmlEncode(provider)+"</FONT></TD>");
							// The inputs are emitted in the order the update parser expects, and
							// newcs comes last so that it completes each row.
							sb.Append("\n\t<INPUT TYPE=\"HIDDEN\" NAME=\"Provider\" VALUE=\""+HttpUtility.HtmlEncode(providerout.Replace(",", "~"))+"\">");
							sb.Append("\n\t<TD ALIGN=\"CENTER\"><INPUT NAME=include TYPE=\"CHECKBOX\" VALUE=\"TRUE\""+checkedValue+"></TD>");
							// Old channel and callsign are readonly, so they are posted back
							// unchanged and identify the row when the file is written.
							sb.Append("\n\t<TD><INPUT NAME=oldchan READONLY VALUE=\""+HttpUtility.HtmlEncode(oldChannelValue)+"\" STYLE=\"width: 50px; text-align: right; background-color: #CCCCCC\"></TD>");
							sb.Append("\n\t<TD><INPUT NAME=newchan TYPE=\"TEXT\" VALUE=\""+HttpUtility.HtmlEncode(newChannelValue)+"\" STYLE=\"width: 50px; text-align: right\"></TD>");
							sb.Append("\n\t<TD><INPUT NAME=oldcs READONLY VALUE=\""+HttpUtility.HtmlEncode(oldCallsignValue)+"\" STYLE=\"width: 100px; text-align: right; background-color: #CCCCCC\"></TD>");
							sb.Append("\n\t<TD><INPUT NAME=newcs TYPE=\"TEXT\" VALUE=\""+HttpUtility.HtmlEncode(newCallsignValue)+"\" STYLE=\"width: 100px; text-align: right\"></TD></TR>");


						} // end for
						sb.Append("<TR><TD COLSPAN=\"6\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM></DIV>");
						return sb.ToString();
					} // end if File Exists
					else
					{
						// Reached only when the file is missing and the body is empty, for example
						// after creating the file failed above.
						return "</DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Error: \"" + fname + "\" not found.<BR>See \"" + fname + ".sample\" for an example of how to use this feature.</FONT>";
					}
				} // end if in form
			} // end try	
			catch(Exception ex)
			{
				WiRNSMain.DebugLogger.Log("UpdateRemap: " + ex);
				// Any exception in either branch ends here: it is logged to the debug log and a
				// short error page is returned.
				return "</DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Error Procssing \"" + fname + "\".<BR>Error was logged in wirns.debug.log</FONT>";

			}

		}

		// Handle form data from HTTP implementation of a Replay Box

		public byte[] HandleMessage(string message, byte[] data)
		{
			try
			{
				bool gzipdata = false;
				
				// The first line is the request line, so req[1] is the request target.
				string[] msgarray = message.Split('\n');
				string[] req = msgarray[0].Split(' ');
				string[] reqbroken = req[1].Split('?');

				string X_UA = "";
				for (int i=0; i < msgarray.Length; i++)
				{
					// The header name is matched case-insensitively, and the last Accept-Encoding
					// line found is the one used.
					if (msgarray[i].ToLower().IndexOf("accept-encoding:") >= 0)
						X_UA = msgarray[i];
				}
				if (X_UA.ToLower().IndexOf("gzip") >= 0) gzipdata = true;
				
				string nowebdata = WiRNSMain.wirnsStatusHeader;

				nowebdata += UpdateChannelRemapping(data);

				// The "r" format gives an RFC 1123 style date string.
				string lastmod = String.Format("{0:r}", DateTime.Now);
				
				// Send Gzip compressed version
				if (gzipdata)
				{
					// When gzipped, Content-Length is the compressed byte count rather than the
					// length of the HTML.
					byte[] nowebdatabyte = WiRNSMain.GZip(nowebdata);
					
					string header = "HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" + WiRNSMain.XUserAgent + "Content-Length: " + nowebdatabyte.Length + "\r\n" +
						"Cache-control: no-cache, no-store\r\n" +
						"Pragma: no-cache\r\n" +
						"Expires: 0\r\n" +
						"Content-Type: text/html\r\n" +
						"Content-Encoding: gzip\r\n"+
						"Last-Modified: " + lastmod + "\r\n" +
						"Connection: close\r\n\r\n";
					
					byte[] ret = System.Text.Encoding.Default.GetBytes(header);
					// The header bytes are grown by the body size, and the gzipped body is copied
					// into the tail of the buffer.
					ret = GrowArray(ret, nowebdatabyte.Length);
					Array.Copy(nowebdatabyte, 0, ret, ret.Length-nowebdatabyte.Length, nowebdatabyte.Length);
					return ret;
				}
				
				// Send Plain text version
				return System.Text.Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" +
					"Content-Length: " + nowebdata.Length + "\r\n" +
					"Cache-control: no-cache, no-store\r\n" +
					"Pragma: no-cache\r\n" +
					"Expires: 0\r\n" +
					"Last-Modified: " + lastmod + "\r\n" +
					"Connection: close\r\n\r\n"+
					nowebdata);
			}
			catch (Exception ex)
			{
				WiRNSMain.DebugLogger.Log("EX: " + ex.Message + "\n" + ex.StackTrace);
				// Any failure, including a malformed request line, produces a bare 500 status with
				// no body.
				return System.Text.Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
			}

		}

		protected byte[] GrowArray(byte[] array, int size)
		{
			// Returns a new array with size zero bytes appended, and the original contents are
			// copied to the front; for example, lengths 120 and 30 give 150.
			byte[] ret = new byte[array.Length + size];
			Array.Copy(array, ret, array.Length);
			return ret;
		}
	}
}
