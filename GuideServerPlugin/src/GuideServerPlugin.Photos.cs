/*
 * Serves the photo-management page and a show-search form as HTML strings, plus two helpers for
 * HTTP checks and time rounding. DoPhotos either applies a posted form or renders the full page.
 * Applying a form copies, deletes or creates files and folders through Replay.FileStuff, then
 * rebuilds the WiRNSMain.ReplayPhotos entry for that device. Rendering embeds the output of
 * GetLocalFileList, GetReplayFolders and GetReplayFileList, and the page's scripts later refresh
 * those same areas through /manage/GetWiRNSlist, /manage/GetReplayList and /manage/ChangeReplay.
 * State is shared through the Software\WiRNS\Photos registry key: the chosen directory, device IP,
 * device folder and list height are written back on each call so the next render starts from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WiRNS;

namespace WiRNS
{
    public partial class GuideServerPlugin
    {
        /// <summary>
        /// Convenience GET to server.
        /// </summary>
        private bool scheduleRequest(string requestUri)
        {
            // Starts empty so that an empty body still yields a buffer that decodes to an empty
            // string; each read appends to it.
            byte[] output = new byte[0];
            try
            {
                // Any exception from creating the request, sending it or reading the body is
                // caught below and reported as false.
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(requestUri);
                req.Method = "GET";
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                {

                // If you know the Content-Length, do the normal thing:
                if (resp.ContentLength > 0)
                {
                    System.IO.Stream stream = resp.GetResponseStream();
                    // Sized to the declared Content-Length; a single Read may fill only part of
                    // it.
                    byte[] inBuffer = new byte[resp.ContentLength];
                    int bytesRead = 0;
                    int offset = 0;
                    // Loops until the running total equals Content-Length; a zero-byte read means
                    // the stream ended, and the break below leaves the loop with whatever was
                    // gathered.
                    while (bytesRead != resp.ContentLength)
                    {
                        // we might not read it all at once. This is a very important
                        // line of code, since on most streams you don't control
                        // how many bytes get read at once, and will rarely get the 
                        // entire thing in one shot.
                        offset = stream.Read(inBuffer, 0, (int)resp.ContentLength);
                        if (offset == 0)
                        {
                            break;
                        }
                        bytesRead += offset;
                        // since you can't extend an existing array in .NET, we'll have
                        // to create a new one, just of a larger size.
                        output = GrowArray(output, offset);
                        // finally, copy the buffer into the output array, starting
                        // at the correct position. 
                        System.Array.Copy(inBuffer, 0, output, output.Length - offset, offset);
                    }
                }
                else
                {
                    // if the Content-Length isn't set, you'll have to use
                    // this overly simple approach:
                    System.IO.StreamReader streamReader = new System.IO.StreamReader(resp.GetResponseStream());
                    // ReadToEnd decodes the whole body as text, which is then re-encoded as ASCII,
                    // so the byte count equals the string length and the copy below fills exactly
                    // the grown tail.
                    string bytes = streamReader.ReadToEnd();
                    // since you can't extend an existing array in .NET, we'll have
                    // to create a new one, just of a larger size.
                    output = GrowArray(output, bytes.Length);
                    // finally, copy the buffer into the output array, starting
                    // at the correct position. 
                    System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(bytes), 0, output, output.Length - bytes.Length, bytes.Length);
                }
                }
            }
            catch (Exception)
            {
                // HttpWebRequest.GetResponse throws WebException for error status codes as well as
                // network failures, so both count as failure here.
                return false;
            }

            // Success means the body, decoded with the system default code page, contains the text
            // record_result=0x0; any other body, including an empty one, returns false.
            return System.Text.Encoding.Default.GetString(output).Contains("record_result=0x0");
        }


        /// <summary>
        /// Builds the Show Search page fragment: a header showing the last guide update and the
        /// current time, and a form that POSTs the chosen field, match option and search text to
        /// /manage/ShowSearch in a new window.
        /// </summary>
        private string DoServeShowSearch()
        {
            // OpenSubKey returns null when the key is absent, so this page relies on the
            // configuration key existing.
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration", true);
            // Defaults to an empty string when the value has never been stored.
            string cgupdatetime = (string)key.GetValue("cgUpdateTime", "");

            try
            {
                // If the stored value parses as a date it is reformatted with the general "G"
                // pattern and WiRNSMain.dtf; otherwise, including the empty default, the raw
                // string is shown unchanged.
                DateTime dt = Convert.ToDateTime(cgupdatetime);
                cgupdatetime = dt.ToString("G", WiRNSMain.dtf);
            }
            catch { }


            System.Text.StringBuilder js = new System.Text.StringBuilder();
            // The leading </DIV> and contentTop() call are the same opening that DoPhotos emits,
            // so both pages start inside the surrounding layout the same way.
            js.Append("<title>WiRNS - Show Search</title></DIV>");
            js.Append("<SCRIPT language=JavaScript>contentTop();</SCRIPT>");
            js.Append("" +
                "<TABLE CLASS=\"pageheader\" BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR><TD><IMG SRC=\"/img/guideimage/?color=banner1&type=WiRNS\"><FONT FACE=\"Verdana\" SIZE=\"3\" WIDTH=\"99%\">Show Search</FONT></TD><TD align=\"center\"><FONT FACE=\"Verdana\" SIZE=\"2\" WIDTH=\"30%\">Last Guide Update: " + cgupdatetime + "</FONT></TD><TD align=\"right\"><FONT FACE=\"Verdana\" SIZE=\"2\">Date: " + DateTime.Now.ToString("G", WiRNSMain.dtf) + "</FONT></TD></TR></TABLE>");
            js.Append("<TABLE CELLSPACING=2 CELLPADDING=2>");
            js.Append("<BR>");
            js.Append("<TR VALIGN=\"MIDDLE\"><TD><FORM name=\"SearchForm\" METHOD=\"POST\" ACTION=\"/manage/ShowSearch\" target=\"_blank\">");
            js.Append("<TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Search:</b></FONT></TD>");
            // Option values are posted under the name field; the label text is only what the user
            // sees.
            js.Append("<TD ALIGN=\"RIGHT\"><SELECT NAME=\"field\">");
            js.Append("<OPTION VALUE=\"title\">Title");
            js.Append("<OPTION VALUE=\"description\">Description");
            js.Append("<OPTION VALUE=\"both\">Title+Desc");
            js.Append("<OPTION VALUE=\"subtitle\">Episode");
            js.Append("<OPTION VALUE=\"cast\">Cast");
            js.Append("<OPTION VALUE=\"director\">Director");
            js.Append("<OPTION VALUE=\"producer\">Producer");
            js.Append("<OPTION VALUE=\"actor\">Actor");
            js.Append("<OPTION VALUE=\"guest\">Guest");
            js.Append("<OPTION VALUE=\"channel\">Channel");
            js.Append("<OPTION VALUE=\"callsign\">Call Sign");
            js.Append("<OPTION VALUE=\"year\">Year");
            js.Append("<OPTION VALUE=\"starRating\">Star Rating (1-5)");
            js.Append("</SELECT></TD>");
            // Match mode is posted under the name option.
            js.Append("<TD ALIGN=\"RIGHT\"><SELECT NAME=\"option\">");
            js.Append("<OPTION VALUE=\"startswith\">Starts With");
            js.Append("<OPTION VALUE=\"endswith\">Ends With");
            js.Append("<OPTION VALUE=\"is\">Is");
            js.Append("<OPTION VALUE=\"exactly\">Exactly");
            js.Append("<OPTION VALUE=\"contains\">Contains");
            js.Append("<OPTION VALUE=\"matches\">Matches");
            js.Append("</SELECT></TD>");
            // Search text is posted under the name showtitle, whichever field is chosen.
            js.Append("<TD ALIGN=\"LEFT\"><INPUT TYPE=\"TEXT\" NAME=\"showtitle\" STYLE=\"width: 294px\"> </TD>");
            js.Append("<TD ALIGN=\"MIDDLE\"><INPUT TYPE=\"SUBMIT\" NAME=\"SEARCH\" VALUE=\"Search\" STYLE=\"width: 45px\" class=\"form\"></TD></TR></TABLE>");

            return js.ToString();
        }

        /// <summary>
        /// Rounds showTime to the nearest multiple of 60/hourSegments minutes, with halves rounding
        /// up, and returns true only when the minutes were not already on a boundary. Example:
        /// hourSegments 4 gives 15-minute slots; 10:37 has fraction 0.467 and moves back 7 minutes
        /// to 10:30, while 10:38 has fraction 0.533 and moves forward 7 to 10:45. Seconds are
        /// ignored, and hourSegments must be 1 to 60 because the quotient is used as a divisor.
        /// </summary>
        private bool AdjustShowTime(ref DateTime showTime, int hourSegments)
        {

            bool hasFraction = true;
            int minutes = showTime.Minute;
            // Integer division: a segment count that does not divide 60 evenly, e.g. 7, gives
            // 8-minute slots.
            int withFraction = 60 / hourSegments;
            int minutesWithoutFraction = minutes / withFraction;
            // Position within the current slot, from 0 up to just under 1.
            double fraction = (double)minutes / (double)withFraction - minutesWithoutFraction;

            if (fraction == 0)
            {
                hasFraction = false;
            }
            else
                if (fraction >= .5)
                {
                    // Rounding up can reach minute 60, and AddMinutes carries it into the next
                    // hour, e.g. 10:53 with 15-minute slots becomes 11:00.
                    showTime = showTime.AddMinutes((minutesWithoutFraction + 1) * withFraction - minutes);
                }
                else
                {
                    showTime = showTime.AddMinutes(minutesWithoutFraction * withFraction - minutes);
                }
            return hasFraction;
        }

        /// <summary>
        /// When there is a posted body and WiRNSMain.doSecurity is on, parses the form, saves its
        /// choices to the registry, runs at most one action and returns a short page that refreshes
        /// to /manage/Photos after 2 seconds. Otherwise it renders the full management page, or
        /// only a notice when doSecurity is off.
        /// </summary>
        private string DoPhotos(string requestValues, string remoteIP)
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\Photos", true);

            // Registry values seed the defaults; Directory falls back to WiRNSMain.aPath, while
            // LastReplay and LastReplayPath are null if never saved.
            string wirnsDir = (string)key.GetValue("Directory", WiRNSMain.aPath);
            string replayIP = (string)key.GetValue("LastReplay");
            string replayDir = (string)key.GetValue("LastReplayPath");
            // The list height is stored as a string, with a default of 20 rows.
            int r_folderHeight = Convert.ToInt32(key.GetValue("photoHeight", "20"));
            string newFolder = "";
            // wirns collects the selected local file names and photoList the selected device file
            // names; a multi-select posts one pair per selected item, so both can hold several
            // entries.
            System.Collections.ArrayList wirns = new System.Collections.ArrayList();
            System.Collections.ArrayList photoList = new System.Collections.ArrayList();
            string fileStatus = "";

            string action = "";
            if (requestValues != null && WiRNSMain.doSecurity)
            {
                // The body is split as URL-encoded name=value pairs and each used value is
                // URL-decoded; unknown names are ignored and repeated single-value names keep the
                // last value.
                string[] allValues = requestValues.Split('&');
                foreach (string perElement in allValues)
                {
                    string[] values = (perElement.Split('='));

                    switch (values[0])
                    {
                        case "directory":
                            wirnsDir = System.Web.HttpUtility.UrlDecode(values[1]);
                            break;
                        case "replay":
                            replayIP = System.Web.HttpUtility.UrlDecode(values[1]);
                            break;
                        case "wirns":
                            wirns.Add(System.Web.HttpUtility.UrlDecode(values[1]));
                            break;
                        case "repfolder":
                            replayDir = System.Web.HttpUtility.UrlDecode(values[1]);
                            break;
                        case "photolist":
                            photoList.Add(System.Web.HttpUtility.UrlDecode(values[1]));
                            break;
                        case "newfolder":
                            newFolder = System.Web.HttpUtility.UrlDecode(values[1]);
                            break;
                        case "folderHeight":
                            r_folderHeight = Convert.ToInt32(System.Web.HttpUtility.UrlDecode(values[1]));
                            break;
                        // A submit button posts only its own name, so the pressed button selects
                        // the action; if several button names appeared, the last one would win.
                        case "Copy":
                            action = "copy";
                            break;
                        case "CopyLocal":
                            action = "copyLocal";
                            break;
                        case "Delete":
                            action = "delete";
                            break;
                        case "DeleteLocal":
                            action = "deleteLocal";
                            break;
                        case "Create":
                            action = "create";
                            break;
                        case "Deldir":
                            action = "deletefolder";
                            break;
                    }
                }

                //Update the registry

                key.SetValue("Directory", wirnsDir);
                // Saved before the action runs, so the refreshed page reopens on the same
                // directory, device, folder and list height.
                key.SetValue("LastReplay", replayIP);
                key.SetValue("LastReplayPath", replayDir);
                key.SetValue("photoHeight", r_folderHeight.ToString());

                // Each action that changes the device rereads its /Photo tree with GetPhotos and
                // replaces the ReplayPhotos entry for replayIP, so later folder and file lists
                // reflect the change.
                switch (action)
                {
                    case "copy":
                        for (int i = 0; i < wirns.Count; i++)
                        {
                            // Uploads each selected local file into replayDir on the device;
                            // fileStatus keeps the last result.
                            fileStatus = Replay.FileStuff.uploadPhoto((string)wirns[i], replayDir, wirnsDir, replayIP);
                        }

                        //Update File List
                        System.Collections.ArrayList photolist = new System.Collections.ArrayList();
                        Replay.FileStuff.GetPhotos("/Photo", replayIP, ref photolist);
                        try
                        {
                            // Removing first lets the Add below succeed when an entry for this IP
                            // already exists; a failing Remove is ignored.
                            WiRNSMain.ReplayPhotos.Remove(replayIP);
                        }
                        catch { }
                        WiRNSMain.ReplayPhotos.Add(replayIP, photolist);
                        break;
                    case "copyLocal":
                        for (int i = 0; i < photoList.Count; i++)
                        {
                            // Copies each selected device file from replayDir into the local
                            // directory; no list refresh follows because the device is unchanged.
                            Replay.FileStuff.httpfsreadfile((string)photoList[i], replayDir, wirnsDir, replayIP);
                        }
                        break;
                    case "delete":
                        //Delete from the replay box
                        for (int i = 0; i < photoList.Count; i++)
                        {
                            // Device paths are joined with '/', matching the bare names that
                            // GetReplayFileList offers for the current folder.
                            fileStatus = Replay.FileStuff.httpfsrm(replayDir + "/" + photoList[i], replayIP);
                        }

                        //Update the replay's file list
                        System.Collections.ArrayList deletelist = new System.Collections.ArrayList();
                        Replay.FileStuff.GetPhotos("/Photo", replayIP, ref deletelist);
                        try
                        {
                            WiRNSMain.ReplayPhotos.Remove(replayIP);
                        }
                        catch { }
                        WiRNSMain.ReplayPhotos.Add(replayIP, deletelist);
                        break;
                    case "deleteLocal":
                        for (int i = 0; i < wirns.Count; i++)
                        {
                            //Set the filename
                            string filename = wirnsDir + @"\" + wirns[i];
                            // Deletes only when the joined path's parent resolves to wirnsDir
                            // itself (see IsFileInFolder) and the file exists, so a name such as
                            // ..\x.jpg resolves elsewhere and is skipped. Delete errors are
                            // swallowed so the rest of the selection is still tried.
                            if (IsFileInFolder(wirnsDir, filename) && System.IO.File.Exists(filename))
                            {
                                try
                                {
                                    System.IO.File.Delete(filename);
                                }
                                catch { }
                            }
                        }
                        break;
                    case "create":
                        // An empty folder name skips the mkdir, but the list is still refreshed.
                        if (newFolder != "")
                        {
                            fileStatus = Replay.FileStuff.httpfsmkdir(replayDir + "/" + newFolder, replayIP);
                        }

                        //Update the replay's file list
                        System.Collections.ArrayList createlist = new System.Collections.ArrayList();
                        Replay.FileStuff.GetPhotos("/Photo", replayIP, ref createlist);
                        try
                        {
                            WiRNSMain.ReplayPhotos.Remove(replayIP);
                        }
                        catch { }
                        WiRNSMain.ReplayPhotos.Add(replayIP, createlist);
                        break;
                    case "deletefolder":
                        // The /Photo root itself is never removed; only a selected subfolder is.
                        if (replayDir != "/Photo")
                        {
                            fileStatus = Replay.FileStuff.httpfsrm(replayDir, replayIP);
                        }

                        //Update the replay's file list
                        System.Collections.ArrayList deletelistx = new System.Collections.ArrayList();
                        Replay.FileStuff.GetPhotos("/Photo", replayIP, ref deletelistx);
                        try
                        {
                            WiRNSMain.ReplayPhotos.Remove(replayIP);
                        }
                        catch { }
                        WiRNSMain.ReplayPhotos.Add(replayIP, deletelistx);
                        // The deleted folder no longer exists, so the saved folder resets to the
                        // /Photo root.
                        key.SetValue("LastReplayPath", "/Photo");
                        break;
                }

                // Returned for every posted form, whatever each action's outcome.
                return "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/Photos\"></DIV>" +
                       "<BR>" +
                       "<FONT FACE=\"Verdana\" SIZE=\"2\">Photos Updated.</FONT>" +
                       "</HTML>";
            }

            string table = "";
            if (WiRNSMain.doSecurity)
            {
                table = "<title>WiRNS - Manage Replay Photos</title></DIV>";
                table += "\n<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
                // pleasewait shows a busy cursor and message, then calls changeDir after 100 ms so
                // the browser can repaint before the synchronous request blocks.
                table += "\n<SCRIPT language=JavaScript>function pleasewait(dir,size){\nvar div = document.getElementById('wirnsdir'); \ndocument.body.style.cursor='wait'; \ndiv.innerHTML='Searching for Photos'; \nsetTimeout(function() {changeDir(dir,size)},100); \n}</SCRIPT>";
                // changeDir fetches /manage/GetWiRNSlist with the typed directory and list height
                // and replaces the wirnsdir DIV with the reply.
                table += "\n<SCRIPT language=JavaScript>function changeDir(dir,size){\nvar div = document.getElementById('wirnsdir'); \n\ntry{ xmlhttp=new ActiveXObject('Microsoft.XMLHTTP');} catch(e) {try { xmlhttp = new XMLHttpRequest();} catch(E) { try { xmlhttp = window.createRequest();} catch(eE){}}}\nxmlhttp.open('GET','/manage/GetWiRNSlist?dir='+dir+'&size='+size,false);\nxmlhttp.setRequestHeader('Cache-Control','no-store');\nxmlhttp.send(null);\nresp=xmlhttp.responseText;\ndiv.innerHTML=resp;\ndocument.body.style.cursor='auto'; \n}</SCRIPT>";
                // changeFolder fetches /manage/GetReplayList for a device and folder and replaces
                // the photos DIV with the reply.
                table += "\n<SCRIPT language=JavaScript>function changeFolder(ip,folder,size){\nvar div = document.getElementById('photos'); \n\ntry{ xmlhttp=new ActiveXObject('Microsoft.XMLHTTP');} catch(e) {try { xmlhttp = new XMLHttpRequest();} catch(E) { try { xmlhttp = window.createRequest();} catch(eE){}}}\nxmlhttp.open('GET','/manage/GetReplayList?ip='+ip+'&folder='+folder+'&size='+size,false);\nxmlhttp.setRequestHeader('Cache-Control','no-store');\nxmlhttp.send(null);\nresp=xmlhttp.responseText;\ndiv.innerHTML=resp;\n}</SCRIPT>";
                // changeReplay replaces the folder selector for the chosen device, then reloads
                // its file list starting at /Photo.
                table += "\n<SCRIPT language=JavaScript>function changeReplay(ip, size){\nvar div = document.getElementById('replayfolder'); \n\ntry{ xmlhttp=new ActiveXObject('Microsoft.XMLHTTP');} catch(e) {try { xmlhttp = new XMLHttpRequest();} catch(E) { try { xmlhttp = window.createRequest();} catch(eE){}}}\nxmlhttp.open('GET','/manage/ChangeReplay?ip='+ip,false);\nxmlhttp.setRequestHeader('Cache-Control','no-store');\nxmlhttp.send(null);\nresp=xmlhttp.responseText;\ndiv.innerHTML=resp;\nchangeFolder(ip,'/Photo',size); \n}</SCRIPT>";
                table += "\n<FORM NAME=\"frmPhotos\" METHOD=\"POST\" ACTION=\"/manage/Photos\" id=\"frmPhotos\"><TABLE BORDER=1 CELLPADDING=3 CELLSPACING=3>";
                table += "\n<TR><TD WIDTH=\"50%\">WiRNS Photo Directory:<br>";
                string SetDisabled = "";
                // The file picker is disabled unless the browser's address equals
                // WiRNSMain.config.wirnsip, because the path it yields names a folder on the
                // browsing machine.
                if (remoteIP != WiRNSMain.config.wirnsip)
                {
                    SetDisabled="DISABLED";
                }
                // On selection, the text before the last backslash of the picked file's path goes
                // into the directory box, and that box's onchange then loads the folder's list.
                table += "\n<INPUT TYPE=\"file\" NAME=\"browser\" " + SetDisabled +" SIZE=\"60\" STYLE=\"z-index:0; \" onchange = \"var i = this.value.lastIndexOf('\\\\'); document.getElementById('frmPhotos').directory.value = this.value.substr(0,i);document.getElementById('frmPhotos').directory.onchange();\">";
                // The text box is placed over the picker; its value is attribute-encoded because
                // it comes from the registry or the posted form.
                table += "\n<INPUT TYPE=\"TEXT\" NAME=\"directory\" VALUE=\"" + System.Web.HttpUtility.HtmlAttributeEncode(wirnsDir) + "\" STYLE=\"position:absolute; left:10px; width:380px; z-index:1; \" onchange=\"pleasewait(this.value,frmPhotos.folderHeight.value);\">";
                table += "\n</TD><TD></TD><TD ALIGN=\"CENTER\"><b>Replay:</b><SELECT NAME=\"replay\" onchange=changeReplay(this.value);>";

                // Lists only devices whose rtvtype is above 3999 and is neither 4998 nor 4999, and
                // that have doPhotoGuide and enabled set and RemoteReplay unset.
                for (int i = 0; i < WiRNSMain.replays.Count; i++)
                {
                    Replay.ReplayType rnsreplay = (Replay.ReplayType)WiRNSMain.replays.GetByIndex(i);
                    string selected = "";
                    if ((rnsreplay.rtvtype != 4998 && rnsreplay.rtvtype != 4999) && (rnsreplay.rtvtype > 3999))
                    {
                        if (rnsreplay.doPhotoGuide)
                        {
                            if (rnsreplay.enabled)
                            {
                                if (!rnsreplay.RemoteReplay)
                                {
                                    // With no saved device, the first listed device becomes
                                    // current and its folder resets to /Photo; later devices then
                                    // only compare against it.
                                    if (replayIP == "" || replayIP == null)
                                    {
                                        replayIP = rnsreplay.ip;
                                        replayDir = "/Photo";
                                    }

                                    if (replayIP == rnsreplay.ip)
                                    {
                                        selected = " SELECTED ";
                                    }
                                    else
                                    {
                                        selected = "";
                                    }

                                    table += "\n<OPTION VALUE=\"" + rnsreplay.ip + "\"" + selected + ">" + rnsreplay.name + "</OPTION>";
                                }
                            }
                        }
                    }
                }

                // Both device lists read WiRNSMain.ReplayPhotos for replayIP, so a device with no
                // cached entry gets empty selectors; both calls also store replayIP and replayDir
                // in the registry.
                table += "\n</SELECT><DIV ID=\"replayfolder\">" + GetReplayFolders(replayIP, replayDir) + "</DIV>";
                table += "\n<INPUT TYPE=\"TEXT\" NAME=\"newfolder\" SIZE=\"20\">";
                table += "\n<INPUT TYPE=\"SUBMIT\" NAME=\"Create\" VALUE=\"Create\">";
                table += "\n</TD></TR>";
                table += "\n<TR STYLE=\"height:100%\"><TD VALIGN=\"TOP\"><DIV ID=\"wirnsdir\">";
                // Also stores wirnsDir in the registry as Directory.
                table += GetLocalFileList(wirnsDir, r_folderHeight);
                table += "\n</DIV>\n</TD>";
                // The slider script below writes this box; its onchange resizes both multi-selects
                // in place without a server round trip.
                table += "\n<TD style=\"width:20px\" ALIGN=\"CENTER\" VALIGN=\"TOP\"><input name=\"folderHeight\" id=\"folderHeight\" type=\"Text\" style=\"width:19px\" onchange=\"{document.frmPhotos.wirns.size=this.value;document.frmPhotos.photolist.size=this.value;}\">";

                table += "<script language=\"JavaScript\">\n";
                table += "\tvar A_TPL = {\n";
                table += "\t\t'b_vertical' : true,\n";
                table += "\t\t'b_watch': true,\n";
                table += "\t\t'n_controlWidth': 16,\n";
                table += "\t\t'n_controlHeight': 150,\n";
                table += "\t\t'n_sliderWidth': 15,\n";
                table += "\t\t'n_sliderHeight': 16,\n";
                table += "\t\t'n_pathLeft' : 1,\n";
                table += "\t\t'n_pathTop' : 1,\n";
                table += "\t\t'n_pathLength' : 133,\n";
                table += "\t\t's_imgControl': '/img/guideimage/?color=blue&type=vsliderbg',\n";
                table += "\t\t's_imgSlider': '/img/guideimage/?color=blue&type=vslidersl',\n";
                table += "\t\t'n_zIndex': 1\n";
                table += "\t}\n";
                table += "\tvar A_INIT1 = {\n";
                table += "\t\t's_form' : 'frmPhotos',\n";
                table += "\t\t's_name': 'folderHeight',\n";
                // The slider runs from 10 to 40 rows in steps of 1 and starts at the saved height.
                table += "\t\t'n_minValue' : 10,\n";
                table += "\t\t'n_maxValue' : 40,\n";
                table += "\t\t'n_value' : " + r_folderHeight + ",\n";
                table += "\t\t'n_step' : 1\n";
                table += "\t}\n";

                table += "\tnew slider(A_INIT1, A_TPL);\n";
                table += "</script>\n";

                string helpimg = "<IMG BORDER=\"0\" SRC=\"/img/guideimage/?color=help&type=questionmark\" TITLE=\"REPLACE_ME\">";
                table += helpimg.Replace("REPLACE_ME", "Slider adjusts the height of file lists.");
                table += "</TD><TD VALIGN=\"TOP\"><DIV ID=\"photos\">" + GetReplayFileList(replayIP, replayDir, r_folderHeight) + "</DIV>\n</TD></TR>";
                table += "\n<TR><TD ALIGN=\"CENTER\">";
                table += "<INPUT TYPE=\"SUBMIT\" NAME=\"DeleteLocal\" VALUE=\"Delete\"> ";
                table += "<INPUT TYPE=\"SUBMIT\" NAME=\"Copy\" VALUE=\"Copy-->\"></TD>";
                table += "\n<TD></TD><TD ALIGN=\"CENTER\">";
                table += "<INPUT TYPE=\"SUBMIT\" NAME=\"CopyLocal\" VALUE=\"<--Copy\"> ";
                table += "<INPUT TYPE=\"SUBMIT\" NAME=\"Delete\" VALUE=\"Delete\"></TD>";
                table += "</TR></TABLE>";
            }
            else
            {
                // With doSecurity off, only a notice is shown, and the posted-form branch above is
                // never reached either.
                table = "<title>WiRNS - Manage Replay Photos</title></DIV>";
                table += "<br><br><b>WiRNS Security MUST be enabled to use this function.</b>";
            }
            return table;
        }

        /// <summary>
        /// Returns true only when the resolved parent directory of path equals the resolved folder,
        /// compared case-insensitively with trailing separators trimmed; files in subfolders and
        /// any resolution error give false. Example: folder C:\Pics with C:\Pics\a.jpg gives true,
        /// while C:\Pics\..\a.jpg resolves to C:\a.jpg and gives false.
        /// </summary>
        private static bool IsFileInFolder(string folder, string path)
        {
            try
            {
                // Appending a separator and then trimming it makes C:\Pics and C:\Pics\ compare
                // equal.
                string baseDir = System.IO.Path.GetFullPath(folder + @"\").TrimEnd('\\', '/');
                string parent = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
                return parent != null && string.Equals(parent.TrimEnd('\\', '/'), baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a multi-select named wirns showing size rows of the file names in wirnsDir, and
        /// saves the decoded directory to the registry as Directory. A missing or unreadable
        /// directory gives an empty list.
        /// </summary>
        private string GetLocalFileList(string wirnsDir, int size)
        {
            // URL-decoded before use, so the same value is used for the listing and for the saved
            // setting.
            wirnsDir = System.Web.HttpUtility.UrlDecode(wirnsDir);
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\Photos", true);
            key.SetValue("Directory", wirnsDir);
            string fileList = "\n<SELECT multiple size=" + size + " id=\"wirns\" NAME=\"wirns\">";

            // A trailing backslash is added so DirectoryInfo is given a folder path.
            if (!wirnsDir.EndsWith("\\"))
            {
                wirnsDir += @"\";
            }

            try
            {
                System.IO.DirectoryInfo sourceCurrentDir = new System.IO.DirectoryInfo(wirnsDir);

                if (sourceCurrentDir.Exists)
                {
                    // Only files are listed, not subfolders.
                    foreach (System.IO.FileInfo fi in sourceCurrentDir.GetFiles("*.*"))
                    {
                        fileList += "\n<OPTION>" + fi.Name;
                    }
                }
            }
            catch { }


            fileList += "\n</SELECT>";
            return fileList;
        }

        /// <summary>
        /// Builds the device folder selector from the cached path list for replayIP: the folder
        /// part of each path (text before the last '/') becomes one option, duplicates dropped,
        /// keys sorted, and replayDir preselected. It also saves replayIP and replayDir to the
        /// registry.
        /// </summary>
        private string GetReplayFolders(string replayIP, string replayDir)
        {
            replayDir = System.Web.HttpUtility.UrlDecode(replayDir);
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\Photos", true);
            key.SetValue("LastReplayPath", replayDir);
            key.SetValue("LastReplay", replayIP);
            // The IP is JavaScript-string-encoded and then attribute-encoded because it sits
            // inside a quoted script argument within an HTML attribute.
            string tr = "\n<br>Folder:<SELECT id=\"repfolder\" NAME=\"repfolder\" onchange=\"changeFolder('" + System.Web.HttpUtility.HtmlAttributeEncode(System.Web.HttpUtility.JavaScriptStringEncode(replayIP)) + "',this.value,frmPhotos.folderHeight.value);\">";
            string selected = "";
            string folderName = "";
            string ipFolder;
            int photoList = WiRNSMain.ReplayPhotos.IndexOfKey(replayIP);
            if (photoList >= 0)
            {
                //Put the directories into a sorted list
                System.Collections.SortedList photoDir = new System.Collections.SortedList();
                System.Collections.ArrayList photoArray = (System.Collections.ArrayList)WiRNSMain.ReplayPhotos.GetByIndex(photoList);
                // Sorts the cached list in place, so the shared ReplayPhotos entry stays sorted
                // afterwards.
                photoArray.Sort();
                for (int j = 0; j < photoArray.Count; j++)
                {
                    ipFolder = photoArray[j].ToString();
                    // Example: /Photo/Trips/a.jpg gives folder /Photo/Trips with label Trips, and
                    // /Photo/a.jpg gives /Photo with label /.
                    string thisfolder = ipFolder.Substring(0, ipFolder.LastIndexOf("/"));

                    if (thisfolder == "/Photo")
                    {
                        folderName = "/";
                    }
                    else
                    {
                        // Substring(7) drops the leading /Photo/ prefix, which is seven characters
                        // long.
                        folderName = thisfolder.Substring(7);
                    }
                    try
                    {
                        // SortedList.Add throws on a duplicate key; catching it keeps one option
                        // per folder.
                        photoDir.Add(thisfolder, folderName);
                    }
                    catch { }

                }

                for (int j = 0; j < photoDir.Count; j++)
                {
                    string thisfolder = (string)photoDir.GetKey(j);
                    folderName = (string)photoDir.GetByIndex(j);
                    if (thisfolder == replayDir)
                    {
                        selected = " SELECTED ";
                    }
                    else
                    {
                        selected = "";
                    }
                    tr += "\n<OPTION VALUE=\"" + thisfolder + "\"" + selected + ">" + folderName + "</OPTION>";
                }

            }

            // The Deldir button posts the form, and DoPhotos then removes the folder selected in
            // repfolder.
            tr += "\n<INPUT TYPE=\"SUBMIT\" NAME=\"Deldir\" VALUE=\"Delete\">";

            tr += "\n</SELECT>";
            return tr;
        }

        /// <summary>
        /// Lists the names of cached paths for replayIP whose folder is exactly replayDir, as a
        /// multi-select named photolist; contents of subfolders are excluded.
        /// </summary>
        private string GetReplayFileList(string replayIP, string replayDir, int size)
        {
            replayDir = System.Web.HttpUtility.UrlDecode(replayDir);
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\Photos", true);
            key.SetValue("LastReplayPath", replayDir);
            key.SetValue("LastReplay", replayIP);
            string tr = "\n<SELECT multiple size=" + size + " id=\"photolist\" NAME=\"photolist\">";
            string ipFolder;
            string folderName;

            int photoList = WiRNSMain.ReplayPhotos.IndexOfKey(replayIP);
            if (photoList >= 0)
            {
                System.Collections.ArrayList photoArray = (System.Collections.ArrayList)WiRNSMain.ReplayPhotos.GetByIndex(photoList);
                photoArray.Sort();
                for (int j = 0; j < photoArray.Count; j++)
                {
                    ipFolder = photoArray[j].ToString();
                    string folderPath = ipFolder.Substring(0, ipFolder.LastIndexOf("/"));
                    // Entries ending in '/' have an empty name after the last '/' and are skipped,
                    // e.g. /Photo/Trips/.
                    if ((folderPath + "/") != ipFolder)
                    {
                        if (folderPath == replayDir)
                        {
                            // Only the name after the last '/' is shown and posted; DoPhotos joins
                            // it back onto replayDir.
                            folderName = ipFolder.Substring(ipFolder.LastIndexOf("/") + 1);
                            tr += "\n<OPTION>" + folderName;
                        }
                    }
                }
            }

            tr += "\n</SELECT>";
            return tr;
        }

    }
}
