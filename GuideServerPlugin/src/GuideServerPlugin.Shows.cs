/*
 * Serves the pages for managing recorded shows. ManageShows renders a two-pane form listing the
 * .mpg recordings in two chosen show folders. When that form is posted, it copies, moves or
 * deletes the selected shows between the folders through CopyShowFiles, MoveShowFiles and
 * DeleteShowFiles, and each of these checks the folder and name with IsShowFolder and IsShowName
 * first. The chosen folders and the list height persist in the registry between requests. PlayShow
 * fetches one recording over HTTP from an address given in the request and returns it wrapped in a
 * complete HTTP response, while ManageQueue wraps the DoQueueTracker table of the downloadshows
 * database table in a page.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Collections;
using Microsoft.Win32;
using System.Data;
using System.Web;
using WiRNS.Replay;

namespace WiRNS
{
	public partial class GuideServerPlugin
	{
		/// <summary>
		/// Returns HTML for the show manager. With a posted body and security enabled, it applies
		/// the posted settings, runs the one requested action and returns a short status page.
		/// Otherwise it builds the form itself, or a notice when security is off.
		/// </summary>
		private string ManageShows(string requestValues)
		{
			string status = "";
			string action = "";
			// Opened writable because the posted branch saves folders and height back to it; each
			// read supplies a default when the value is missing, e.g. a height of 20 rows.
			RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\Photos", true);
			string leftFolder = (string) reg.GetValue("leftShowFolder", "");
			string rightFolder = (string) reg.GetValue("rightShowFolder", "");
			int folderHeight = Convert.ToInt32(reg.GetValue("folderHeight", "20"));

			ArrayList leftFolderList = new ArrayList();
			ArrayList rightFolderList = new ArrayList();

			// A null body, as on a plain GET, falls through to rendering the form.
			if (requestValues != null && WiRNSMain.doSecurity)
			{
				// The body is split on & and then on =, and only the six known names are used.
				// leftFolderList and rightFolderList repeat once per option selected in the
				// multi-select, so each occurrence adds to its list; e.g.
				// leftFolderList=a&leftFolderList=b gives two shows.
				foreach (string aval in requestValues.Split('&'))
				{
					string[] nvp = aval.Split('=');
					switch (nvp[0])
					{
						case "leftFolder":
							leftFolder = System.Web.HttpUtility.UrlDecode(nvp[1]);
							break;
						case "rightFolder":
							rightFolder = System.Web.HttpUtility.UrlDecode(nvp[1]);
							break;
						case "leftFolderList":
							leftFolderList.Add(System.Web.HttpUtility.UrlDecode(nvp[1]));
							break;
						case "rightFolderList":
							rightFolderList.Add(System.Web.HttpUtility.UrlDecode(nvp[1]));
							break;
						case "folderHeight":
							folderHeight = Convert.ToInt32(System.Web.HttpUtility.UrlDecode(nvp[1]));
							break;
						case "Action":
							action = System.Web.HttpUtility.UrlDecode(nvp[1]);
							break;
						default:
							break;
					}
				}

				// Settings are saved before the action runs, so the next render of the form
				// reopens the same folders and list height even if the action fails.
				reg.SetValue("leftShowFolder", leftFolder);
				reg.SetValue("rightShowFolder", rightFolder);
				reg.SetValue("folderHeight", folderHeight.ToString());

				reg.Close();

				status = "";
				// The action is the value of the submit button pressed; "Delete" and "Delete "
				// with a trailing space tell the left and right Delete buttons apart. Each loop
				// stops at the first show whose status differs from the success text, so only that
				// message is shown and later shows are left untouched. With an empty selection the
				// status stays empty.
				switch (action)
				{
					// Arrow direction picks source and destination: --> goes from the left folder
					// to the right, <-- from right to left.
					case "Copy-->":
						for (int i = 0; i < leftFolderList.Count; i++)
						{
							status = CopyShowFiles(leftFolder, (string)leftFolderList[i], rightFolder);
							if (status != "Show(s) copied.")
								break;
						}
						break;

					case "<--Copy":
						for (int i = 0; i < rightFolderList.Count; i++)
						{
							status = CopyShowFiles(rightFolder, (string)rightFolderList[i], leftFolder);
							if (status != "Show(s) copied.")
								break;
						}
						break;

					case "Delete":
						for (int i = 0; i < leftFolderList.Count; i++)
						{
							status = DeleteShowFiles(leftFolder, (string)leftFolderList[i]);
							if (status != "Show(s) deleted.")
								break;
						}
						break;

					case "Delete ":
						for (int i = 0; i < rightFolderList.Count; i++)
						{
							status = DeleteShowFiles(rightFolder, (string)rightFolderList[i]);
							if (status != "Show(s) deleted.")
								break;
						}
						break;

					case "Move-->":
						for (int i = 0; i < leftFolderList.Count; i++)
						{
							status = MoveShowFiles(leftFolder, (string)leftFolderList[i], rightFolder);
							if (status != "Show(s) moved.")
								break;
						}
						break;

					case "<--Move":
						for (int i = 0; i < rightFolderList.Count; i++)
						{
							status = MoveShowFiles(rightFolder, (string)rightFolderList[i], leftFolder);
							if (status != "Show(s) moved.")
								break;
						}
						break;
				}
				// The meta refresh shows the status for two seconds, then reloads the manager
				// form.
				return "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/Shows\"></DIV><BR>" +
					"<FONT FACE=\"Verdana\" SIZE=\"2\">" + status + "</FONT></HTML>";
			}
			else
			{
				string fileList = "<title>WiRNS - Manage Replay Shows</title>" +
					"</DIV>";

                if (WiRNSMain.doSecurity)
                {
                    fileList += "\n<SCRIPT language=JavaScript>contentTop();</SCRIPT>";

                    // changeFolder fetches /manage/ChangeFolder synchronously and puts the
                    // response into the given DIV, so picking a folder swaps that pane's list
                    // without reposting the form.
                    fileList += "\n<SCRIPT language=JavaScript>function changeFolder(folder,id,size){\n" +
                        "var div = document.getElementById(id); \n\n" +
                        "try{ xmlhttp=new ActiveXObject('Microsoft.XMLHTTP');} catch(e) {try { xmlhttp = new XMLHttpRequest();} catch(E) { try { xmlhttp = window.createRequest();} catch(eE){}}}\n" +
                        "xmlhttp.open('GET','/manage/ChangeFolder?folder='+folder+'&id='+id+'&size='+size,false);\n" +
                        "xmlhttp.setRequestHeader('Cache-Control','no-store');\n" +
                        "xmlhttp.send(null);\n" +
                        "resp=xmlhttp.responseText;\n" +
                        "div.innerHTML=resp;\n" +
                        "}</SCRIPT>";

                    fileList += "\n<FORM NAME=\"frmShows\" METHOD=\"POST\" ACTION=\"/manage/Shows\" id=\"frmShows\">" +
                        "\n<TABLE BORDER=1 CELLPADDING=3 CELLSPACING=3 STYLE=\"height:auto; border-collapse:collapse\">" +
                        "\n<TR><TD WIDTH=\"50%\">" +
                        "\n<SELECT NAME=\"leftFolder\" onchange=changeFolder(this.value,'leftFolderList',frmShows.folderHeight.value);>";

                    string OptList = "";
                    string[] showPaths = WiRNSMain.GetShowPaths();
                    string SelOpt = "";
                    // Stored folders that are empty or no longer exist fall back to the first
                    // configured show path.
                    if ((leftFolder == "") || (!Directory.Exists(leftFolder)))
                    {
                        leftFolder = showPaths[0];
                    }
                    if ((rightFolder == "") || (!Directory.Exists(rightFolder)))
                    {
                        rightFolder = showPaths[0];
                    }
                    bool leftOpt = false;
                    // SortedList orders the paths and drops duplicates: Add throws on a repeated
                    // key and the empty catch skips it.
                    SortedList sortedList = new SortedList();
                    for (int i = 0; i < showPaths.Length; i++)
                    {
                        try
                        {
                            sortedList.Add(showPaths[i], showPaths[i]);
                        }
                        catch
                        {
                        }
                    }
                    // Builds the options for the left drop-down and marks the one equal to
                    // leftFolder as selected.
                    for (int i = 0; i < sortedList.Count; i++)
                    {
                        string spath = (string)sortedList.GetByIndex(i);
                        if (spath == leftFolder)
                        {
                            SelOpt = " SELECTED ";
                            leftOpt = true;
                        }
                        else
                        {
                            SelOpt = "";
                        }
                        OptList = OptList + "\n<OPTION VALUE=\"" + spath + "\"" + SelOpt + ">" + spath + "</OPTION>";
                    }
                    // If leftFolder matched no option, the first sorted path is used; with no
                    // SELECTED option the browser also shows the first one, so the list below
                    // matches the drop-down.
                    if (!leftOpt)
                    {
                        leftFolder = (string)sortedList.GetByIndex(0);
                    }
                    // leftOpt is reused as the match flag for the right drop-down, so it is reset
                    // here.
                    leftOpt = false;
                    fileList += OptList + "</SELECT></TD>";

                    OptList = "";
                    // Same option building for the right drop-down, with the same fallback to the
                    // first sorted path.
                    for (int i = 0; i < sortedList.Count; i++)
                    {
                        string spath = (string)sortedList.GetByIndex(i);
                        if (spath == rightFolder)
                        {
                            SelOpt = " SELECTED ";
                            leftOpt = true;
                        }
                        else
                        {
                            SelOpt = "";
                        }

                        OptList = OptList + "\n<OPTION VALUE=\"" + spath + "\"" + SelOpt + ">" + spath + "</OPTION>";
                    }
                    if (!leftOpt)
                    {
                        rightFolder = (string)sortedList.GetByIndex(0);
                    }

                    fileList += "\n<TD>&nbsp;</TD>";
                    fileList += "\n<TD ALIGN=\"LEFT\"><SELECT NAME=\"rightFolder\" onchange=changeFolder(this.value,'rightFolderList',frmShows.folderHeight.value);>" +
                        OptList + "</SELECT></TD></TR>";

                    // Each pane's initial list comes from GetShowList, sized by folderHeight;
                    // changeFolder later replaces it in place by this DIV ID.
                    fileList += "\n<TR><TD VALIGN=\"TOP\"><DIV ID=\"leftFolderList\">" + GetShowList(leftFolder, "leftFolderList", folderHeight) + "</DIV></TD>";
                    // This text box holds the list height. The slider script below addresses it by
                    // form and field name, and its onchange sets the size of both select lists.
                    fileList += "\n<TD STYLE=\"width:20px\" ALIGN=\"CENTER\" VALIGN=\"TOP\"><input name=\"folderHeight\" id=\"folderHeight\" type=\"Text\" style=\"width:19px\" onchange=\"{document.frmShows.leftFolderList.size=this.value;document.frmShows.rightFolderList.size=this.value}\">";

                    // Configures a vertical slider bound to frmShows.folderHeight, ranging from 10
                    // to 60 in steps of 1 and starting at the saved height.
                    fileList += "<script language=\"JavaScript\">\n" +
                        "\tvar A_TPL = {\n" +
                        "\t\t'b_vertical' : true,\n" +
                        "\t\t'b_watch': true,\n" +
                        "\t\t'n_controlWidth': 16,\n" +
                        "\t\t'n_controlHeight': 150,\n" +
                        "\t\t'n_sliderWidth': 15,\n" +
                        "\t\t'n_sliderHeight': 16,\n" +
                        "\t\t'n_pathLeft' : 1,\n" +
                        "\t\t'n_pathTop' : 1,\n" +
                        "\t\t'n_pathLength' : 133,\n" +
                        "\t\t's_imgControl': '/img/guideimage/?color=blue&type=vsliderbg',\n" +
                        "\t\t's_imgSlider': '/img/guideimage/?color=blue&type=vslidersl',\n" +
                        "\t\t'n_zIndex': 1\n" +
                        "\t}\n" +
                        "\tvar A_INIT1 = {\n" +
                        "\t\t's_form' : 'frmShows',\n" +
                        "\t\t's_name': 'folderHeight',\n" +
                        "\t\t'n_minValue' : 10,\n" +
                        "\t\t'n_maxValue' : 60,\n" +
                        "\t\t'n_value' : " + folderHeight + ",\n" +
                        "\t\t'n_step' : 1\n" +
                        "\t}\n" +
                        "\tnew slider(A_INIT1, A_TPL);\n" +
                        "</script>\n";
                    // Tooltip template: REPLACE_ME is substituted with the help text.
                    string gtip = "<IMG BORDER=\"0\" SRC=\"/img/guideimage/?color=help&type=questionmark\" TITLE=\"REPLACE_ME\">";
                    fileList += gtip.Replace("REPLACE_ME", "Slider adjusts the height of file lists.") + "</TD>";

                    fileList += "\n<TD VALIGN=\"TOP\"><DIV ID=\"rightFolderList\">" + GetShowList(rightFolder, "rightFolderList", folderHeight) + "</DIV></TD></TR>";
                    // Every button posts under the name Action, so the value decides the
                    // operation; the right Delete carries a trailing space so its posted value
                    // differs from the left one.
                    fileList += "\n<TR STYLE=\"height:100%\"><TD ALIGN=\"CENTER\">" +
                        "<INPUT TYPE=\"SUBMIT\" NAME=\"Action\" VALUE=\"Delete\"> " +
                        "<INPUT TYPE=\"SUBMIT\" NAME=\"Action\" VALUE=\"Copy-->\"> " +
                        "<INPUT TYPE=\"SUBMIT\" NAME=\"Action\" VALUE=\"Move-->\"></TD>" +
                        "\n<TD></TD><TD ALIGN=\"CENTER\">" +
                        "<INPUT TYPE=\"SUBMIT\" NAME=\"Action\" VALUE=\"<--Move\"> " +
                        "<INPUT TYPE=\"SUBMIT\" NAME=\"Action\" VALUE=\"<--Copy\"> " +
                        "<INPUT TYPE=\"SUBMIT\" NAME=\"Action\" VALUE=\"Delete \"></TD>" +
                        "</TR></TABLE></FORM>";
                }
                else
                {
                    fileList += "<br><br><b>WiRNS Security MUST be enabled to use this function.</b>";
                }
                return fileList;
			}
		}

        

		// Create a File Listing for Show Paths
		private string GetShowList(string path, string name, int size)
		{
			// Returns a multi-select named name with size rows and one option per .mpg file in
			// path, showing the name without extension in sorted order. A folder that does not
			// exist yields an empty select.
			StringBuilder sb = new StringBuilder();
            
			sb.Append("\n<SELECT multiple size=" + size + " NAME=\"" + name + "\">");
            // Keys are the full option markup, and since the prefix is the same for each, the
            // order follows the show name.
            SortedList sortedList = new SortedList();
			DirectoryInfo dir = new DirectoryInfo(path);
			if (dir.Exists)
			{
				foreach (FileInfo fi in dir.GetFiles("*.mpg"))
				{
					// Cuts the name at the first ".mpg", e.g. News.mpg gives News.
					string fname = fi.Name.Substring(0, fi.Name.IndexOf(".mpg"));
                    sortedList.Add("\n<OPTION>" + fname, "\n<OPTION>" + fname);
				}
			}
            foreach (string key in sortedList.Keys)
            {
                sb.Append(key);
            }
			sb.Append("\n</SELECT>");

			return sb.ToString();
		}

		/// <summary>
		/// Accepts a folder only if it equals one of the configured show paths, ignoring case and
		/// trailing backslashes; e.g. C:\Shows\ matches C:\shows. A null folder or a null path list
		/// gives false.
		/// </summary>
		private static bool IsShowFolder(string folder)
		{
			string[] showPaths = WiRNSMain.GetShowPaths();
			if (folder == null || showPaths == null)
				return false;
			foreach (string p in showPaths)
			{
				if (p != null && string.Equals(p.TrimEnd('\\'), folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>
		/// A valid show is a bare file name: it is non-empty, has none of the characters invalid in
		/// file names (which on Windows include both directory separators), and is neither . nor ..
		/// </summary>
		private static bool IsShowName(string show)
		{
			return !string.IsNullOrEmpty(show) && show.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && show != "." && show != "..";
		}

		/// <summary>
		/// Copies one show, its .evt, .ndx, .xml and .mpg files, from sourcePath to destPath and
		/// returns a status text; ManageShows treats only the exact text "Show(s) copied." as
		/// success.
		/// </summary>
		private string CopyShowFiles(string sourcePath, string show, string destPath)
		{
			string status = "";
			// A show is these four files sharing one base name.
			string[] extList = { ".evt", ".ndx", ".xml", ".mpg" };

			if (!IsShowFolder(sourcePath) || !IsShowFolder(destPath) || !IsShowName(show))
				return "Invalid show or folder.";

			// A trailing backslash is added so that file paths can be built by plain
			// concatenation.
			if (!sourcePath.EndsWith("\\"))
				sourcePath += "\\";
			if (!destPath.EndsWith("\\"))
				destPath += "\\";

			if (Directory.Exists(sourcePath) && Directory.Exists(destPath))
			{
				// All four destination names are checked before anything is copied, so one
				// existing file aborts the copy with nothing written.
				for (int i = 0; i < extList.Length; i++)
				{
					string file = destPath + show + extList[i];
					if (File.Exists(file))
					{
						status = "Cannot copy over existing file.";
						break;
					}
				}

				if (status == "")
				{
					// Status starts as success and any failure overwrites it. The loop carries on
					// after a failure, so the last failing file's message is returned and files
					// already copied stay. E.g. a show without an .evt file still gets its other
					// three files copied but returns "... does not exist."
					status = "Show(s) copied.";
					for (int i = 0; i < extList.Length; i++)
					{
						string file = sourcePath + show + extList[i];
						string newFile = destPath + show + extList[i];
						if (File.Exists(file))
						{
							try
							{

								File.Copy(file, newFile);
								// Resets the copy's attributes to Normal, clearing for example a
								// read-only flag carried over from the source.
								File.SetAttributes(newFile, FileAttributes.Normal);
							}

							catch (Exception ex)
                                {
								status = "Unable to copy " + file + "  to " + newFile;
                                WiRNSMain.WiRNSLogger.Log(status);
                                WiRNSMain.DebugLogger.Log(status + " : " + ex);
							}
						}
						else
						{
							status = file + "  does not exist.";
						}
					}
				}
			}
			else
			{
				status = "Cannot find directory";
			}
			return status;
		}

		/// <summary>
		/// Same checks and flow as CopyShowFiles, but it moves each file, with "Show(s) moved." as
		/// the success text. The collision check runs first, so nothing moves if any target exists.
		/// A failure partway leaves the show split between the two folders.
		/// </summary>
		private string MoveShowFiles(string sourcePath, string show, string destPath)
		{
			string status = "";
			string[] extList = { ".evt", ".ndx", ".xml", ".mpg" };

			if (!IsShowFolder(sourcePath) || !IsShowFolder(destPath) || !IsShowName(show))
				return "Invalid show or folder.";

			if (!sourcePath.EndsWith("\\"))
				sourcePath += "\\";
			if (!destPath.EndsWith("\\"))
				destPath += "\\";

			if (Directory.Exists(sourcePath) && Directory.Exists(destPath))
			{
				for (int i = 0; i < extList.Length; i++)
				{
					string file = destPath + show + extList[i];
					if (File.Exists(file))
					{
						status = "Cannot copy over existing file.";
						break;
					}
				}

				if (status == "")
				{
					status = "Show(s) moved.";
					for (int i = 0; i < extList.Length; i++)
					{
						string file = sourcePath + show + extList[i];
						string newFile = destPath + show + extList[i];
						if (File.Exists(file))
						{
							try
							{
								File.Move(file, newFile);
								File.SetAttributes(newFile, FileAttributes.Normal);
							}

							catch (Exception ex)
							{
								status = "Unable to move " + file + "  to " + newFile;
								WiRNSMain.WiRNSLogger.Log(status);
                                WiRNSMain.DebugLogger.Log(status + " : " + ex);
							}
						}
						else
						{
							status = file + "  does not exist.";
						}
					}
				}
			}
			else
			{
				status = "Cannot find directory";
			}
			return status;
		}

		/// <summary>
		/// Deletes each of the four files of a show in one folder. Status starts as success, and a
		/// missing or undeletable file overwrites it. The loop continues, so the remaining files
		/// are still removed and the last problem is the one reported.
		/// </summary>
		private string DeleteShowFiles(string sourcePath, string show)
		{
			string status = "Show(s) deleted.";
			string[] extList = { ".evt", ".ndx", ".xml", ".mpg" };

			if (!IsShowFolder(sourcePath) || !IsShowName(show))
				return "Invalid show or folder.";

			if (!sourcePath.EndsWith("\\"))
				sourcePath += "\\";

			if (Directory.Exists(sourcePath))
			{
				for (int i = 0; i < extList.Length; i++)
				{
					string file = sourcePath + show + extList[i];
					if (File.Exists(file))
					{
						try
						{
							File.Delete(file);
						}

						catch (Exception ex)
						{
							status = "Unable to delete " + file;
							WiRNSMain.WiRNSLogger.Log(status);
                            WiRNSMain.DebugLogger.Log(status + " : " + ex);
						}
					}
					else
					{
						status = file + "  does not exist.";
					}
				}
			}
			else
			{
				status = "Cannot find directory";
			}
			return status;
		}

        /// <summary>
        /// Reads ReplayIP and Show from the body, downloads /Video/&lt;Show&gt;.mpg from that
        /// address and returns the raw bytes of a full HTTP response: status line, headers and
        /// video. Any exception, such as a failed request or a malformed field, yields null.
        /// </summary>
        private byte[] PlayShow(string requestValues)
		{
			try
			{
				RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");

				string replayIP = "";
				string showID = "";
				int size = 0;

				if (requestValues != null)
				{
                    string[] showData;
					foreach (string aval in requestValues.Split('&'))
					{
						showData = aval.Split('=');
						switch (showData[0])
						{
							case "ReplayIP":
								replayIP = showData[1];
								break;
							case "Show":
								showID = showData[1];
								break;
							case "size":
								size = int.Parse(showData[1]);
								break;
						}
					}
				}

                string filename = "/Video/" + showID + ".mpg";
                // The path is sent as "name=/Video/<id>.mpg", encrypted by
                // ReplayCrypt.HTTPFSEncrypt and hex-encoded in lower case, as the __Q_ query
                // value.
                string hexname = ReplayCrypt.ByteArrayToHexString(ReplayCrypt.HTTPFSEncrypt("name=" + filename)).ToLower();
                string url = String.Format("http://{0}/httpfs-readfile?__Q_={1}", replayIP, hexname);
				HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(url);
				HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse();
				Stream strm = webResp.GetResponseStream();
				int sizeWritten = 0;
				// The stream is read in chunks of up to 8 MiB (8388608 bytes).
				byte[] read = new byte[8388608];
				byte[] buf = new byte[0];
				string date = String.Format("{0:r}", DateTime.Now);
				byte[] show = new byte[0];

				using (webResp)
				{
					int nbytes;
					// GrowArray's result is treated as nbytes longer and each chunk is copied to
					// its end, so the whole file is held in memory and sizeWritten ends equal to
					// show.Length.
					while ((nbytes = strm.Read(read, 0, read.Length)) > 0)
					{
						sizeWritten += nbytes;
						show = GrowArray(show, nbytes);
						Array.Copy(read, 0, show, show.Length - nbytes, nbytes);
					}
					webResp.Close();
					// The headers are written by hand with Content-Length taken from the byte
					// count, and the body is appended after the blank line. E.g. a 1000-byte file
					// gives Content-Length: 1000 and a buffer of the header length plus 1000.
					buf = Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nDate: " + date + "\r\nServer: Apache/1.3.20 (Unix) mod_perl/1.26\r\nContent-Length: " + sizeWritten + "\r\nContent-Type: video/mpeg\r\n\r\n");
					buf = GrowArray(buf, show.Length);
					Array.Copy(show, 0, buf, buf.Length - show.Length, show.Length);
					return buf;
				}
			}
			catch (Exception)
			{
			}

			return null;
		}



		/// <summary>
		/// Returns an HTML table with one row per record in downloadshows. It returns an empty
		/// string when there are none, or when the query fails before the first row. Rows alternate
		/// the darkrow and lightrow classes and carry the IDs Q0, Q1 and so on that delQueue uses.
		/// </summary>
		private string DoQueueTracker()
		{
			StringBuilder result = new StringBuilder();

			string eLineType = "darkrow";
			int rowindex = 0;

			Finisar.SQLite.SQLiteConnection sqlConn = WiRNSMain.OpenDatabase();
			Finisar.SQLite.SQLiteCommand sqlComm = sqlConn.CreateCommand();
			try
			{
				// Columns are read by ordinal: 0 replay, 1 showid, 4 program, 11 episode, 12
				// xmlDate, 15 xmlTime, 18 quality, 19 durSecs and 27 mpgSize. Reordering this list
				// changes those ordinals.
				sqlComm.CommandText = "select replay, showid, filename,category,program,description,actors,guests,producer,director,channelID,episode,xmlDate,tvRating,MovieRecord,xmlTime,ProgramFlag,MPEGtype,quality,durSecs,GOPcount,tuning,callSign,stationName,tmsID,Flags,Suzuki,mpgSize,totalSpace,channelName from downloadshows";

				IDataReader reader = sqlComm.ExecuteReader();
				while (reader.Read())
				{
					// The table header is written on the first row only, so an empty queue
					// produces no markup.
					if (rowindex == 0)
					{
						result.Append("\n<BR><TABLE CELLPADDING=1 CELLSPACING=1 BORDER=1>");
						result.Append("\n<TR><TD style=\"font-weight: bold\" COLSPAN=\"9\"><SPAN style=\"float: left\">Download Queue</SPAN><SPAN style=\"float: right;font-weight: normal\">Updated: " + DateTime.Now.ToString("G", WiRNSMain.dtf) + "</SPAN></TD></TR>");
						result.Append("\n<TR style=\"color: white; font-weight: bold; background-color:#29414A;\"><TD>Replay</TD><TD>Program</TD><TD>Episode</TD><TD>Date</TD><TD>Duration</TD><TD>Quality</TD><TD>Size</TD><TD> </TD></TR>");
					}

					string pgDisp = reader.GetString(0);
					string pg = pgDisp;
					// Shows a device's name instead of its address when a known replay entry has
					// the same ip; pgDisp keeps the address for the hidden form field.
					if (WiRNSMain.replays != null)
					{
						for (int x = 0; x < WiRNSMain.replays.Count; x++)
						{
							ReplayType rt = (ReplayType)WiRNSMain.replays.GetByIndex(x);
							if (rt.ip == pgDisp)
							{
								pg = rt.name;
								break;
							}
						}
					}

					string shID = reader.GetString(1);
					string sh = sqlUnEscape(reader.GetString(4));
					string ep = sqlUnEscape(reader.GetString(11));
					// Date and time columns are joined and parsed, then formatted as a short
					// date-time with the space before AM or PM removed; e.g. 3:30 PM becomes
					// 3:30PM.
					DateTime dt = DateTime.Parse(reader.GetString(12) + " " + reader.GetString(15));
					string dts = dt.ToString("g", WiRNSMain.dtf);
					dts = dts.Replace(" AM", "AM");
					dts = dts.Replace(" PM", "PM");
					Int64 size = reader.GetInt64(27);
					string szt = "";
					// Divides by 1024 at most twice with integer truncation: 5000 bytes gives 4
					// KB, and 3000000 gives 2929 KB and then 2 MB. A size of zero or less is shown
					// with no unit.
					if (size > 0)
					{
						szt = "&nbsp;bytes";
						if (size >= 1024)
						{
							size = size / 1024;
							szt = "KB";
						}
						if (size >= 1024)
						{
							size = size / 1024;
							szt = "MB";
						}
					}

					// The show being downloaded now, with the same show ID and address, gets a
					// disabled button so it cannot be dropped from the queue mid-download.
					string disabled = "";
					if (WiRNSMain.downloading && (WiRNSMain.dlShowID == shID) && (WiRNSMain.dlReplayIP == pgDisp))
					{
						disabled = " DISABLED";
					}

					// Duration is durSecs divided by 60 in whole minutes. The button posts action
					// -1 for this show to /manage/ReplayGuideShow, and its onclick hides the row
					// at once through delQueue.
					result.AppendFormat("\n<TR CLASS=\"" + eLineType + "\" ID=\"Q" + rowindex + "\" CLASS=\"\"  STYLE=\"font-size: 10pt;font-family: verdana;\"><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3}</TD><TD STYLE=\"text-align:right\">{4}m</TD><TD>{5}</TD><TD STYLE=\"text-align:right\">{6}{7}</TD><TD STYLE=\"text-align:center\">" +
						"<FORM ACTION=\"/manage/ReplayGuideShow\" METHOD=\"POST\" STYLE=\"display:inline\"><INPUT TYPE=\"HIDDEN\" NAME=\"showID\"    VALUE=\"" + shID + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"replayIP\"  VALUE=\"" + pgDisp + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"action\"    VALUE=\"-1\"><INPUT TYPE=\"SUBMIT\" NAME=\"Download\"  VALUE=\"don't d/l\"" + disabled + " onclick=\"delQueue('Q" + rowindex + "')\" STYLE=\"font-size: 7pt;font-family: verdana;width: 48px; background-color: #FF0000\"><BR></FORM></TR>", pg, sh, ep, dts, reader.GetInt32(19) / 60, reader.GetString(18).ToLower(), size, szt);
					if (eLineType == "lightrow")
						eLineType = "darkrow";
					else
						eLineType = "lightrow";
					rowindex++;
				}

				reader.Close();
			}
			catch (Exception ex)
            {
                WiRNSMain.DebugLogger.Log("DoQueueTracker(): " + ex);
			}

			// The connection is closed whether or not the query succeeded. Rows already written
			// stay in result, so a partial table still gets its closing tag below.
			sqlConn.Close();

			if (result.Length > 0)
			{
				result.Append("</TABLE>");
			}
			return result.ToString();
		}

		/// <summary>
		/// Builds the download queue page. waitForQueue runs before the body is built and deQueue
		/// after it, also when building fails, so the two calls bracket DoQueueTracker's database
		/// read.
		/// </summary>
		private string ManageQueue()
		{
			StringBuilder result = new StringBuilder();
            WiRNSMain.waitForQueue();
            try
			{
				result.Append("\n<title>WiRNS - Manage Download Queue</title>");
				result.Append("\n<TABLE CLASS=\"pageheader\" BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR><TD><IMG SRC=\"/img/guideimage/?color=banner1&type=WiRNS\"><FONT FACE=\"Verdana\" SIZE=\"3\" WIDTH=\"99%\">Manage Download Queue</FONT></TD><TD align=\"right\"><FONT FACE=\"Verdana\" SIZE=\"2\">Date: " + DateTime.Now.ToString("G", WiRNSMain.dtf) + "</FONT></TD></TR></TABLE>");
				// delQueue hides the row with the given ID and renames its ID to gone.
				result.Append("\n<SCRIPT LANGUAGE=\"JavaScript\">function delQueue(TR) {var allT=document.getElementsByName(TR); var x=0; for(x in allT){var tline = document.getElementById(TR); tline.style.display = 'none'; tline.id='gone';}}\n</script></DIV><BR>");
				result.Append("\n<SCRIPT language=JavaScript>contentTop();</SCRIPT>\n");
				result.Append(WiRNSMain.pupWindow);
				result.Append("\n<DIV ID=\"QueueTRACKER\">" + DoQueueTracker() + "</DIV>");

				// While a download runs, a cancel link is added for it. FileStuff.name is taken to
				// end in a four-character extension, which is stripped, so Show.mpg gives Show.
				if (FileStuff.DownloadThread != null && FileStuff.IsFileDownloading())
				{
					string showID = FileStuff.name;
					showID = showID.Remove(showID.Length - 4, 4);
					string substring = "<BR>" + WiRNSMain.wirnsStatus;

					// The global status text is shown only when it contains a percent sign.
					if (!substring.Contains("%"))
					{
						substring = "";
					}

					result.Append(substring + "<BR><A HREF=\"/manage/CancelDownload?show=" + WiRNSMain.EncodeHex(showID) + "\"><FONT FACE=\"Verdana\" SIZE=\"2\">Cancel current download</FONT></A>: " + showID + "<BR />");
				}

				result.Append("\n</BODY></HTML>\n");
			}
			catch (Exception ex)
			{
                WiRNSMain.DebugLogger.Log("ManageQueue(): " + ex);
				// On any failure the partly built page is dropped and replaced by a short message.
				result = new StringBuilder("\n<BR>Unable to display the Download Queue Data.  Please try again");
			}

			WiRNSMain.deQueue();

			return result.ToString();
		}
	}
}
