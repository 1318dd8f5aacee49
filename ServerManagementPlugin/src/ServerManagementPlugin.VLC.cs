/*
 * Shows and saves the plugin's streaming settings, which are kept as strings under two registry
 * keys in HKLM: one holds the DoStreaming and UseVLC flags, and the other holds VLC's output
 * options. A single method does both jobs. With no request body it reads the current values,
 * falling back to built-in defaults, and renders an HTML form whose field names match the registry
 * value names. With a body, it writes the body's name=value pairs into the keys and returns a
 * short page that refreshes back to /manage/ConfigVLC, the same path the form posts to.
 */
using WiRNS;
using System;
using System.Web;
using System.Data;

namespace WiRNS
{
    public partial class ServerManagementPlugin
    {
        /// <summary>
        /// Returns HTML in both branches. Only a null requestValues renders the form. Any other
        /// string, even an empty one, is handled as a submitted form; an empty body still clears
        /// both flags, because its single empty name matches no case.
        /// </summary>
        private string UpdateVLCConfiguration(string requestValues)
        {
            Microsoft.Win32.RegistryKey rkCONFIG = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
            // Missing flags default to "true" and "false". Convert.ToBoolean reads either letter
            // case, and the update branch always writes lowercase.
            bool DoStreaming = Convert.ToBoolean((string)rkCONFIG.GetValue("DoStreaming", "true"));
            bool UseVLC = Convert.ToBoolean((string)rkCONFIG.GetValue("UseVLC", "false"));

            // Opened writable because the update branch writes through this same key. Each
            // GetValue default is what the form shows for a value that has never been saved; a
            // fresh install, for example, shows MMSH on port 1234.
            Microsoft.Win32.RegistryKey rkVLC = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\VLC", true);
            string Access = (string)rkVLC.GetValue("Access", "mmsh");
            string Port = (string)rkVLC.GetValue("Port", "1234");
            string Mux = (string)rkVLC.GetValue("Mux", "mov");
            string vcodec = (string)rkVLC.GetValue("Vcodec", "DIV3");
            string vb = (string)rkVLC.GetValue("Vb", "64");
            string acodec = (string)rkVLC.GetValue("Acodec", "mp3");
            string ab = (string)rkVLC.GetValue("Ab", "32");
            string scale = (string)rkVLC.GetValue("Scale", ".25");
            string channels = (string)rkVLC.GetValue("Channels", "1");

            if (requestValues != null)
            {
                // Both flags are cleared before parsing because a browser leaves unchecked
                // checkboxes out of a form post. A flag comes back on only if its name appears in
                // the body, so a body of "Port=8080&UPDATE=UPDATE" turns streaming and VLC both
                // off and saves port 8080.
                rkCONFIG.SetValue("DoStreaming", "false".ToLower());
                rkCONFIG.SetValue("UseVLC", "false".ToLower());

                foreach (string nvp in requestValues.Split('&'))
                {
                    // split[0] is the field name and split[1] is the text after the first '='.
                    // Values are stored in the registry exactly as received.
                    string[] split = nvp.Split('=');
                    switch (split[0])
                    {
                        // Only the presence of the name matters here; the checkbox's posted value
                        // of TRUE is never read.
                        case "DoStreaming":
                            rkCONFIG.SetValue("DoStreaming", "true".ToLower());
                            break;
                        case "UseVLC":
                            rkCONFIG.SetValue("UseVLC", "true".ToLower());
                            break;
                        case "Access":
                            rkVLC.SetValue("Access", split[1]);
                            break;
                        case "Port":
                            rkVLC.SetValue("Port", split[1]);
                            break;
                        case "Mux":
                            rkVLC.SetValue("Mux", split[1]);
                            break;
                        case "Vcodec":
                            rkVLC.SetValue("Vcodec", split[1]);
                            break;
                        case "Vb":
                            rkVLC.SetValue("Vb", split[1]);
                            break;
                        case "Acodec":
                            rkVLC.SetValue("Acodec", split[1]);
                            break;
                        case "Ab":
                            rkVLC.SetValue("Ab", split[1]);
                            break;
                        case "Scale":
                            rkVLC.SetValue("Scale", split[1]);
                            break;
                        case "Channels":
                            rkVLC.SetValue("Channels", split[1]);
                            break;
                        // Any other name, including the submit button's UPDATE, is ignored without
                        // error.
                        default:
                            break;
                    }
                }
                // The confirmation refreshes to the form after two seconds, so the user then sees
                // the values as they were saved.
                return "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigVLC\"></DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Streaming Configuration updated.</FONT></HTML>";
            }
            else
            {
                // Each row replaces REPLACE_ME with its own help text, which becomes the tooltip
                // of the question-mark image.
                string help = "<IMG BORDER=\"0\" SRC=\"/img/guideimage/?color=help&type=questionmark\" TITLE=\"REPLACE_ME\">";

                string sReturn = "<title>WiRNS - Edit VLC Configuration</title></DIV>";
                sReturn += "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
                sReturn += "<FORM ACTION=\"/manage/ConfigVLC\" METHOD=\"POST\"><TABLE BORDER=1 CELLPADDING=3 CELLSPACING=3>";
                // sChecked is shared by both checkboxes, which is why the UseVLC branch below sets
                // it back to empty when that flag is off.
                string sChecked = "";
                string sDisabled;
                if (DoStreaming == true)
                {
                    sChecked = " CHECKED ";
                }
                sReturn += "<TR><TD>Allow Streaming from ReplayGuide:</TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"DoStreaming\"" + sChecked + " VALUE=\"TRUE\"></TD></TR>";
                if (UseVLC == true)
                {
                    sChecked = " CHECKED ";
                }
                else
                {
                    sChecked = "";
                }
                sDisabled = "";
                // When VLC is not installed, the box is rendered disabled and unchecked, whatever
                // value is stored. Browsers do not submit disabled inputs, so saving the form in
                // that state stores UseVLC as false.
                if (WiRNSMain.VLCInstalled == false)
                {
                    sDisabled = " DISABLED ";
                    sChecked = "";
                }

                sReturn += "<TR><TD>Use VLC for Show Streaming:</TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"UseVLC\"" + sChecked + sDisabled + " VALUE=\"TRUE\"></TD></TR>";
                // Every select below marks its current value by plain text replacement. A stored
                // Access of "http" turns option value="http" into option SELECTED="selected"
                // VALUE="http". If no option matches, nothing is marked and the browser shows the
                // first entry.
                string sOptions = "<option value=\"http\">HTTP</option><option value=\"mmsh\">MMSH</option><option value=\"rtp\">RTP</option><option value=\"udp\">UDP</option></select>";
                string sHelp = "The output method used to stream the show.";
                sReturn += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + help.Replace("REPLACE_ME", sHelp) + "Network Protocol:</FONT></TD><TD><SELECT NAME=\"Access\" STYLE=\"width:110px;\">";
                sReturn += sOptions.Replace("option value=\"" + Access + "\"", "option SELECTED=\"selected\" VALUE=\"" + Access + "\"") + "</TD></TR>";
                sHelp = "The port used to stream the show.";
                // Port is the only free-text field, so it is HTML-encoded to keep the stored value
                // from breaking out of the VALUE attribute.
                sReturn += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + help.Replace("REPLACE_ME", sHelp) + "Port:</FONT></TD><TD><INPUT TYPE=\"text\" NAME=\"Port\" STYLE=\"width:110px;\" VALUE=\"" + HttpUtility.HtmlEncode(Port) + "\"></TD></TR>";
                sOptions = "<option value=\"ts\">MPEG TS</option><option value=\"ps\">MPEG PS</option><option value=\"mpeg1\">MPEG 1</option><option value=\"ogg\">Ogg</option><option value=\"asf\">ASF</option><option value=\"mp4\">MP4</option><option value=\"mov\">MOV</option><option value=\"wav\">WAV</option><option value=\"raw\">Raw</option></select>";
                sHelp = "The multiplexing protocol used to contain the encoded video stream.";
                sReturn += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + help.Replace("REPLACE_ME", sHelp) + "Multiplexer:</FONT></TD><TD><SELECT NAME=\"Mux\" STYLE=\"width:110px;\">";
                // The default Mux of "mov" is in this list, so a fresh install shows MOV selected.
                sReturn += sOptions.Replace("option value=\"" + Mux + "\"", "option SELECTED=\"selected\" VALUE=\"" + Mux + "\"") + "</TD></TR>";
                sOptions = "<option value=\"mp1v\">MPEG-1</option><option value=\"mp2v\">MPEG-2</option><option value=\"mp4v\">MPEG-4</option><option value=\"DIV1\">DivX 1</option><option value=\"DIV2\">DivX 2</option><option value=\"DIV3\">DivX 3</option><option value=\"WMV1\">WMV 1</option><option value=\"WMV2\">WMV 2</option><option value=\"MJPG\">MJPG</option><option value=\"H263\">H263</option><option value=\"h264\">h264</option></select>";
                sHelp = "The codec used to encode the video stream.";
                sReturn += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + help.Replace("REPLACE_ME", sHelp) + "Video Codec:</FONT></TD><TD><SELECT NAME=\"Vcodec\" STYLE=\"width:110px;\">";
                // The match is case-sensitive. The default "DIV3" selects DivX 3, but a stored
                // "div3" would match nothing and the list would show MPEG-1.
                sReturn += sOptions.Replace("option value=\"" + vcodec + "\"", "option SELECTED=\"selected\" VALUE=\"" + vcodec + "\"") + "</TD></TR>";
                sOptions = "<option value=\"3072\">3072</option><option value=\"2048\">2048</option><option value=\"1024\">1024</option><option value=\"768\">768</option><option value=\"512\">512</option><option value=\"384\">384</option><option value=\"256\">256</option><option value=\"192\">192</option><option value=\"128\">128</option><option value=\"96\">96</option><option value=\"64\">64</option><option value=\"32\">32</option><option value=\"16\">16</option></select>";
                sHelp = "The bitrate used to encode the video stream.";
                sReturn += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + help.Replace("REPLACE_ME", sHelp) + "Video Bitrate(kb/s):</FONT></TD><TD><SELECT NAME=\"Vb\" STYLE=\"width:110px;\">";
                // The default Vb of "64" is one of these options, so a fresh install shows 64
                // selected.
                sReturn += sOptions.Replace("option value=\"" + vb + "\"", "option SELECTED=\"selected\" VALUE=\"" + vb + "\"") + "</TD></TR>";
                sOptions = "<option value=\".25\">.25</option></option><option value=\".5\">.5</option><option value=\".75\">.75</option><option value=\"1\">1</option><option value=\"1.25\">1.25</option><option value=\"1.5\">1.5</option><option value=\"1.75\">1.75</option><option value=\"2\">2</option></select>";
                sHelp = "Scale the video by the factor selected.";
                sReturn += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + help.Replace("REPLACE_ME", sHelp) + "Video Scaling:</FONT></TD><TD><SELECT NAME=\"Scale\" STYLE=\"width:110px;\">";
                // Including the closing quote in the search text keeps partial matches out. A
                // stored scale of "1" matches option value="1" and not option value="1.25".
                sReturn += sOptions.Replace("option value=\"" + scale + "\"", "option SELECTED=\"selected\" VALUE=\"" + scale + "\"") + "</TD></TR>";
                sOptions = "<option value=\"mpga\">MPEG</option><option value=\"mp2a\">MPEG-2</option><option value=\"mp3\">MP3</option><option value=\"mp4a\">MP4</option><option value=\"a52\">Dolby Digital</option><option value=\"vorb\">Vorbis</option><option value=\"fl32\">FLAC</option><option value=\"spx\">Speex</option></select>";
                sHelp = "The codec used to encode the audio stream.";
                sReturn += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + help.Replace("REPLACE_ME", sHelp) + "Audio Codec:</FONT></TD><TD><SELECT NAME=\"Acodec\" STYLE=\"width:110px;\">";
                sReturn += sOptions.Replace("option value=\"" + acodec + "\"", "option SELECTED=\"selected\" VALUE=\"" + acodec + "\"") + "</TD></TR>";
                sOptions = "<option value=\"512\">512</option></option><option value=\"256\">256</option><option value=\"192\">192</option><option value=\"128\">128</option><option value=\"96\">96</option><option value=\"64\">64</option><option value=\"32\">32</option><option value=\"16\">16</option></select>";
                sHelp = "The bitrate used to encode the audio stream.";
                sReturn += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + help.Replace("REPLACE_ME", sHelp) + "Audio Bitrate(kb/s):</FONT></TD><TD><SELECT NAME=\"Ab\" STYLE=\"width:110px;\">";
                // The default Ab of "32" matches the option "32" here.
                sReturn += sOptions.Replace("option value=\"" + ab + "\"", "option SELECTED=\"selected\" VALUE=\"" + ab + "\"") + "</TD></TR>";
                sOptions = "<option value=\"1\">1</option></option><option value=\"2\">2</option><option value=\"4\">4</option><option value=\"6\">6</option></select>";
                sHelp = "The number of audio channels.";
                sReturn += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + help.Replace("REPLACE_ME", sHelp) + "Audio Channels:</FONT></TD><TD><SELECT NAME=\"Channels\" STYLE=\"width:110px;\">";
                // The channel count is stored as text like every other value, so "1" is matched as
                // a string, not as a number.
                sReturn += sOptions.Replace("option value=\"" + channels + "\"", "option SELECTED=\"selected\" VALUE=\"" + channels + "\"") + "</TD></TR>";
                // The submit button's own name=value pair is posted with the fields and falls into
                // the default case of the update branch.
                sReturn += "\n<TR><TD COLSPAN=\"2\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR>";
                // The table and the form are both closed only here, after the last row.
                sReturn += "\n<TR><TD COLSPAN=\"2\" ALIGN=\"CENTER\">Visit <A TITLE=\"Information on VLC Features\" HREF=\"http://www.videolan.org/streaming/features.html\" target=\"_blank\">VideoLAN Features</A> for valid Option combinations.</TD></TR></TABLE></FORM>";
                return sReturn;
            }
        }
    }
}
