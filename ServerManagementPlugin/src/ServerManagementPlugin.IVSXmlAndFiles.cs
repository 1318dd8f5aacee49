/*
 * Renders status HTML for a server management page and streams files back to a connected socket.
 * ProcessIVSXML pulls progress XML from a URL, deserializes it into IVSMAGIC_SHOW, estimates each
 * show's finish time, and emits one table row per show through HtmlText. IsShowSending reads the
 * same send_progress feed to tell whether a show is still in flight from the replay bound to a
 * serial number. SendFile and SendChunkFile write an HTTP/1.0 or HTTP/1.1 chunked response over a
 * socket and close the socket when done. The remaining helpers build a link table, map a day bit
 * value to a name, and wrap the ReplayCrypt HTTPFS calls.
 */
using System;
using System.Text;

namespace WiRNS
{
    /// <summary>
    /// Main class of the server management plugin.
    /// </summary>
    public partial class ServerManagementPlugin
    {
        /// <summary>
        /// Adds links from list as table to output.
        /// </summary>
        /// <param name="Column">Data object created from link parameters</param>
        /// <param name="span">used if status is also there</param>
        /// <returns>HTML table of links</returns>
        private string AddLinkColumn(System.Collections.ArrayList Column, int span)
        {
            StringBuilder sb = new StringBuilder("");
            // For span 3 this yields ` COLSPAN="3"` on every cell. For span 1 or less it is empty,
            // so cells take a single column.
            string span1 = (span > 1) ? " COLSPAN=\"" + span.ToString() + "\"" : "";
            
            for (int i = 0; i < Column.Count; i++)
            {
                // The "Links:" heading row is written only before the first entry, so an empty
                // list returns an empty string.
                if (i == 0)
                {
                    //First Time
                    sb.Append("<TR><TD" + span1 + "><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Links:</b></FONT></TD></TR>");
                }
                // Each entry is a string array: index 1 is the visible text, index 2 is the
                // target, and an optional index 3 is the scheme.
                string[] ls = (string[])Column[i];
                string type = "http";
                bool isLink = true;

                // Arrays with three or fewer entries keep the default "http" scheme and open as
                // external links.
                if (ls.Length > 3)
                {
                    type = ls[3];
                    // The comparison ignores case, so "WiRNS" and "wirns" both turn the entry into
                    // a local path on this server rather than a scheme URL.
                    if (type.ToLower() == "wirns")
                    {
                        isLink = false;
                    }
                }
                sb.Append("<TR><TD" + span1 + "><A HREF=\"" + ((isLink) ? type + "://":((ls[2].StartsWith("/"))? "":"/")) + ls[2] + "\"" + ((isLink) ? " target=\"_blank\"" : "") + "><FONT FACE=\"Verdana\" SIZE=\"2\">" + ls[1] + "</FONT></A></TD></TR>");
            }
            return sb.ToString();
        }/// End AddLinkColumn()

