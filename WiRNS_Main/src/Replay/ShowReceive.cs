/*
 * Downloads one show file from a remote replay host over HTTP, in 4194304-byte chunks, and appends
 * each chunk to a local file. GetFile runs the request loop and calls ReceiveChunk once per chunk.
 * ReceiveChunk checks and strips the chunk's start and end markers, and it paces its stream reads
 * through enforceIVSRate, which uses a byte rate read from the registry. The public paused and
 * cancel flags end the loop, and GetFile and ReceiveChunk also set paused themselves on errors,
 * when the file position is out of sync, or when disk space is short. After each pass the progress
 * can be written to an IVSxfer record, and a cancelled receive deletes the show's whole download
 * directory.
 */
using System;
using System.Data;
using System.IO;
using System.Timers;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using System.Management;
using Microsoft.Win32;

namespace WiRNS.Replay
{
    public class ShowReceive
    {
        public string title;
        public string episode;
        public int showid;
        public string ip;
        public string port;
        public string isn;
        /// <summary>
        /// Expected .mpg size; for .mpg downloads GetFile overwrites it each pass with the current
        /// target byte count.
        /// </summary>
        public long mpegSize;
        public long indexSize;
        /// <summary>
        /// Bytes held in the destination file; GetFile sets it from the existing file length and
        /// then adds each written chunk.
        /// </summary>
        public long receivedBytes;
        public bool paused;
        public bool cancel;
        public int showSent;
        public string path;
        public Thread thread;
        /// <summary>
        /// Count of consecutive failures; a successful chunk resets it to 0, and any nonzero value
        /// makes GetFile write an update to the transfer record.
        /// </summary>
        public int webErrorCount;
        public bool queued = false;
        /// <summary>
        /// Throttle rate in bytes per second from the IVSThrottleRate registry value; 0 turns off
        /// pacing in enforceIVSRate.
        /// </summary>
        public long desiredRate;

        public ShowReceive()
        {

        }

        /// <summary>
        /// Whatever the caller passes in, webErrorCount always starts at 0 and queued at false.
        /// </summary>
        public ShowReceive(string title, string episode, int showid, string ip, string port, string isn,
            long mpegSize, long indexSize, long receivedBytes, bool paused, bool cancel, int showSent, string path, Thread thread)
        {
            this.title = title;
            this.episode = episode;
            this.showid = showid;
            this.showSent = showSent;
            this.ip = ip;
            this.port = port;
            this.isn = isn;
            this.mpegSize = mpegSize;
            this.indexSize = indexSize;
            this.receivedBytes = receivedBytes;
            this.paused = paused;
            this.cancel = cancel;
            this.path = path;
            this.thread = thread;
            webErrorCount = 0;
            queued = false;
        }

        /// <summary>
        /// Returns false only when the destination file cannot be opened after three attempts; a
        /// finished, paused or cancelled receive returns true. The extension is the last four
        /// characters of destFile, so a shorter path throws, and the remote name is showid plus
        /// that extension.
        /// </summary>
        public bool GetFile(string destFile)
        {
            string extension = destFile.Substring(destFile.Length - 4);
            string filename = this.showid.ToString() + extension;

            try
            {
                RegistryKey registryKey;
                // A missing key makes registryKey null, and a non-numeric value fails to convert;
                // the empty catch swallows both, leaving desiredRate at its previous value.
                registryKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
                desiredRate = Convert.ToInt64((string)registryKey.GetValue("IVSThrottleRate", "0"));
                registryKey.Close();
            }
            catch { }


            // For an extension other than .ndx or .mpg, desiredBytes stays 1, so the loop still
            // runs until at least one byte arrives.
            long desiredBytes = 1;
            long currentBytes = 0;
            bool mpg = false;

            switch (extension)
            {
                case ".ndx":
                    desiredBytes = indexSize;
                    break;
                case ".mpg":
                    desiredBytes = mpegSize;
                    mpg = true;
                    break;
            }

            // Only an .mpg file resumes from what is already on disk, and one already at full size
            // returns at once with no request; any other existing file is deleted so it is fetched
            // again from zero.
            if (File.Exists(destFile))
            {
                if (mpg == true)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(destFile);
                        currentBytes = fileInfo.Length;

                        if (currentBytes >= desiredBytes)
                        {
                            return true;
                        }
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        File.Delete(destFile);
                    }
                    catch { }
                }
            }

            receivedBytes = currentBytes;

            FileStream fs = null;
            int attempt = 0;

