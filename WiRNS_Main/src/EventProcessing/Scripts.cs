/*
 * Runs a text script one line at a time: each line has %args and %file replaced, is split into a
 * command word and pipe-separated arguments, and is dispatched to a private static handler. The
 * handlers download URLs, move photo files to and from a replay device through FileStuff, delete
 * local files, start processes, queue show transfers and downloads through the local web
 * interface, and email fetched pages. They keep no state of their own and share loggers, the
 * replay list, config, databases and queue status through WiRNSMain. Most handlers catch and log
 * their own errors so the script goes on, but an exception that escapes a handler reaches
 * ProcessScript's outer catch, which stops the rest of the file.
 */
using System;
using System.IO;
using System.Data;
using System.Net;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using System.Web;
using Microsoft.Win32;
using WiRNS.Replay;
using WiRNS.Logger;

namespace WiRNS.EventProcessing
{
	/// <summary>
	/// All members are static and there is no instance state, so each call works only on its
	/// arguments and on what WiRNSMain exposes.
	/// </summary>
	public class Scripts
	{
		public Scripts()
		{
		}

        /// <summary>
        /// script is a file path, and args and optional fill the %args and %file tokens in every
        /// line. Commands run synchronously on the calling thread in file order, one per non-blank
        /// line. A missing file is logged and nothing runs, and "Finished" is logged in every case.
        /// </summary>
        public static void ProcessScript(string script, string args, string optional)
        {
            WiRNSMain.WiRNSLogger.Log("Running  " + script);

            if (File.Exists(script))
            {
                try
                {
                    using (StreamReader fileStream = new StreamReader(script))
                    {
                        string singleLine = "";
                        // ReadLine returns null at end of file, which ends the loop.
                        while ((singleLine = fileStream.ReadLine()) != null)
                        {
                            
                            // Substitution comes before any splitting, so separators inside the
                            // substituted text take effect. If args is "a|b", %args turns into two
                            // arguments. A null args or optional removes the token, because
                            // String.Replace treats a null replacement as empty.
                            singleLine = singleLine.Trim().Replace("%args", args).Replace("%file",optional);

                            // Lines that are blank, or blank after substitution, are skipped.
                            // There is no comment syntax, but a first word that matches no case
                            // below is ignored silently.
                            if (singleLine.Length > 0)
                            {
                                string line = singleLine.Trim();

                                // This splits the line into an array of strings, seperating all the parts of the line.
                                // The space character is used to seperate the parts of the line.
                                string[] tempCommandLine = line.Split(new char[] { ' ' });

                                // The first part is the procedure to run.
                                // The other parts become the arguments.

                                string command = "";

                                if (tempCommandLine.Length > 0)
                                {
                                    command = tempCommandLine[0].Trim();
                                    if (singleLine.Contains(" "))
                                    {
                                        singleLine = singleLine.Substring(singleLine.IndexOf(" ")).Trim();
                                    }

                                    // A pipe right after the command word is dropped, so "Cmd
                                    // |a|b" and "Cmd a|b" parse the same way.
                                    if (singleLine.IndexOf("|") == 0)
                                    {
                                        singleLine = singleLine.Substring(1);
                                    }

                                    if (singleLine == null)
                                    {
                                        singleLine = "";
                                    }

                                    // Each field is trimmed, and empty fields stay as "" entries
                                    // that count toward the handler's argument count: "a||b" gives
                                    // three arguments with "" in the middle.
                                    string[] commandLine = singleLine.Split(new char[] {'|'});

                                    for (int i = 0; i < commandLine.Length; i++)
                                    {
                                        commandLine[i] = commandLine[i].Trim();
                                    }

                                    // Command names match case-insensitively. uploadphoto and
                                    // movephoto share one handler and differ only in whether the
                                    // local file is deleted after a successful upload.
                                    switch (command.ToLower())
                                    {
                                        case "geturl":
                                            Scripts.GetURL(commandLine);
                                            break;
                                        case "uploadurl":
                                            Scripts.UploadURL(commandLine);
                                            break;
                                        case "uploadphoto":
                                            Scripts.UploadPhoto(commandLine, false);
                                            break;
                                        case "movephoto":
                                            Scripts.UploadPhoto(commandLine, true);
                                            break;
                                        case "downloadphoto":
                                            Scripts.DownloadPhoto(commandLine);
                                            break;
                                        case "deletephoto":
                                            Scripts.DeletePhoto(commandLine);
                                            break;
                                        case "deletelocal":
                                            Scripts.DeleteLocal(commandLine);
                                            break;
                                        case "runprocess":
                                            Scripts.RunProcess(commandLine);
                                            break;
                                        case "sendnewshow":
                                            Scripts.SendNewShow(commandLine);
                                            break;
                                        case "downloadshow":
                                            Scripts.DownloadShow(commandLine);
                                            break;
                                        case "email":
                                            Scripts.Email(commandLine);
                                            break;

                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Read errors, and any exception escaping a handler, land here, so the
                    // remaining lines of the script are skipped.
                    WiRNSMain.WiRNSLogger.Log("Error reading script file " + script + ".  Aborting.");
                    WiRNSMain.DebugLogger.Log("Error reading script file " + script + ": " + e);
                }
            }
            else
            {
                WiRNSMain.WiRNSLogger.Log("Script file " + script + " not found.  Aborting.");
            }
            WiRNSMain.WiRNSLogger.Log("Finished " + script);
        }

        private static void GetURL(string[] commandLine)
        {
            int numArgs = commandLine.Length;
            string URLFolder = "";
            string URLFile = "";
            string destFolder = "";
            string url = "";

            if (numArgs > 0)
            {
                url = commandLine[0];

                URLFolder = url.Substring(0, url.LastIndexOf("/") + 1);
                URLFile = url.Substring(url.LastIndexOf("/") + 1);

                if (numArgs > 1)
                {
                    destFolder = commandLine[1];
                    string destFile = destFolder + "\\" + URLFile;

                    if (numArgs > 2)
                    {
                        destFile = destFolder + "\\" + commandLine[2];
                    }

                    try
                    {
                        WebClient client = new WebClient();
                        // Setting BaseAddress lets DownloadFile resolve the bare file name against
                        // the folder part of the URL.
                        client.BaseAddress = URLFolder;

                        // The old copy is removed before the request, so a failed download leaves
                        // no earlier version at destFile.
                        if (File.Exists(destFile))
                        {
                            File.Delete(destFile);
                        }
                        client.DownloadFile(URLFile, destFile);
                    }
                    catch (Exception e)
                    {
                        WiRNSMain.WiRNSLogger.Log("ERROR Downloading: " + URLFile);
                        WiRNSMain.DebugLogger.Log("ERROR Downloading: " + URLFile + ": " + e);
                    }

                }
                else
                {
                    WiRNSMain.WiRNSLogger.Log("Script Error: No Destination Folder given for GetURL command.");
                }
            }
            else
            {
                WiRNSMain.WiRNSLogger.Log("Script Error: No URL given for GetURL command.");
            }
        }
        /// <summary>
        /// Arguments are URL | replay name | remote folder | optional local name, so at least three
        /// are required. The file is downloaded into temppath under aPath through GetURL, then
        /// passed to UploadPhoto with deletion enabled, so the temporary copy is removed after a
        /// successful upload. GetURL only logs its failures, so UploadPhoto still runs and then
        /// finds no matching file to send.
        /// </summary>
        private static void UploadURL(string[] commandLine)
        {
            int numArgs = commandLine.Length;
            string url = "";
            string uploadFile = "";
            string decompressPath = WiRNSMain.aPath + "\\temppath";

            if (numArgs > 2)
            {
                url = commandLine[0];
                uploadFile = url.Substring(url.LastIndexOf("/") + 1);

                if (!Directory.Exists(decompressPath))
                {
                    Directory.CreateDirectory(decompressPath);
                }

                if (numArgs > 3)
                {
                    uploadFile = commandLine[3];
                }

                // This array follows GetURL's argument layout: URL, folder, file name.
                string[] download = {url, decompressPath, uploadFile};
                GetURL(download);

                // This array follows UploadPhoto's layout: full local path, replay name, remote
                // subfolder.
                string[] line = {decompressPath + "\\" + uploadFile, commandLine[1], commandLine[2]};
                UploadPhoto(line, true);
            }
            else
            {
                WiRNSMain.WiRNSLogger.Log("Script Error: Expecting at least 3 arguments for command UploadURL.");
            }
        }

        /// <summary>
        /// Arguments are local path | replay name | optional subfolder under /Photo. The part after
        /// the last backslash is used as a GetFiles mask, so "C:\pics\*.jpg" uploads every matching
        /// file one by one. With only a source path and no replay name, nothing happens and nothing
        /// is logged.
        /// </summary>
        private static void UploadPhoto(string[] commandLine, bool deleteLocal)
        {
            int numArgs = commandLine.Length;
            string uploadFile = "";
            string uploadFolder = "/Photo/";
            DirectoryInfo dir;
            FileInfo[] files;
            string folder;


            if (numArgs > 0)
            {
                uploadFile = commandLine[0];
                folder = uploadFile.Substring(0, uploadFile.LastIndexOf("\\") + 1);
                uploadFile = uploadFile.Substring(uploadFile.LastIndexOf("\\") + 1);

                if (numArgs > 1)
                {
                    ReplayType replay = WiRNSMain.FindReplay(commandLine[1]);
                    if (replay != null)
                    {
                        // Once a replay is found, the remote folder is rebuilt with exactly one
                        // slash before the subfolder: "Vacation" and "/Vacation" both give
                        // "/Photo/Vacation", and no third argument gives "/Photo".
                        uploadFolder = "/Photo";

                        if (numArgs > 2)
                        {
                            if (!commandLine[2].StartsWith("/"))
                            {
                                uploadFolder += "/";
                            }
                            uploadFolder += commandLine[2];
                        }

                        dir = new DirectoryInfo(folder);
                        files = dir.GetFiles(uploadFile);
                        foreach (FileInfo file in files)
                        {
                            try
                            {
                                string res = FileStuff.uploadPhoto(file.Name, uploadFolder, folder, replay.ip);
                                // A response containing "00000000" counts as success. Anything
                                // else is logged as an upload error and the local file is kept
                                // even in move mode.
                                if (res.IndexOf("00000000") >= 0)
                                {
                                    if (deleteLocal)
                                    {
                                        // DeleteLocal treats the name part as a mask, and a plain
                                        // file name matches only itself.
                                        string[] line = { folder + file.Name };
                                        DeleteLocal(line);
                                    }
                                }
                                else
                                {
                                    WiRNSMain.WiRNSLogger.Log("ERROR Uploading: " + file.Name);
                                }
                            }
                            catch (Exception e)
                            {
                                WiRNSMain.WiRNSLogger.Log("ERROR Uploading: " + file.Name);
                                WiRNSMain.DebugLogger.Log("ERROR Uploading: " + file.Name + ": " + e);
                            }
                        }

                    }
                    else
                    {
                        WiRNSMain.WiRNSLogger.Log("Script Error: Invalid destination Replay given for UploadPhoto command.");
                    }
                }
            }
            else
            {
                WiRNSMain.WiRNSLogger.Log("Script Error: No source file given for UploadPhoto command.");
            }
        }

        /// <summary>
        /// Arguments are replay name | remote path under /Photo | local directory. The remote path
        /// is split at its last '/': "2004/beach.jpg" gives path "/Photo/2004" and file
        /// "beach.jpg". With the slash at position 0, as in "/beach.jpg", no split happens: the
        /// path stays "/Photo/" and the file name keeps its slash.
        /// </summary>
        private static void DownloadPhoto(string[] commandLine)
        {
            int numArgs = commandLine.Length;

            if (numArgs > 0)
            {
                ReplayType replay = WiRNSMain.FindReplay(commandLine[0]);
                if (replay != null)
                {
                    if (numArgs > 1)
                    {
                        string downloadPath = "/Photo/";
                        string downloadFile = commandLine[1];
                        int offset = downloadFile.LastIndexOf("/");
                        if (offset > 0)
                        {
                            downloadPath += downloadFile.Substring(0, offset);
                            downloadFile = downloadFile.Substring(offset + 1);
                        }

                        if (numArgs > 2)
                        {
                            // A backslash is appended before the existence check, and the same
                            // string is passed on as the local target.
                            string localPath = commandLine[2] + "\\";
                            if (Directory.Exists(localPath))
                            {
                                try
                                {
                                    FileStuff.httpfsreadfile(downloadFile, downloadPath, localPath, replay.ip);
                                }
                                catch (Exception e)
                                {
                                    WiRNSMain.WiRNSLogger.Log("ERROR Downloading: " + downloadPath + downloadFile);
                                    WiRNSMain.DebugLogger.Log("ERROR Downloading: " + downloadPath + downloadFile + ": " + e);
                                }
                            }
                            else
                            {
                                WiRNSMain.WiRNSLogger.Log("Script Error: Invalid destination directory given for DownloadPhoto command.");
                            }
                        }
                        else
                        {
                            WiRNSMain.WiRNSLogger.Log("Script Error: Missing destination directory for DownloadPhoto command.");
                        }
                    }
                    else
                    {
                        WiRNSMain.WiRNSLogger.Log("Script Error: No file given for DownloadPhoto command.");
                    }
                }
                else
                {
                    WiRNSMain.WiRNSLogger.Log("Script Error: Replay: " + commandLine[0] + " not found for DownloadPhoto command.");
                }
            }
            else
            {
                WiRNSMain.WiRNSLogger.Log("Script Error: No arguments given for DownloadPhoto command.");
            }
        }

        /// <summary>
        /// Arguments are replay name | path under /Photo. "2004/beach.jpg" removes
        /// "/Photo/2004/beach.jpg". The path goes to httpfsrm as it stands, with no local mask
        /// expansion as in DeleteLocal.
        /// </summary>
        private static void DeletePhoto(string[] commandLine)
        {
            int numArgs = commandLine.Length;

            if (numArgs > 0)
            {
                ReplayType replay = WiRNSMain.FindReplay(commandLine[0]);
                if (replay != null)
                {
                    if (numArgs > 1)
                    {
                        string folder = "/Photo/" + commandLine[1];

                        try
                        {
                            FileStuff.httpfsrm(folder, replay.ip);
                        }
                        catch (Exception e)
                        {
                            WiRNSMain.WiRNSLogger.Log("ERROR Deleting: " + folder);
                            WiRNSMain.DebugLogger.Log("ERROR Deleting: " + folder + ": " + e);
                        }
                    }
                    else
                    {
                        WiRNSMain.WiRNSLogger.Log("Script Error: No file given for DeletePhoto command.");
                    }
                }
                else
                {
                    WiRNSMain.WiRNSLogger.Log("Script Error: Replay: " + commandLine[0] + " not found for DeletePhoto command.");
                }
            }
            else
            {
                WiRNSMain.WiRNSLogger.Log("Script Error: No arguments given for DeletePhoto command.");
            }
        }

        /// <summary>
        /// Only the first argument is used. It is a path whose last segment is a mask:
        /// "C:\dl\*.tmp" gives folder "C:\dl\" and mask "*.tmp". Each match is deleted, and a
        /// failure on one file is logged without stopping the others. A folder that does not exist
        /// makes GetFiles throw outside the per-file try, which ends the script through
        /// ProcessScript's catch.
        /// </summary>
        private static void DeleteLocal(string[] commandLine)
        {
            int numArgs = commandLine.Length;
            string deleteFile = "";

            if (numArgs > 0)
            {
                deleteFile = commandLine[0];
                string deleteFolder = deleteFile.Substring(0, deleteFile.LastIndexOf("\\") + 1);
                string deleteMask = deleteFile.Substring(deleteFile.LastIndexOf("\\") + 1);

                DirectoryInfo dir = new DirectoryInfo(deleteFolder);
                FileInfo[] files = dir.GetFiles(deleteMask);
                foreach (FileInfo file in files)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception e)
                    {
                        WiRNSMain.WiRNSLogger.Log("Error Deleting file " + file.Name);
                        WiRNSMain.DebugLogger.Log("ERROR Deleting: " + file.Name + ": " + e);
                    }
                }
            }
            else
            {
                WiRNSMain.WiRNSLogger.Log("Script Error: No file given for DeleteLocal command.");
            }
        }

        /// <summary>
        /// Requires exactly three arguments: replay name | channel pattern | recipient serial. The
        /// source replay is looked up by exact key in WiRNSMain.replays. Matching guide shows are
        /// collected, those already recorded in ivsxfer for this replay IP and recipient are
        /// removed, and each remaining show is requested through the local web interface.
        /// </summary>
        private static void SendNewShow(string[] commandLine)
        {
            int numArgs = commandLine.Length;
            string replayName = "";
            string channelName = "";
            string replaySN = "";
            string chanID = "";
            string id = "none";

            if (numArgs == 3)
            {
                replayName = commandLine[0];
                channelName = commandLine[1];
                replaySN = commandLine[2];
            }
            else
            {
                WiRNSMain.WiRNSLogger.Log("SendNewShow: Invalid arguments.");
                return;
            }

            string serial = "";
            string ip = "";
            int type = 5000;

            int indx = WiRNSMain.replays.IndexOfKey(replayName);
            if (indx >= 0)
            {
                ReplayType r = (ReplayType)WiRNSMain.replays.GetByIndex(indx);
                serial = r.serial;
                ip = r.ip;
                type = r.rtvtype;
            }
            else
            {
                WiRNSMain.WiRNSLogger.Log("SendNewShow: Invalid Replay name for SendNewShow.");
                return;
            }

            // The recipient serial prefix is checked against the source's rtvtype. A serial
            // starting "00055" is refused when rtvtype is 5000 or more, and one starting "00004"
            // when it is below 5000.
            if (replaySN.StartsWith("00055") && type >= 5000)
            {
                WiRNSMain.WiRNSLogger.Log("SendNewShow: ReplayTV 4k show not compatable with a ReplayTV 5k.");
                return;
            }
            if (replaySN.StartsWith("00004") && type < 5000)
            {
                WiRNSMain.WiRNSLogger.Log("SendNewShow: ReplayTV 5k show not compatable with a ReplayTV 4k.");
                return;
            }

            RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration", false);
            double refreshint = Convert.ToDouble((string)rk.GetValue("RefreshInterval", "4")) * 60 * 60;
            DateTime td = DateTime.Now;
            DateTime updated = Convert.ToDateTime((string)rk.GetValue("ToDoUpdated", td.ToString()));

            double startUnix = WiRNSMain.UnixTime(updated.ToUniversalTime()) - refreshint;

            //Get List of matching channel shows available in the replay guide
            Finisar.SQLite.SQLiteConnection dbConn = WiRNSMain.OpenDatabase();
            Finisar.SQLite.SQLiteCommand dbCommG = dbConn.CreateCommand();
            // The channel argument goes through LIKE, so a '%' in it can match several channels.
            dbCommG.CommandText = "SELECT showid,program,channel from replayguide where serialnumber='"
                + serial + "' and channel LIKE '" 
                + WiRNSMain.sqlEscape(channelName)
                + "' and showid  + (duration * 60) > " + startUnix;
            IDataReader rd = dbCommG.ExecuteReader();
            ArrayList shows = new ArrayList();
            // id is left holding the last showid read and stays "none" only if no row matched,
            // which the check below relies on. chanID keeps the last channel seen, so the no-shows
            // message shows an empty channel.
            while (rd.Read())
            {
                id = rd.GetString(0);
                try
                {
                    shows.Add(id);
                    chanID = WiRNSMain.sqlUnEscape(rd.GetString(2));
                    WiRNSMain.WiRNSLogger.Log("SendNewShow: Found new show " 
                        + WiRNSMain.sqlUnEscape(rd.GetString(1)) + " in channel " + chanID + ".");
                }
                catch { }
            }
            rd.Close();
            dbConn.Close();
            if (id == "none")
            {
                WiRNSMain.WiRNSLogger.Log("SendNewShow: No new shows in channel: " + chanID + " to send to " + replaySN);
                return;
            }

            //Remove shows that have already been sent to this replay
            string ivsxferDbPath = WiRNSMain.aPath + "\\ivsxfer.db";
            Finisar.SQLite.SQLiteConnection db2Conn = WiRNSMain.OpenDatabase(ivsxferDbPath, 3);
            Finisar.SQLite.SQLiteCommand db2Comm = db2Conn.CreateCommand();
            // Any exception here ends the filtering silently, and shows not yet checked stay in
            // the list and are sent.
            try
            {
                IDbCommand xferCommand = db2Comm;
                for (int c = 0; c < shows.Count; c++)
                {
                    // The lookup is parameterized on show, replay IP and recipient serial, and
                    // Parameters.Clear keeps the previous iteration's values from piling up.
                    xferCommand.CommandText = "SELECT showID from ivsxfer where showID=@showID"
                        + " and ReplayIP=@replayIP and RecipientISN=@recipientISN";
                    xferCommand.Parameters.Clear();
                    AddParameter(xferCommand, "@showID", shows[c]);
                    AddParameter(xferCommand, "@replayIP", ip);
                    AddParameter(xferCommand, "@recipientISN", replaySN);
                    rd = xferCommand.ExecuteReader();
                    if (rd.Read())
                    {
                        // After a removal, c is decremented so the item that slides into the same
                        // index is not skipped. With [A,B,C] and B already sent, c goes 1 to 0 to
                        // 1 and C is checked next.
                        int s = shows.IndexOf(rd.GetString(0));
                        shows.RemoveAt(s);
                        c--;
                    }
                    rd.Close();
                }
            }
            catch { }
            db2Conn.Close(ivsxferDbPath);

            //Send remaining shows that have not been sent to this replay
            for (int s = 0; s < shows.Count; s++)
            {
                try
                {
                    // Each remaining show gets one GET to CurrentRecording2 on config.wirnsip with
                    // Request=Send, and the replay name is URL-encoded. A failure is logged and
                    // the loop goes on to the next show.
                    HTTPClient.Get("http://" + WiRNSMain.config.wirnsip
                        + "/manage/CurrentRecording2?ISN=" + replaySN
                        + "&replay=" + HttpUtility.UrlEncode(replayName)
                        + "&showID=" + shows[s] + "&Request=Send");
                    
                }
                catch
                {
                    WiRNSMain.WiRNSLogger.Log("SendNewShow: Failed to send "
                        + shows[s] + " to " + replaySN);
                }
            }
        }

        /// <summary>
        /// Builds the parameter through the provider-neutral IDbCommand interface. The name must
        /// match an @ placeholder in CommandText.
        /// </summary>
        private static void AddParameter(IDbCommand command, string name, object value)
        {
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Arguments are mode | replay name | optional channel pattern, and the default "%" matches
        /// every channel. Guide rows for the replay's serial are selected when not marked
        /// downloaded and not already listed in downloadshows for its IP, and mode "new" adds the
        /// time window. Each row becomes one ManageReplayShow request with action=1, sent strictly
        /// one at a time.
        /// </summary>
        private static void DownloadShow(string[] commandLine)
        {
            int numArgs = commandLine.Length;
            bool newOnly = false;
            string replayName = "";
            string channel = "%";

            if (numArgs >= 2)
            {
                // Any first argument other than "new" in any case, such as "all", selects matching
                // shows without the time window.
                if (commandLine[0].ToLower() == "new")
                {
                    newOnly = true;
                }

                replayName = commandLine[1];
                if (numArgs >= 3)
                {
                    // '*' is turned into the LIKE wildcard, so "HBO*" becomes "HBO%".
                    channel = commandLine[2].Replace("*", "%");
                }
            }
            else
            {
                WiRNSMain.WiRNSLogger.Log("DownloadShow: Invalid arguments.");
                return;
            }

            ReplayType replay = WiRNSMain.FindReplay(replayName);
            if (replay == null)
            {
                WiRNSMain.WiRNSLogger.Log("DownloadShow: Invalid Replay name.");
                return;
            }

            RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration", false);
            double refreshint = Convert.ToDouble((string)rk.GetValue("RefreshInterval", "4")) * 60 * 60;
            DateTime td = DateTime.Now;
            DateTime updated = Convert.ToDateTime((string)rk.GetValue("ToDoUpdated", td.ToString()));
            double startUnix = WiRNSMain.UnixTime(updated.ToUniversalTime()) - refreshint;

            // This is paired with deQueue below, and the guide query runs between the two calls.
            WiRNSMain.waitForQueue(60);

            Finisar.SQLite.SQLiteConnection dbConn = WiRNSMain.OpenDatabase();
            Finisar.SQLite.SQLiteCommand dbCommG = dbConn.CreateCommand();

            string query = "SELECT DISTINCT showid,program,channelID from replayguide where serialnumber='"
                + replay.serial + "' and channel LIKE '" + WiRNSMain.sqlEscape(channel) + "' AND downloaded = 'false'";

            if (newOnly)
            {
                query += " and showid + (duration * 60) > " + startUnix;
            }

            query += " AND showid NOT IN (SELECT showid from downloadshows WHERE replay = '" + replay.ip + "')"; 

            dbCommG.CommandText = query;

            IDataReader rd = dbCommG.ExecuteReader();
            ArrayList HTTPs = new ArrayList();
            while (rd.Read())
            {
                WiRNSMain.WiRNSLogger.Log("Found " + WiRNSMain.sqlUnEscape(rd.GetString(1)) );
                // The program name is unescaped and then hex-encoded with EncodeHex. The replay
                // name from the script is only unescaped, not URL-encoded.
                HTTPs.Add("http://" + WiRNSMain.config.wirnsip
                    + "/manage/ManageReplayShow?program=" + WiRNSMain.EncodeHex(WiRNSMain.sqlUnEscape(rd.GetString(1)))
                    + "&showID=" + rd.GetString(0) + "&replayIP=" + replay.ip
                    + "&replay=" + WiRNSMain.sqlUnEscape(commandLine[1]) + "&action=1&submit=Submit");
            }
            rd.Close();
            dbConn.Close();

            WiRNSMain.deQueue();

            //Download shows
            for (int s = 0; s < HTTPs.Count; s++)
            {
                // Before each request this polls every 500 ms, with no time limit, until
                // wirnsStatus is "IDLE". After each request it pauses 2 seconds before checking
                // status again.
                while (WiRNSMain.wirnsStatus != "IDLE")
                {
                    System.Threading.Thread.Sleep(500);
                }

                string url = Convert.ToString(HTTPs[s]);
                HTTPClient.Get(url);
                System.Threading.Thread.Sleep(2000);
            }
        }

        private static void Email(string[] commandLine)
        {
            int numArgs = commandLine.Length;
            string command = "";
            string subject = "";
            string message = null;
            string to = null;

            if (numArgs > 0)
            {
                message = commandLine[0];
            }
            else
            {
                WiRNSMain.WiRNSLogger.Log("SendEmail: Too few arguments.");
                return;
            }

            int subjectIndx = 2;
            int toIndx = 3;


            if (message.ToLower() == "todo")
            {
                int days = 14;
                subject = "WiRNS ToDo";
                if (numArgs > 1)
                {
                    // A non-numeric days value throws here, outside the try, which ends the script
                    // through ProcessScript's catch.
                    days = Convert.ToInt32(commandLine[1]);
                }
                command = "http://" + WiRNSMain.config.wirnsip + "/manage/ToDoEmail?days=" + days;
            }
            else
            {
                command = message;
            }

            if (numArgs > subjectIndx)
            {
                subject = commandLine[subjectIndx];
            }

            if (numArgs > toIndx)
            {
                to = commandLine[toIndx];
            }

            try
            {
                // The fetched page body becomes the mail body. The 60000 is passed as the request
                // timeout.
                string site = HTTPClient.GetAsString(command, 60000);
                // Without a fourth argument, the overload with no recipient is used.
                if (to == null)
                {
                    SendEmail.SendMail(subject, site, true);
                }
                else
                {
                    SendEmail.SendMail(to, subject, site, true);
                }
            }
            catch (Exception e)
            {
                WiRNSMain.WiRNSLogger.Log("Error sending email: " + subject);
                WiRNSMain.DebugLogger.Log("Error sending email: " + e);
            }
        }

        /// <summary>
        /// Arguments are "wait" or any other word | program | optional argument string, and the
        /// first field is required even when not waiting. With UseShellExecute, the shell starts
        /// the program in a minimized window. The arguments come from a single pipe field, so they
        /// can contain spaces but not '|'.
        /// </summary>
        private static void RunProcess(string[] commandLine)
        {
            WiRNSMain.WiRNSLogger.Log("Run Process");
            int numArgs = commandLine.Length;
            bool waitForExit = false;
            string process = "";

            if (numArgs > 0)
            {
                if (commandLine[0].ToLower() == "wait")
                {
                    waitForExit = true;
                }

                if (numArgs > 1)
                {
                    process = commandLine[1];
                    string args = "";
                    if (numArgs > 2)
                    {
                        args = commandLine[2];
                    }
                    Process myProcess = new Process();
                    myProcess.StartInfo.FileName = process;
                    myProcess.StartInfo.Arguments = args;

                    myProcess.StartInfo.UseShellExecute = true;
                    myProcess.StartInfo.CreateNoWindow = false;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                    // If Start throws, the exception escapes this method and ends the script
                    // through ProcessScript's catch.
                    myProcess.Start();

                    if (myProcess == null)
                    {
                        WiRNSMain.WiRNSLogger.Log("Script Error: Unable to start process: " + process);
                        return;
                    }

                    // In wait mode, HasExited is polled every second with no timeout, so the
                    // following script lines run only after the process ends.
                    if (waitForExit)
                    {
                        WiRNSMain.DebugLogger.Log("Waiting for Process: " + process + " to exit.");
                        while (!myProcess.HasExited)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                        WiRNSMain.DebugLogger.Log("Process: " + process + " has exited.");
                    }
                }
                else
                {
                    WiRNSMain.WiRNSLogger.Log("Script Error: No Process given for RunProcess command.");
                }
            }
            else
            {
                WiRNSMain.WiRNSLogger.Log("Script Error: Mandatory arguments not given for RunProcess command.");
            }
        }
    }
}