        /// <summary>
        /// Processes the IVSMagic Show XML.
        /// uses: ivsmi.cs xml parse object
        /// read in http://localhost:30080/?xml=send_progress
        /// </summary>
        /// <param name="xmlURL">URL to HFS Show xml</param>
        /// <returns>HTML row containing single Show Info</returns>
        private string ProcessIVSXML(string xmlURL)
        {
            // The mode is picked from the URL text alone: any URL containing "receive_progress"
            // reads RECEIVE_PROGRESS, and every other URL reads SEND_PROGRESS.
            bool isSend = true;
            if (xmlURL.IndexOf("receive_progress") >= 0)
                isSend = false;

            IVSMAGIC_SHOW shows = new IVSMAGIC_SHOW();
            StringBuilder sb = new StringBuilder();

            System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(xmlURL);
            if (reader != null)
            {
                reader.DtdProcessing = System.Xml.DtdProcessing.Ignore;
                System.Xml.Serialization.XmlSerializer serializer = new
                    System.Xml.Serialization.XmlSerializer(typeof(IVSMAGIC_SHOW));
                // A deserialization failure is swallowed, leaving shows as the freshly constructed
                // instance, so the method then emits no rows unless that instance has Items.
                try
                {
                    shows = (IVSMAGIC_SHOW)serializer.Deserialize(reader);
                }
                catch (Exception)
                {
                }

                reader.Close();
            }

            try
            {
                if (shows.Items != null)
                {
                    // Any exception inside the loop, such as a missing progress, sender or
                    // recipient element, goes to the outer catch. It is logged there, and the rows
                    // appended so far are still returned.
                    for (int i = 0; i < shows.Items.Length; i++)
                    {
                        //conversion to local time
                        //episode time variables
                        long nDBUnixTimeStampInMs = 0;
                        long nByteOffset = 0;
                        long nPredictedFinishTimeUnixTimeStampInMs = 0;
                        long nStartTimeUnixTimeStampInMs = 0;
                        long nMPGStartTimeUnixTimeStampInMs = 0;
                        long nMPGFileSize = 0;
                        string PredictedFinishTime = "Not Available";

                        if (isSend)
                        {
                            try
                            {
                                // The numeric TIME_T_SENT field is tried first. If it is absent,
                                // unparsable or zero, the textual TIME_SENT date is parsed and
                                // converted through WiRNSMain.UnixTime. If both fail, the value
                                // stays 0.
                                nStartTimeUnixTimeStampInMs = System.Convert.ToInt64(shows.Items[i].SEND_PROGRESS[0].TIME_T_SENT);
                            }
                            catch (Exception)
                            {
                                nStartTimeUnixTimeStampInMs = 0;
                            }
                            if (nStartTimeUnixTimeStampInMs == 0)
                            {
                                try
                                {
                                    DateTime time = System.Convert.ToDateTime(shows.Items[i].SEND_PROGRESS[0].TIME_SENT);
                                    nStartTimeUnixTimeStampInMs = WiRNSMain.UnixTime(time.ToUniversalTime());
                                }
                                catch (Exception)
                                {
                                }
                            }
                            try
                            {
                                // The last-update time uses the same two-step fallback, numeric
                                // field first and then the date string. It serves as "now" when
                                // measuring elapsed transfer time.
                                nDBUnixTimeStampInMs = System.Convert.ToInt64(shows.Items[i].SEND_PROGRESS[0].LAST_UPDATE_TIME_T);
                            }
                            catch (Exception)
                            {
                                nDBUnixTimeStampInMs = 0;
                            }
                            if (nDBUnixTimeStampInMs == 0)
                            {
                                try
                                {
                                    DateTime time = System.Convert.ToDateTime(shows.Items[i].SEND_PROGRESS[0].LAST_UPDATE);
                                    nDBUnixTimeStampInMs = WiRNSMain.UnixTime(time.ToUniversalTime());
                                }
                                catch (Exception)
                                {
                                }
                            }
                            try
                            {
                                // The MPG start time is the base that the predicted duration is
                                // added to, with the same numeric-then-text fallback.
                                nMPGStartTimeUnixTimeStampInMs = System.Convert.ToInt64(shows.Items[i].SEND_PROGRESS[0].MPG_START_TIME_T);
                            }
                            catch (Exception)
                            {
                                nMPGStartTimeUnixTimeStampInMs = 0;
                            }
                            if (nMPGStartTimeUnixTimeStampInMs == 0)
                            {
                                try
                                {
                                    DateTime time = System.Convert.ToDateTime(shows.Items[i].SEND_PROGRESS[0].MPG_START_TIME);
                                    nMPGStartTimeUnixTimeStampInMs = WiRNSMain.UnixTime(time.ToUniversalTime());
                                }
                                catch (Exception)
                                {
                                }
                            }
                            try
                            {
                                // The byte offset and file size stay 0 when missing or unparsable.
                                // A zero offset skips the prediction below.
                                nByteOffset = System.Convert.ToInt64(shows.Items[i].SEND_PROGRESS[0].BYTE_OFFSET);
                            }
                            catch (Exception)
                            { }
                            try
                            {
                                nMPGFileSize = System.Convert.ToInt64(shows.Items[i].SEND_PROGRESS[0].MPG_SIZE);
                            }
                            catch (Exception)
                            { }
                            // Without any MPG start time, the last-update time is used as the base
                            // instead, so a prediction can still be made.
                            if (nMPGStartTimeUnixTimeStampInMs == 0 && nDBUnixTimeStampInMs != 0)
                            {
                                nMPGStartTimeUnixTimeStampInMs = nDBUnixTimeStampInMs;
                            }
                            try
                            {
                                if (nByteOffset != 0 && nDBUnixTimeStampInMs != 0 && nStartTimeUnixTimeStampInMs != 0 && nMPGStartTimeUnixTimeStampInMs != 0)
                                {
                                    // All integer math. For example, offset 1,000,000 bytes over
                                    // 10,000 ms elapsed gives 100 per ms, and a 5,000,000-byte
                                    // file adds 50,000 to the MPG start. If the offset is smaller
                                    // than the elapsed span, the inner quotient is 0, the division
                                    // throws, and the catch leaves "Not Available".
                                    nPredictedFinishTimeUnixTimeStampInMs = nMPGStartTimeUnixTimeStampInMs + (nMPGFileSize / ((nByteOffset) / ((nDBUnixTimeStampInMs - nStartTimeUnixTimeStampInMs))));
                                    //Time_t is based on UTC, but C# DateTime function is local time. Need to adjust.
                                    DateTime time = WiRNSMain.MakeTime(nPredictedFinishTimeUnixTimeStampInMs);
                                    // The result is rendered with the default DateTime string
                                    // format for the current culture.
                                    PredictedFinishTime = String.Format("{0}", time.ToLocalTime());
                                }
                            }
                            catch (Exception)
                            {
                            }
                            // At exactly "100" the estimate is replaced by the actual last-update
                            // text. The current FONT is closed, a green one wraps the text, and a
                            // plain FONT is reopened so the surrounding markup stays balanced.
                            if (shows.Items[i].SEND_PROGRESS[0].PERCENT_COMPLETE == "100")
                            {
                                PredictedFinishTime = "</FONT><FONT FACE=\"Verdana\" SIZE=\"1\" COLOR=\"##339900\">" + HtmlText(shows.Items[i].SEND_PROGRESS[0].LAST_UPDATE) + "</FONT><FONT FACE=\"Verdana\" SIZE=\"1\">";
                            }
                            else
                            {
                                PredictedFinishTime = HtmlText(PredictedFinishTime);
                            }

                            // Row columns are: title and episode, time sent, predicted or actual
                            // finish, sender nickname, recipient nickname, and percent complete.
                            // Each value goes through HtmlText, except the already-encoded finish
                            // cell.
                            sb.Append("<FONT FACE=\"Verdana\" SIZE=\"1\"><TR><TD><b>" + HtmlText(shows.Items[i].TITLE) + ":</b> " + HtmlText(shows.Items[i].EPISODE) + "</TD><TD>" + HtmlText(shows.Items[i].SEND_PROGRESS[0].TIME_SENT) + "</TD><TD>" + PredictedFinishTime + "</TD><TD>"
                            + HtmlText(shows.Items[i].SEND_PROGRESS[0].SENDER[0].NICKNAME) + "</TD><TD>" + HtmlText(shows.Items[i].SEND_PROGRESS[0].RECIPIENT[0].NICKNAME) + "</TD><TD>" + HtmlText(shows.Items[i].SEND_PROGRESS[0].PERCENT_COMPLETE) + "</TD></TR></FONT>");
                        }
                        else
                        {
                            // The receive branch mirrors the send branch field by field, reading
                            // RECEIVE_PROGRESS[0] instead of SEND_PROGRESS[0].
                            try
                            {
                                nStartTimeUnixTimeStampInMs = System.Convert.ToInt64(shows.Items[i].RECEIVE_PROGRESS[0].TIME_T_SENT);
                            }
                            catch (Exception)
                            {
                                nStartTimeUnixTimeStampInMs = 0;
                            }
                            if ( nStartTimeUnixTimeStampInMs == 0 )
                            {
                                try
                                {
                                    DateTime time = System.Convert.ToDateTime(shows.Items[i].RECEIVE_PROGRESS[0].TIME_SENT);
                                    nStartTimeUnixTimeStampInMs = WiRNSMain.UnixTime(time.ToUniversalTime());
                                }
                                catch (Exception)
                                {
                                }
                            }
                            try
                            {
                                nDBUnixTimeStampInMs = System.Convert.ToInt64(shows.Items[i].RECEIVE_PROGRESS[0].LAST_UPDATE_TIME_T);
                            }
                            catch (Exception)
                            {
                                nDBUnixTimeStampInMs = 0;
                            }
                            if (nDBUnixTimeStampInMs == 0)
                            {
                                try
                                {
                                    DateTime time = System.Convert.ToDateTime(shows.Items[i].RECEIVE_PROGRESS[0].LAST_UPDATE);
                                    nDBUnixTimeStampInMs = WiRNSMain.UnixTime(time.ToUniversalTime());
                                }
                                catch (Exception)
                                {
                                }
                            }
                            try
                            {
                                nMPGStartTimeUnixTimeStampInMs = System.Convert.ToInt64(shows.Items[i].RECEIVE_PROGRESS[0].MPG_START_TIME_T);
                            }
                            catch (Exception)
                            {
                                nMPGStartTimeUnixTimeStampInMs = 0;
                            }
                            if (nMPGStartTimeUnixTimeStampInMs == 0)
                            {
                                try
                                {
                                    DateTime time = System.Convert.ToDateTime(shows.Items[i].RECEIVE_PROGRESS[0].MPG_START_TIME);
                                    nMPGStartTimeUnixTimeStampInMs = WiRNSMain.UnixTime(time.ToUniversalTime());
                                }
                                catch (Exception)
                                {
                                }
                            }
                            try
                            {
                                nByteOffset = System.Convert.ToInt64(shows.Items[i].RECEIVE_PROGRESS[0].BYTE_OFFSET);
                            }
                            catch (Exception)
                            { }
                            try
                            {
                                nMPGFileSize = System.Convert.ToInt64(shows.Items[i].RECEIVE_PROGRESS[0].MPG_SIZE);
                            }
                            catch (Exception)
                            { }
                            if (nMPGStartTimeUnixTimeStampInMs == 0 && nDBUnixTimeStampInMs != 0)
                            {
                                nMPGStartTimeUnixTimeStampInMs = nDBUnixTimeStampInMs;
                            }
                            try
                            {
                                // In this branch a zero file size also blocks the prediction.
                                if (nMPGFileSize != 0 && nByteOffset != 0 && nDBUnixTimeStampInMs != 0 && nStartTimeUnixTimeStampInMs != 0 && nMPGStartTimeUnixTimeStampInMs != 0)
                                {
                                    nPredictedFinishTimeUnixTimeStampInMs = nMPGStartTimeUnixTimeStampInMs + (nMPGFileSize / ((nByteOffset) / ((nDBUnixTimeStampInMs - nStartTimeUnixTimeStampInMs))));
                                    //Time_t is based on UTC, but C# DateTime function is local time. Need to adjust.
                                    DateTime time = WiRNSMain.MakeTime(nPredictedFinishTimeUnixTimeStampInMs);
                                    PredictedFinishTime = String.Format("{0}", time.ToLocalTime());
                                }
                            }
                            catch (Exception)
                            {
                            }
                            if (shows.Items[i].RECEIVE_PROGRESS[0].PERCENT_COMPLETE == "100")
                            {
                                PredictedFinishTime = "</FONT><FONT FACE=\"Verdana\" SIZE=\"1\" COLOR=\"##339900\">" + HtmlText(shows.Items[i].RECEIVE_PROGRESS[0].LAST_UPDATE) + "</FONT><FONT FACE=\"Verdana\" SIZE=\"1\">";
                            }
                            else
                            {
                                PredictedFinishTime = HtmlText(PredictedFinishTime);
                            }

                            sb.Append("<FONT FACE=\"Verdana\" SIZE=\"1\"><TR><TD><b>" + HtmlText(shows.Items[i].TITLE) + ":</b> " + HtmlText(shows.Items[i].EPISODE) + "</TD><TD>" + HtmlText(shows.Items[i].RECEIVE_PROGRESS[0].TIME_SENT) + "</TD><TD>" + PredictedFinishTime + "</TD><TD>"
                            + HtmlText(shows.Items[i].RECEIVE_PROGRESS[0].SENDER[0].NICKNAME) + "</TD><TD>" + HtmlText(shows.Items[i].RECEIVE_PROGRESS[0].RECIPIENT[0].NICKNAME) + "</TD><TD>" + HtmlText(shows.Items[i].RECEIVE_PROGRESS[0].PERCENT_COMPLETE) + "</TD></TR></FONT>");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only errors from the row-building loop are logged. Fetch and deserialization
                // errors were already swallowed above.
                WiRNSMain.DebugLogger.Log("ImportIVSM: " + ex);
            }
            return sb.ToString();
        }/// End ProcessIVSXML()

        /// <summary>
        /// HTML-encodes a value for display as text.
        /// </summary>
        private static string HtmlText(object value)
        {
            // Null becomes an empty string. Anything else is converted with ToString and then
            // HTML-encoded, so markup in XML values is shown as text.
            return (value == null) ? "" : System.Net.WebUtility.HtmlEncode(value.ToString());
        }

        /// <summary>
        /// Checks against send_progress for a duplicate showID from the same serial number
        /// </summary>
        /// <param name="showID">Show ID of interest</param>
        /// <param name="serialNumber">RNS serial number</param>
        /// <returns>true if show like it, false if not</returns>
        private bool IsShowSending(string showID, string serialNumber)
        {
            // The ShowSendProtection value is read as a string and defaults to "true". Any value
            // other than "true" or "false" makes Convert.ToBoolean throw here, outside the try.
            Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
            bool useDupShowSendProtection = Convert.ToBoolean((string)regKey.GetValue("ShowSendProtection", "true"));
            if (useDupShowSendProtection == false)
                return false;
            // The check is skipped, returning false, when the configured host:port is not a valid
            // address.
            if (WiRNSMain.IsValidIP(WiRNSMain.config.ivsmIPPort) == false)
                return false;
            string remoteHost = "NotWiRNS";
            // No replay is registered for this serial, so nothing can be matched and the method
            // reports no duplicate.
            WiRNS.Replay.ReplayType rep = WiRNSMain.FindReplay(serialNumber);
            if (rep != null)
                remoteHost = rep.ip;
            else
                return false;
            // Duplicate detection applies only when the replay's serial equals this server's own
            // configured serial.
            if (rep.serial != WiRNSMain.config.serialNumber)
                return false;
            IVSMAGIC_SHOW shows = new IVSMAGIC_SHOW();
            // The send_progress feed is fetched from the configured host:port. A deserialization
            // failure leaves shows empty, which gives false.
            System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader("http://" + WiRNSMain.config.ivsmIPPort + "/?xml=send_progress");
            if (reader != null)
            {
                reader.DtdProcessing = System.Xml.DtdProcessing.Ignore;
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(IVSMAGIC_SHOW));
                try
                {
                    shows = (IVSMAGIC_SHOW)serializer.Deserialize(reader);
                }
                catch (Exception)
                {
                }
                reader.Close();
            }
            try
            {
                bool isInProgress = false;
                bool isDup = false;
                if (shows.Items != null)
                {
                    for (int i = 0; i < shows.Items.Length; i++)
                    {
                        // A row counts only when both the show ID and the sender IP match the
                        // replay's address. Its state is "in progress" unless PERCENT_COMPLETE is
                        // exactly "100".
                        if (showID == shows.Items[i].ID)
                        {
                            if (shows.Items[i].SEND_PROGRESS[0].SENDER[0].IP == remoteHost)
                            {
                                if (shows.Items[i].SEND_PROGRESS[0].PERCENT_COMPLETE == "100")
                                    isInProgress = false;
                                else
                                    isInProgress = true;
                            }
                        }
                        // isInProgress is not reset between items and isDup never goes back to
                        // false. Once any matching unfinished send is seen, the result is true.
                        if (isInProgress)
                            isDup = true;
                    }
                }
                return isDup;
            }
            catch (Exception)
            {
            }
            // Reached only when the scan throws, for example on a missing SEND_PROGRESS or SENDER
            // element, and then no duplicate is reported.
            return false;
        }/// End IsShowSending()

        /// <summary>
        /// Converts Connect day addition into Day string name
        /// </summary>
        /// <param name="days">Connect day addition from replay.properties</param>
        /// <returns>String Name of Day</returns>
        private string GetConnectDayz(int days)
        {

            // Each day is a single bit, 1 for Sunday through 64 for Saturday. A combination such
            // as 3 (Sunday plus Monday) matches nothing and returns "".
            if (days == 1)
                return "Sunday";
            if (days == 2)
                return "Monday";
            if (days == 4)
                return "Tuesday";
            if (days == 8)
                return "Wednesday";
            if (days == 16)
                return "Thursday";
            if (days == 32)
                return "Friday";
            if (days == 64)
                return "Saturday";
            // 127 is all seven bits set (1+2+4+...+64), which is reported as "Daily".
            if (days == 127)
                return "Daily";
            return "";
        }/// End GetConnectDayz()

        /// <summary>
        /// Decrypt an incoming query - removes the HTTPFS= first!
        /// </summary>
        /// <param name="toDecrypt">query string - with HTTPFS=</param>
        /// <returns>query string without HTTPFS=</returns>
        private static string DecryptHTTPFS(string toDecrypt)
        {
            string HTTPResult = "";

            // The first five characters are dropped, the rest is parsed as hex into bytes, and the
            // bytes are decrypted and decoded with Encoding.Default. Any failure, including input
            // shorter than five characters, returns "".
            try
            {
                //Decrypt the HTTPFS query
                byte[] bHTTPResult = WiRNS.Replay.ReplayCrypt.HTTPFSDecrypt(WiRNS.Replay.ReplayCrypt.HexStringToByteArray(toDecrypt.Remove(0, 5)));

                //Getting the Encrypted XML
                HTTPResult = System.Text.Encoding.Default.GetString(bHTTPResult);
            }
            catch (Exception)
            {
            }
            return HTTPResult;
        }/// End DecryptHTTPFS()

        /// <summary>
        /// Encrypt a response - adds the HTTPFS= to the front!
        /// </summary>
        /// <param name="toEncrypt">The string to encrypt</param>
        /// <returns>an encrypted string with HTTPFS= to the front - for HTTPFS
        /// responses only 
        /// </returns>
        private static string EncryptHTTPFS(string toEncrypt)
        {
            string HTTPResult = "";

            // The first five characters of the input are dropped before encryption, and the
            // encrypted bytes are decoded with Encoding.Default. Any failure returns "".
            try
            {
                //Getting the Encrypted XML
                byte[] bHTTPResult = WiRNS.Replay.ReplayCrypt.HTTPFSEncrypt(toEncrypt.Remove(0, 5));

                //Converting this response into a string
                HTTPResult = System.Text.Encoding.Default.GetString(bHTTPResult);
            }
            catch (Exception)
            {
            }
            return HTTPResult;
        }/// End EncryptHTTPFS()

        /// <summary>
        /// Sends a file over a socket in a thread. Deals with Headers and Chunking.
        /// Replay Guide.xml
        /// Sent from Guide Server to Replay
        /// </summary>
        /// <param name="FileName">Guide File</param>
        /// <param name="Offset">Offset</param>
        /// <param name="l_handler">Socket to send over</param>
        /// <param name="http11">true to send an HTTP/1.1 chunked response</param>
        private void SendFile(string FileName, long Offset, System.Net.Sockets.Socket l_handler, bool http11)
        {
            // chunkme is true only for the first read, which is sized so the optional 9-byte
            // marker plus data comes to 32467 bytes.
            bool chunkme = true;
            byte[] outBytes = new byte[0];
            byte[] xSend = new byte[0];
            // The file is opened before the try, so a missing or locked file throws to the caller
            // and nothing is written to the socket.
            System.IO.FileStream fs = new System.IO.FileStream(FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            try
            {
                // Offset lets a transfer resume partway through the file.
                fs.Position = Offset;
                byte[] downBytes = new byte[32756];
                byte[] fHeader = System.Text.Encoding.Default.GetBytes("00000000\n");
                byte[] chunkHeader = new byte[0];
                byte[] xTail = System.Text.Encoding.Default.GetBytes("\r\n0\r\n\r\n");
                byte[] chunkTail = System.Text.Encoding.Default.GetBytes("\r\n");
                // xSend starts out holding the HTTP/1.1 or HTTP/1.0 header, so the first Send
                // carries the header followed by the first chunk.
                byte[] HTTPStandardHeader = System.Text.Encoding.Default.GetBytes(WiRNSMain.HTTP11HeaderXUA);
                if (!http11)
                    HTTPStandardHeader = System.Text.Encoding.Default.GetBytes(WiRNSMain.HTTP10HeaderXUA);
                xSend = new byte[HTTPStandardHeader.Length];
                System.Array.Copy(HTTPStandardHeader, xSend, HTTPStandardHeader.Length);
                // A 5-second send timeout turns a stalled client into a SocketException, which the
                // catch below absorbs.
                l_handler.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout, 5000);

                while (true)
                {
                    downBytes = new byte[32756];
                    if (chunkme)
                    {
                        // The first read asks for 32467 - 9 = 32458 bytes. Later reads use the
                        // full 32756-byte buffer.
                        downBytes = new byte[32467 - (fHeader.Length)];
                    }
                    outBytes = new byte[0];
                    int rLen = fs.Read(downBytes, 0, downBytes.Length);
                    // An empty file, or an Offset at or past the end, breaks out at once. xSend
                    // still holds the bare header, so HTTP/1.1 sends header plus terminator and
                    // HTTP/1.0 sends the header alone.
                    if (rLen <= 0)
                    {
                        break;
                    }
                    if (chunkme && http11)
                    {
                        // The "00000000\n" marker is prepended only when the file data does not
                        // already start with "00000000", and only for HTTP/1.1.
                        if (System.Text.Encoding.Default.GetString(downBytes).StartsWith("00000000"))
                        {
                            outBytes = new byte[0];
                        }
                        else
                        {
                            outBytes = new byte[fHeader.Length];
                            System.Array.Copy(fHeader, outBytes, fHeader.Length);
                        }

                    }
                    else if (http11)
                    {
                        // From the second chunk on, xSend begins with CRLF, which closes the
                        // previous chunk's data as chunked encoding requires.
                        xSend = new byte[chunkTail.Length];
                        System.Array.Copy(chunkTail, xSend, chunkTail.Length);
                    }
                    outBytes = GrowArray(outBytes,rLen);
                    // Read bytes go into the last rLen slots of the array GrowArray returns,
                    // placing them after any marker.
                    System.Array.Copy(downBytes, 0, outBytes, outBytes.Length - rLen, rLen);
                    int oLen = outBytes.Length;
                    if (http11)
                    {
                        // The chunk size counts the marker plus data; for example, 9 + 32458 =
                        // 32467 is written in lowercase hex via getPaddedHex. HTTP/1.0 writes raw
                        // bytes with no size line.
                        chunkHeader = System.Text.Encoding.Default.GetBytes(getPaddedHex(oLen).ToLower() + "\r\n");
                        xSend = GrowArray(xSend, chunkHeader.Length);
                        System.Array.Copy(chunkHeader, 0, xSend, xSend.Length - chunkHeader.Length, chunkHeader.Length);
                    }
                    xSend = GrowArray(xSend, outBytes.Length);
                    System.Array.Copy(outBytes, 0, xSend, xSend.Length - outBytes.Length, outBytes.Length);



                    chunkme = false;
                    // Each chunk is sent as soon as it is built, and xSend is cleared so the next
                    // iteration starts fresh.
                    l_handler.Send(xSend, xSend.Length, System.Net.Sockets.SocketFlags.None);
                    xSend = new byte[0];
                }
                fs.Flush();
                fs.Close();
                fs.Dispose();
                fs = null;
                if (http11)
                {
                    // xTail closes the last chunk's data with CRLF and adds the zero-length
                    // terminating chunk. In HTTP/1.0 the final Send is of an empty buffer.
                    xSend = GrowArray(xSend, xTail.Length);
                    System.Array.Copy(xTail, 0, xSend, xSend.Length - xTail.Length, xTail.Length);
                }
                l_handler.Send(xSend, xSend.Length, System.Net.Sockets.SocketFlags.None);
                // The socket is shut down and closed only on success. The catch blocks release
                // just the file.
                l_handler.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                l_handler.Close();
            }
            catch (System.Net.Sockets.SocketException)
            {
                // ignore socket timeout or any other socket exceptions
                if (fs != null)
                {
                    // Socket errors such as the send timeout are treated as a client going away
                    // and are not logged.
                    fs.Flush();
                    fs.Close();
                    fs.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Other errors, such as a read failure, are logged with the "Stream:" prefix
                // before the file is released.
                WiRNSMain.DebugLogger.Log("Stream: " + ex.Message);
                if (fs != null)
                {
                    fs.Flush();
                    fs.Close();
                    fs.Dispose();
                }
            }
            outBytes = new byte[0];
            xSend = new byte[0];
        }/// End SendFile()

        /// <summary>
        /// Packages and sends a Guide file according to our Protocol
        /// Replay Guide Attached File
        /// Sent from Guide Server to Replay
        /// </summary>
        /// <param name="FileName">Guide file to send</param>
        /// <param name="guideFileTime">timestamp</param>
        /// <param name="l_handler">Socket to send on</param>
        /// <param name="http11">true to send an HTTP/1.1 chunked response</param>
        private void SendChunkFile(string FileName, long guideFileTime, System.Net.Sockets.Socket l_handler, bool http11)
        {
            string cHeader = "";
            string xSend = "";
            System.IO.FileStream fs = null;
            try
            {
                long bytesSent = 0;
                bool lastChunk = false;
                bool firstChunk = true;

                // Every chunk body, including the preamble on the first one, is limited to 32467
                // characters.
                byte[] downBytes = new byte[32467];

                // The buffer starts with the HTTP/1.1 header, or the HTTP/1.0 one when http11 is
                // false, and the first chunk is appended to it.
                xSend = WiRNSMain.HTTP11HeaderXUA.Replace("X-Host-Addr: " + WiRNSMain.config.wirnsip + "\r\n", "X-Host-Addr: " + WiRNSMain.config.wirnsip + "\r\n");
                if (!http11)
                    xSend = WiRNSMain.HTTP10HeaderXUA.Replace("X-Host-Addr: " + WiRNSMain.config.wirnsip + "\r\n", "X-Host-Addr: " + WiRNSMain.config.wirnsip + "\r\n");
                

                fs = new System.IO.FileStream(FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                // The preamble holds the marker line, the timestamp as both file names, the file's
                // byte length, and the start marker. It is counted once in cLen and used for the
                // first chunk only.
                cHeader = "00000000\n";
                cHeader += "guide_file_name=" + guideFileTime + "\n";
                cHeader += "RemoteFileName=" + guideFileTime + "\n";
                cHeader += "FileLength=" + fs.Length + "\n";
                cHeader += "#####ATTACHED_FILE_START#####";

                int cLen = cHeader.Length;
                l_handler.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout, 5000);
                while (true)
                {
                    int readSizeRequest = downBytes.Length;
                    // While at least 32467 - cLen bytes remain, reads are shortened by cLen, so
                    // every full chunk holds 32467 - cLen data bytes.
                    if ((fs.Length - bytesSent) >= (32467 - cLen))
                    {
                        readSizeRequest -= cLen;
                    }
                    int rLen = fs.Read(downBytes, 0, readSizeRequest);
                    bytesSent += (long)rLen;
                    if (rLen <= 0)
                    {
                        break;
                    }
                    // A short read marks the final chunk, letting the end marker ride in the same
                    // chunk. If the file fills its last chunk exactly, the next read returns 0 and
                    // lastChunk stays false.
                    if (rLen < (32467 - cLen))
                    {
                        lastChunk = true;
                    }

                    // Chunks after the first drop the preamble and start with CRLF to end the
                    // previous chunk's data.
                    if (!firstChunk)
                    {
                        xSend += "\r\n";
                        cHeader = "";
                    }
                    byte[] added = new byte[rLen];
                    System.Array.Copy(downBytes, added, rLen);
                    // Code page 28591 (ISO-8859-1) maps each byte to one char and back, so binary
                    // data survives the string round trip and xSend.Length equals the byte count
                    // passed to Send.
                    cHeader += System.Text.Encoding.GetEncoding(28591).GetString(added);
                    int cp1Len = cHeader.Length;
                    if (lastChunk)
                    {
                        // 27 is the length of "#####ATTACHED_FILE_END#####", which is appended to
                        // this same chunk below, so the declared size covers it.
                        cp1Len += 27;
                    }
                    if (http11)
                    {
                        xSend += getPaddedHex(cp1Len).ToLower() + "\r\n";
                    }
                    xSend += cHeader;
                    firstChunk = false;
                    // Non-final chunks are sent immediately. The final chunk stays in xSend so the
                    // end marker and terminator go out in the same Send.
                    if (!lastChunk)
                    {
                        l_handler.Send(System.Text.Encoding.GetEncoding(28591).GetBytes(xSend), xSend.Length, System.Net.Sockets.SocketFlags.None);
                        xSend = "";
                    }
                }
                fs.Flush();
                fs.Close();
                fs.Dispose();
                // When the loop ended on a zero read, the end marker is sent as its own chunk,
                // with a leading CRLF closing the previous data.
                if (!lastChunk)
                {
                    cHeader = "#####ATTACHED_FILE_END#####";
                    if (http11)
                    {
                        xSend = "\r\n" + getPaddedHex(cHeader.Length).ToLower() + "\r\n";
                        xSend = xSend + cHeader + "\r\n0\r\n\r\n";
                    }
                    else
                    {
                        xSend += cHeader;
                    }

                }
                else
                {
                    cHeader = "#####ATTACHED_FILE_END#####";
                    if (http11)
                    {
                        // A 1,000-byte file fits one chunk: preamble, data and end marker are
                        // declared as cLen + 1000 + 27 and sent in one call, followed by the zero
                        // chunk.
                        xSend = xSend + cHeader + "\r\n0\r\n\r\n";
                    }
                    else
                    {
                        xSend += cHeader;
                    }
                }
                // Socket and file errors are handled as in SendFile: socket errors are silent,
                // other errors are logged with "SendChunkFile:", and only the file stream is
                // closed.
                l_handler.Send(System.Text.Encoding.GetEncoding(28591).GetBytes(xSend), xSend.Length, System.Net.Sockets.SocketFlags.None);
                l_handler.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                l_handler.Close();
            }
            catch (System.Net.Sockets.SocketException)
            {
                // ignore socket timeout or any other socket exceptions
                if (fs != null)
                    fs.Close();
            }
            catch (Exception ex)
            {
                WiRNSMain.DebugLogger.Log("SendChunkFile: " + ex.Message);
                if (fs != null)
                    fs.Close();
            }
            cHeader = "";
            xSend = "";
        }/// End SendChunkFile()
    }/// End ServerManagement Plugin: Class
}