            // Up to three open attempts with one second between them, to ride out a file that is
            // briefly held by another process.
            while (fs == null)
            {
                try
                {
                    fs = new FileStream(destFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                }
                catch (Exception err)
                {
                    if (++attempt >= 3)
                    {
                        WiRNSMain.DebugLogger.Log("Error opening file " + destFile + ": " + err);
                        return false;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                        fs = null;
                    }
                }
            }

            // Moves to the end of the resumed data so new chunks are appended after it rather than
            // written over it.
            if (currentBytes > 0)
            {
                fs.Seek(currentBytes, SeekOrigin.Begin);
            }

            // block is only the buffer size for each stream read inside ReceiveChunk; each request
            // asks the server for 4194304 bytes.
            int block = 32768;
            // tempBytes is the start offset sent to the server and grows by the full 4194304 after
            // every chunk with data. Example: if the first chunk holds 3,000,000 bytes,
            // receivedBytes is 3,000,000 but tempBytes is 4,194,304, so the next chunk with data
            // trips the out-of-sync pause.
            long tempBytes = receivedBytes;

            while ((receivedBytes < desiredBytes) && (paused == false && cancel == false))
            {
                string requestUri = string.Format("http://{0}:{1}/ivs-IVSGetFileChunk?isn={2}&start={3}&chunksize=4194304&filepath=/name/mpeg/{4}", ip, port, isn, tempBytes, filename);

                byte[] input = ReceiveChunk(requestUri, block);

                bool ivsUpdate = false;
                
                string tempIP = null;
                string tempPort = null;
                if (input != null && input.Length > 0)
                {
                    if (tempBytes != receivedBytes)
                    {
                        paused = true;
                        webErrorCount++;
                        WiRNSMain.WiRNSLogger.Log("Pausing receive of " + title + ": file position out of sync");
                    }
                    else
                    {
                        int length = input.Length;

                        // Writes at most one requested chunk size, even when the server returns
                        // more.
                        if (length > 4194304)
                        {
                            length = 4194304;
                        }

                        receivedBytes += length;

                        // Reaching the target pushes it one byte further, so the loop keeps asking
                        // for more data. Example: with 10,000,000 bytes received, the target
                        // becomes 10,000,001 and another request follows; only an empty response
                        // (which lowers the target) or pause or cancel ends the loop.
                        if (receivedBytes >= desiredBytes)
                        {
                            desiredBytes = receivedBytes + 1;
                        }

                        fs.Write(input, 0, length);
                        fs.Flush();

                        tempBytes += 4194304;
                    }
                }
                else if (input == null)
                {
                    // A null chunk means the request failed, so the host's current address is
                    // looked up by ISN, and a changed "ip:port" is applied further below.
                    string sArray = RDDNS.GetRemoteIpPort(isn);
                    if (sArray.Contains(":"))
                    {
                        tempIP = sArray.Substring(0, sArray.IndexOf(":"));
                        tempPort = sArray.Substring(sArray.IndexOf(":") + 1);
                        if (ip != tempIP || port != tempPort)
                        {
                            ivsUpdate = true;
                            WiRNSMain.WiRNSLogger.Log("Updating IVS info for ISN: " + isn);
                        }
                    }
                }
                else if (receivedBytes > 0)
                {
                    // An empty but successful response means the server has no more data, so the
                    // target drops to what was received and the loop ends.
                    desiredBytes = receivedBytes;
                }

                UInt64 bytesAvailable = 0;
                string drive = WiRNSMain.getDiskAvail(destFile, out bytesAvailable);

                // Free space is checked against the whole target size, not the bytes still to
                // come, on every pass.
                if ((long)bytesAvailable < desiredBytes)
                {
                    paused = true;
                    webErrorCount++;
                    WiRNSMain.WiRNSLogger.Log("Pausing receive of " + title + ": Insufficient Disk Space on Drive " + drive.ToUpper());
                }

                // Progress is recorded on every .mpg pass, and for other files only after errors
                // or an address change.
                if (mpg == true || webErrorCount > 0 || ivsUpdate == true)
                {
                    IVSxfer xfer = new IVSxfer();

                    xfer.showid = this.showid;
                    xfer.Action = "Receive";
                    xfer.ReplayIP = this.ip;
                    // ReplayIP is still the old address at this point, because ip is replaced only
                    // after it is copied here.
                    xfer.RecipientIP = WiRNSMain.config.wirnsip;

                    if (ivsUpdate == true)
                    {
                        // Switching ip and port here makes the next request go to the newly
                        // looked-up host.
                        ip = tempIP;
                        port = tempPort;
                    }

                    if (mpg == true)
                    {
                        mpegSize = desiredBytes;
                    }

                    // When a record already exists, only the changed address and .mpg sizes are
                    // set on it; otherwise every identifying field is filled in for a new record.
                    if (xfer.GetIVSxfer() == true)
                    {
                        if (ivsUpdate == true)
                        {
                            xfer.ReplayIP = ip;
                            xfer.ReplayPort = port;
                        }

                        if (mpg == true)
                        {
                            xfer.MPGSize = mpegSize;
                            xfer.newMPGBytes = receivedBytes;
                        }
                    }
                    else
                    {
                        xfer.showTitle = this.title;
                        xfer.showEpisode = this.episode;
                        xfer.MPGSize = this.mpegSize;
                        if (mpg == true)
                        {
                            xfer.MPGBytes = receivedBytes;
                            xfer.newMPGBytes = receivedBytes;
                        }
                        xfer.ReplayIP = this.ip;
                        xfer.ReplayPort = this.port;
                        xfer.ReplayISN = this.isn;
                        xfer.RecipientPort = WiRNSMain.config.ispport;
                    }

                    xfer.Paused = this.paused;
                    xfer.Denied = this.cancel;
                    xfer.Update(webErrorCount, false);
                    if (this.webErrorCount > 0)
                    {
                        // After an error, Update runs a second time with true as its second
                        // argument.
                        xfer.Update(webErrorCount, true);
                    }
                }
            }

            fs.Flush();
            fs.Close();
            fs.Dispose();
            
            if (cancel)
            {
                try
                {
                    // path is joined directly to the ISN, so it must end with a directory
                    // separator; every file is deleted first because the directory must be empty
                    // before its own Delete succeeds.
                    DirectoryInfo di = new DirectoryInfo(path + isn + "_" + showid);
                    if (di.Exists)
                    {
                        FileInfo [] fInfo = di.GetFiles("*");
                        foreach(FileInfo fi in fInfo)
                        {
                            fi.Delete();
                        }
                        di.Delete();
                    }
                }
                catch(Exception err)
                {
                    WiRNSMain.DebugLogger.Log("Error Deleting cancelled receive files: " + err);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the chunk's data with its markers removed, an empty array when the server sent
        /// nothing, or null on any failure. A WebException only counts and backs off, while any
        /// other exception (a bad marker or "Show deleted") also pauses the receive.
        /// </summary>
        public byte[] ReceiveChunk(string requestUri, int block)
        {
            byte[] response = new byte[0];

            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(requestUri);
                webRequest.ProtocolVersion = HttpVersion.Version11;
                webRequest.Method = "GET";

                HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                Stream responseStream = webResponse.GetResponseStream();
                BinaryReader binReader = new BinaryReader(responseStream);
                int bytesRead = 0;
                int totalBytesRead = 0;
                byte[] temp = new byte[block];

                long transferBytes = 0;
                DateTime byteWindowDateTime = DateTime.Now;

                bool firstChunk = true;
                int scan;

                while ((bytesRead = binReader.Read(temp, 0, temp.Length)) > 0)
                {
                    scan = 0;
                    if (firstChunk == true)
                    {
                        // The start marker is 43 characters long and must appear in the first
                        // read; scan skips past it so only data is copied. "2001 File Not Found"
                        // is taken to mean the show is gone.
                        if (System.Text.Encoding.Default.GetString(temp).StartsWith("#####REPLAY_CHUNK_START#####4194304#####0\r\n"))
                        {
                            scan = 43;
                        }
                        else if ((System.Text.Encoding.Default.GetString(temp)).StartsWith("2001 File Not Found"))
                        {
                            throw new Exception("Show deleted");
                        }
                        else
                        {
                            throw new Exception("Invalid chunk response start");
                        }
                        firstChunk = false;
                        bytesRead = bytesRead - scan;
                    }

                    transferBytes += bytesRead;

                    Array.Resize(ref response, totalBytesRead + bytesRead);
                    System.Array.Copy(temp, scan, response, totalBytesRead, bytesRead);
                    totalBytesRead += bytesRead;

                    // Each read's bytes are paced on their own, and the window restarts at the
                    // time enforceIVSRate returns.
                    byteWindowDateTime = enforceIVSRate(transferBytes, byteWindowDateTime);
                    transferBytes = 0;
                }

                // The 28-character end marker is trimmed from the joined response; a response with
                // no bytes at all is allowed, and any other ending is an error.
                if (totalBytesRead >= 28 && System.Text.Encoding.Default.GetString(response, (totalBytesRead - 28), 28)
                    .Equals("#####REPLAY_CHUNK_END#####\r\n") == true)
                {
                    Array.Resize(ref response, totalBytesRead - 28);
                }
                else if (totalBytesRead == 0)
                { }
                else
                {
                    throw new Exception("Invalid chunk response end");
                }

                binReader.Close();
                responseStream.Close();
                responseStream.Dispose();
                webResponse.Close();

                if (this.webErrorCount > 0)
                {
                    WiRNSMain.WiRNSLogger.Log("Resuming normal receive request frequency for " + this.title);
                }
                // Any successful chunk clears the error streak, and the backoff below depends on
                // that.
                this.webErrorCount = 0;
            }
            catch (WebException webErr)
            {
                if (this.webErrorCount == 0)
                {
                    WiRNSMain.DebugLogger.Log("Web Error Receiving show " + this.title + " - " + showid + " : " + webErr.Message);
                }
                if (WiRNSMain.debugMode == true && webErr.Response != null)
                {
                    WiRNSMain.DebugLogger.Log("IVS Receive requestUri: " + requestUri);
                    WiRNSMain.DebugLogger.Log("IVS Receive Chunk: " + ((HttpWebResponse)webErr.Response).StatusCode.ToString());
                }
                this.webErrorCount++;
                // Backoff blocks the calling thread: errors 3 through 9 in a row each sleep 60
                // seconds, and error 10 onward sleeps 5 minutes; the log messages appear only at
                // the 3rd and 10th error.
                if (this.webErrorCount > 2)
                {
                    int sleepTime = 60000;
                    switch (this.webErrorCount)
                    {
                        case 3:
                            WiRNSMain.WiRNSLogger.Log("Replay sending " + this.title + " is having problems.  Reducing request frequency.");
                            break;
                        case 10:
                            WiRNSMain.WiRNSLogger.Log("Replay sending " + this.title + " is still having problems.  Further reducing request frequency.");
                            break;
                        default:
                            break;
                    }
                    if (this.webErrorCount > 9)
                    {
                        sleepTime = 300000;
                    }
                    Thread.Sleep(sleepTime);
                }
                response = null;
            }
            catch (Exception err)
            {
                WiRNSMain.DebugLogger.Log("ReceiveChunk Error: " + this.title + " - " + showid + " : " + err);
                WiRNSMain.WiRNSLogger.Log("Error Receiving Show " + this.title + ".  Pausing Receive.  Message was: " + err.Message);
                this.paused = true;
                this.webErrorCount++;
                response = null;
            }
            return response;
        }

        /// <summary>
        /// Sleeps long enough that byteCount bytes take at least byteCount/desiredRate seconds
        /// since the window start, then returns the new window start. Example: 32768 bytes at
        /// 1,000,000 bytes/s give 327,680 ticks (about 32.8 ms); if 10 ms have passed, it sleeps
        /// about 22.8 ms plus a fixed 15 ms.
        /// </summary>
        private DateTime enforceIVSRate(long byteCount, DateTime byteWindowDateTime)
        {
            if (this.desiredRate > 0)
            {
                TimeSpan sleepTime = TimeSpan.FromTicks(1000000);

                // Uses 10,000,000 ticks per second; a byteCount of 0 gives infinity in the inner
                // division and a target of 0, so only the fixed 15 ms sleep happens.
                double targetTicks = (1e7 / ((double)this.desiredRate / (double)byteCount));

                DateTime now = DateTime.Now;
                TimeSpan elapsedTime = now.Subtract(byteWindowDateTime);
                if (elapsedTime.Ticks == 0)
                {
                    elapsedTime = TimeSpan.FromTicks(1);
                }
                // A negative result means the window is already slower than the target, so no
                // sleep is needed.
                sleepTime = TimeSpan.FromTicks((long)(targetTicks - elapsedTime.Ticks));
                try
                {
                    if (sleepTime.Ticks > 0)
                    {
                        Thread.Sleep(sleepTime);
                    }
                }
                catch (Exception)
                {
                }

                //take a half breather just to make sure we come in light
                Thread.Sleep(TimeSpan.FromTicks(150000));
            }

            return DateTime.Now;
        }

    }

}
