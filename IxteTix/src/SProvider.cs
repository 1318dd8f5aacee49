/*
 * Accepts syslog uploads posted by a replay unit to one CGI path, and always replies with an empty
 * 200 OK. HandleMessage takes the sender's IP from the socket. Only in debug mode does it resolve
 * that IP to a serial and pass the raw body to writesyslog. writesyslog saves the body unchanged
 * as a .dat file, then decodes it record by record into a matching .txt file.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using WiRNS;
using WiRNS.Replay;

namespace IxteTix
{
    public class SProvider
    {
        private static int CAP_HANDLES_POST = 1;
        private static int VERSION_HANDLES_HTTP11 = 11;

        public Int32 GetHTTPCapabilities() { return CAP_HANDLES_POST; }
        public Int32 GetHTTPVersion() { return VERSION_HANDLES_HTTP11; }

        public string[] GetHTTPRequests()
        {
            string[] requestsHandled = new string[1];
            requestsHandled[0] = "/cgi-bin/2.0/putsyslog.pl";
            return requestsHandled;
        }
        /// <summary>
        /// These setters ignore their arguments, so nothing is stored.
        /// </summary>
        public void SetRNSIP(string rnsip) { }
        public void SetRNSPort(int rnsport) { }
        public void SetDelimeter(string delimeter) { }

        /// <summary>
        /// The reply is the same header-only 200 whether or not the body was written, and its Date
        /// is the current UTC time in RFC 1123 form.
        /// </summary>
        public byte[] HandleMessage(string message, byte[] data, Socket handler)
        {
            string[] split = message.Split('\n');
            string time = string.Format("{0:r}", DateTime.Now.ToUniversalTime());

            string replayipport = handler.RemoteEndPoint.ToString();
            string replayip = replayipport;

            if (replayipport.IndexOf(":") >= 0)
                replayip = replayipport.Substring(0, replayipport.IndexOf(":"));

            if (WiRNSMain.debugMode)
            {
                string serial = getSerial(replayip);

                WiRNSMain.WiRNSLogger.Log("[PLUGIN] PutSyslogProvider processing syslog: " + serial + " for: " + replayip);
                writesyslog(serial, replayip, data);
            }
            else
                WiRNSMain.WiRNSLogger.Log("[PLUGIN] PutSyslogProvider skipping syslog for: " + replayip);

            // Create OK response and send it back to the replay.
            return System.Text.Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\n" +
                                 "Date: " + time + "\r\n" +
                                 "Server: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\n" +
                                 "Content-Length: 0\r\n" +
                                 "Content-Type: text/plain\r\n\r\n");
        }

        private string getSerial(string pollIP)
        {
            // The IP itself is returned when no replay is found, its serial is null, or the serial
            // is shorter than 16 characters.
            string serial = pollIP;

            ReplayType replay = WiRNSMain.FindReplay(pollIP);
            if ((replay != null) && (replay.serial != null))
                if (replay.serial.Length >= 16)
                    serial = replay.serial;

            return serial;
        }

        void writesyslog(string ReplaySerial, string remoteIP, byte[] data)
        {
            string aPath = WiRNSMain.aPath + "\\Syslogs";
            // The .dat and .txt files from one upload share this prefix, built from the serial and
            // the UTC time.
            string prefix = aPath + "\\" + ReplaySerial + "_" + WiRNSMain.MakeTime(System.DateTime.Now.ToUniversalTime());

            // Writing out the raw data to a file.
            try
            {
                // A failure to create the folder or write the .dat file is only logged, and
                // decoding still runs.
                if (!Directory.Exists(aPath))
                    Directory.CreateDirectory(aPath);

                File.WriteAllBytes(prefix + ".dat", data);
                WiRNSMain.DebugLogger.Log("Wrote syslog to: " + prefix.Replace('\\', '/') + ".dat");
            }
            catch (Exception exc)
            {
                WiRNSMain.DebugLogger.Log("Syslog writesyslog: " + exc);
            }

            int offset = 0;
            StreamWriter tsw = null;
            // The .txt file is opened for appending, so a later upload that lands on the same
            // prefix adds to the existing file.
            try
            {
                // Decoding data, the writing out file.
                tsw = new StreamWriter(prefix + ".txt", true, Encoding.Default);
                tsw.WriteLine("See http://www.replaysyslog.example/twiki/SyslogCodesSeen for help.");

                // Each record holds a 4-byte code, a 4-byte version used as a time, a 2-byte
                // fraction, a 2-byte text length, and then text padded to 4 bytes. If fewer than
                // four bytes remain, ReplayByteToLong throws and the catch below ends the decode.
                while (offset < data.Length)
                {
                    // Hex without leading zeros, so bytes 00 00 01 0a give "10a" and an all-zero
                    // code gives "0".
                    string code = ReplayByteToLong(data, offset, 4).ToString("x");
                    offset += 4;
                    int version = WiRNSMain.ReplayByteToInt(data, offset, 4);
                    offset += 4;
                    int fraction = (int)WiRNSMain.ReplayByteToInt(data, offset, 2);
                    offset += 2;
                    int txtlen = (int)WiRNSMain.ReplayByteToInt(data, offset, 2);
                    offset += 2;
                    string txt = "";
                    if (txtlen > 0)
                    {
                        // Text that would run past the end is not read, so txt stays empty and the
                        // record prints as invalid length.
                        if (offset + txtlen <= data.Length)
                            txt = Encoding.Default.GetString(data, offset, txtlen);
                        else
                            WiRNSMain.DebugLogger.Log("writesyslog: out of range: offset = " + offset + ", length = " + txtlen + ", size = " + data.Length + " (code: " + code + ", time: " + version + ", fraction: " + fraction + ")");
                    }
                    // Text length is rounded up to a multiple of four: a txtlen of 5 advances 8
                    // bytes.
                    offset += (txtlen + 3) / 4 * 4;

                    if ((code == "0") && (fraction == 0) && (txtlen == 0) && (version < 900000000))
                        tsw.WriteLine("--- " + ReplaySerial + " at Version: " + version);
                    else
                    {
                        // The fraction becomes milliseconds by *1000/64000, so 32000 adds 500 ms.
                        string time = string.Format("{0:MM-dd-yyyy} {0:hh:mm:ss.ffftt}", WiRNSMain.MakeTime(version).ToLocalTime().AddMilliseconds((fraction * 1000.0) / 64000));
                        // Nul characters become '|' and trailing ones are trimmed, so "ab\0\0"
                        // prints as ab.
                        if (txtlen == 0)
                            tsw.WriteLine("[{0}]\t[{1}]", time, code);
                        else if (txt != "")
                            tsw.WriteLine("[{0}]\t[{1}]\t[{2}]", time, code, txt.Replace(Convert.ToChar(0), '|').TrimEnd(new char[] { '|' }));
                        else
                            tsw.WriteLine("[{0}]\t[{1}]\t--- invalid length", time, code);
                    }
                }
            }
            catch (Exception exc)
            {
                WiRNSMain.DebugLogger.Log("Syslog write decoded syslog file: " + exc);
            }

            // This runs after the catch, so lines written before an error are still flushed.
            if (tsw != null)
            {
                tsw.Flush();
                tsw.Close();
            }
            WiRNSMain.DebugLogger.Log("Plain text syslog: " + prefix.Replace('\\', '/') + ".txt");
        }

        long ReplayByteToLong(byte[] array, int offset, int length)
        {
            try
            {
                long result = 0;
                // The bytes are read big-endian, so 00 00 01 02 gives 258.
                while (length-- > 0)
                    result = (result << 8) | array[offset++];

                return result;
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }

    }
}
