/*
 * Reads the IVS settings stored as strings under the LocalMachine WiRNS configuration key, then
 * either applies a submitted form back to that key and the shared WiRNSMain.config, or builds the
 * HTML form that shows the current values. When form data arrives, every checkbox-backed setting
 * is first reset to false, and then each submitted name=value pair sets its own registry entry
 * and, for some, the live configuration. After the loop the live configuration is saved and
 * replaced by a new Configuration instance, and a short refresh page leads back to the form. With
 * no form data, each form row is filled from the values read at the top of the method.
 */
using System;
using System.Data;
using System.Web;
using Microsoft.Win32;

namespace WiRNS {
    public partial class ServerManagementPlugin {

        #region Internal Functions

        /// <summary>
        /// Passing null for requestValues renders the form; any other value is parsed as an
        /// ampersand-joined query of name=value pairs. configServer only controls whether each row
        /// carries a help icon.
        /// </summary>
        private string UpdateIVSConfiguration(string requestValues, bool configServer) {

            // The key is opened writable because the submit branch writes back through this same
            // handle.
            RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
            Boolean preferIVSProvider = Convert.ToBoolean((String)key.GetValue("PreferIVSProvider", "false"));
            Boolean replacePoopURLs = Convert.ToBoolean((String)key.GetValue("ur", "false".ToLower()));
            Boolean poopHDTVflag = Convert.ToBoolean((String)key.GetValue("poopHDTVflag", "false".ToLower()));
            Boolean addISN = Convert.ToBoolean((String)key.GetValue("AddISN", "true"));
            Boolean isAutoReceive = Convert.ToBoolean((String)key.GetValue("IVSAutoReceive", "false"));
            // Defaults apply only when a value is absent; a stored string that is not a valid
            // number or boolean makes the Convert call throw.
            int maxReceive = Convert.ToInt32((String)key.GetValue("MaxReceives", "3"));
            String IVSCategory = (String)key.GetValue("IVSCategory", "Uncategorized");
            Boolean showSendProtection = Convert.ToBoolean((String)key.GetValue("ShowSendProtection", "true"));
            Boolean vacationMode = Convert.ToBoolean((String)key.GetValue("VacationMode", "false"));
            int IVSTrackerFrequency = Convert.ToInt32((String)key.GetValue("IVSTrackerFrequency", "60"));
            // Stored in bytes per second, not Kbps. SetValue with a long writes a string value,
            // which is what this (String) cast expects.
            long throttleRate = Convert.ToInt64((String)key.GetValue("IVSThrottleRate", "0"));
            Boolean doVoopliUpdate = Convert.ToBoolean((String)key.GetValue("doVoopliUpdate", "false".ToLower()));
            // Upper bound in Kbps for both the submitted rate and the slider range.
            int throttleMax = 2048;	// 2M

            String IVSCategoryDescription = "";
            // REPLACE_ME is swapped for each row's description, so each row gets its own tooltip
            // from this one template.
            String guideLink = @"<IMG BORDER=""0"" SRC=""/img/guideimage/?color=help&type=questionmark"" TITLE=""REPLACE_ME"">";
            if (configServer) {
                guideLink = "";
            }

            if (requestValues != null) {

                // Unchecked HTML checkboxes are left out of a POST, so these settings are reset to
                // false first and turned back on only when their pair is present.
                // PreferIVSProvider, MaxReceives, IVSCategory and IVSMagic are not reset and keep
                // their old values when absent.
                key.SetValue("AddISN", "false".ToLower());
                key.SetValue("IVSAutoReceive", "false".ToLower());
                key.SetValue("ur", "false".ToLower());
                key.SetValue("poopHDTVflag", "false".ToLower());
                key.SetValue("ShowSendProtection", "false".ToLower());
                key.SetValue("IVSTracker", "false".ToLower());
                key.SetValue("VacationMode", "false".ToLower());
                key.SetValue("IVSThrottleRate", "0");
                key.SetValue("doVoopliUpdate", "false".ToLower());
                WiRNSMain.config.IVSTracker = false;

                // Each pair is split on '='. Every case that reads temp[1] needs a pair that
                // contains '='.
                for (int i = 0; requestValues.Split('&').Length > i; i++) {
                    string[] temp = requestValues.Split('&')[i].Split('=');

                    // Matching is case-sensitive. Unknown names are ignored, including the submit
                    // button's "UPDATE", which does not match "update".
                    switch (temp[0]) {
                        case "preferIVSProvider":
                            key.SetValue("PreferIVSProvider", temp[1].ToLower());
                            break;
                        case "poopHDTVflag":
                            // For pure checkboxes, the presence of the pair alone means checked,
                            // so the submitted value is ignored.
                            key.SetValue("poopHDTVflag", "true".ToLower());
                            break;
                        case "IVSTracker":
                            key.SetValue("IVSTracker", "true".ToLower());
                            WiRNSMain.config.IVSTracker = true;
                            break;
                        case "IVSAutoReceive":
                            key.SetValue("IVSAutoReceive", temp[1].ToLower());
                            break;
                        case "MaxReceives":
                            key.SetValue("MaxReceives", temp[1].ToLower());
                            break;
                        case "IVSCategory":
                            // Form values arrive URL-encoded, so the category is decoded before it
                            // is stored and placed in the live configuration.
                            key.SetValue("IVSCategory", HttpUtility.UrlDecode(temp[1]));
                            WiRNSMain.config.IVSCategory = HttpUtility.UrlDecode(temp[1]);
                            break;
                        case "addisn":
                            key.SetValue("AddISN", temp[1].ToLower());
                            break;
                        case "TrackerInterval":
                            key.SetValue("IVSTrackerFrequency", temp[1].ToLower());
                            break;
                        case "IVSm":
                            key.SetValue("IVSMagic", HttpUtility.UrlDecode(temp[1]));
                            // The decoded IP:Port is copied into the live configuration here, so a
                            // later showSendProtection pair in the same request checks this new
                            // address.
                            WiRNSMain.config.ivsmIPPort = HttpUtility.UrlDecode(temp[1]);
                            break;
                        case "showSendProtection":
                            // Send protection stays false unless the current IVSMagic value is a
                            // valid IP. If IVSm comes after this pair in the post, the previous
                            // address is the one checked.
                            if (WiRNSMain.IsValidIP(WiRNSMain.config.ivsmIPPort)) {
                                key.SetValue("ShowSendProtection", "true".ToLower());
                            }
                            break;
                        case "uR":
                            key.SetValue("ur", temp[1].ToLower());
                            // Update runs each time a uR pair is handled, after the new ur value
                            // has been written.
                            Update();
                            break;
                        case "update":
                            key.SetValue("doVoopliUpdate", "true".ToLower());
                            WiRNSMain.config.doVoopliUpdate = true;
                            break;
                        case "throttleRate":
                            // Example: 100 stays in range and becomes 51200. A value of 3000
                            // exceeds 2048 and becomes 0 (unlimited), and -5 becomes 0. A
                            // non-numeric value throws from Convert.ToInt32.
                            throttleRate = Convert.ToInt32(temp[1]);
                            if (throttleRate < 0) {
                                throttleRate = 0;
                            }
                            if (throttleRate > throttleMax) {	// out of range -> not limited
                                throttleRate = 0;
                            }
                            if (throttleRate != 0) {	// Kbps -> Bytes
                                throttleRate = throttleRate * 512;
                            }

                            // Written once per throttleRate pair. Without one, the reset to "0"
                            // above stands.
                            key.SetValue("IVSThrottleRate", throttleRate);
                            break;
                        case "vacationMode":
                            key.SetValue("VacationMode", temp[1]);
                            break;
                    }
                }
                // Saving first persists the flags set on the live object above. The shared
                // reference is then replaced with a newly constructed Configuration.
                WiRNSMain.config.Save();
                WiRNSMain.config = new Configuration();

                // Refreshes after 2 seconds back to the form, which renders again with the new
                // values.
                return "<META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigureIVS\"></DIV>" +
                           "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">IVS Configuration updated/reloaded.</FONT><BR>";
            }
            else {
                // Reused for every checkbox row and set before each one, so no row inherits the
                // previous row's state.
                String selected = "";

                String displayText = @"<title>WiRNS - Edit IVS Configuration</title></DIV>";
                displayText = displayText + "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
                displayText = displayText + @"<FORM ACTION=""/manage/ConfigureIVS"" METHOD=""POST""><TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2>";

                // The tracker checkbox follows the live configuration, unlike the other
                // checkboxes, which use the registry values read above.
                if (WiRNSMain.config.IVSTracker) {
                    selected = "CHECKED";
                }
                else {
                    selected = "";
                }
                IVSCategoryDescription = "Keeps track of IVS sends/receives.";
                displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">" + guideLink.Replace("REPLACE_ME", IVSCategoryDescription) + @"Enable IVSTracker:</FONT></TD><TD><INPUT TYPE=""CHECKBOX"" NAME=""IVSTracker"" " + selected + @" VALUE=""TRUE""></TD></TR>";

                IVSCategoryDescription = "How often IVSTracker data is updated on the IVSTracker page.";
                displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">" + guideLink.Replace("REPLACE_ME", IVSCategoryDescription) + @"IVSTracker Frequency (Seconds):</FONT></TD><TD><INPUT TYPE=""TEXT"" NAME=""TrackerInterval"" VALUE=""" + IVSTrackerFrequency + @"""></TD></TR>";

                IVSCategoryDescription = "This is a KB limit on a per-show transfer.  Zero = not limited.";
                displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">" + guideLink.Replace("REPLACE_ME", IVSCategoryDescription) + @"IVS Transfer Speed:</FONT></TD>";
                displayText = displayText + "<TD>";
                // The slider script finds this input by its name through s_name below, and
                // 's_form' : 0 points it at the first form on the page.
                displayText = displayText + "<input name=\"throttleRate\" id=\"throttleRate\" type=\"Text\" size=\"3\">\n";
                displayText = displayText + "<script language=\"JavaScript\">\n";
                displayText = displayText + "\tvar A_TPL = {\n";
                displayText = displayText + "\t\t'b_vertical' : false,\n";
                displayText = displayText + "\t\t'b_watch': true,\n";
                displayText = displayText + "\t\t'n_controlWidth': 150,\n";
                displayText = displayText + "\t\t'n_controlHeight': 16,\n";
                displayText = displayText + "\t\t'n_sliderWidth': 16,\n";
                displayText = displayText + "\t\t'n_sliderHeight': 15,\n";
                displayText = displayText + "\t\t'n_pathLeft' : 1,\n";
                displayText = displayText + "\t\t'n_pathTop' : 1,\n";
                displayText = displayText + "\t\t'n_pathLength' : 133,\n";
                displayText = displayText + "\t\t's_imgControl': '/images/?name=blueh_bg.gif',\n";
                displayText = displayText + "\t\t's_imgSlider': '/images/?name=blueh_sl.gif',\n";
                displayText = displayText + "\t\t'n_zIndex': 1\n";
                displayText = displayText + "\t}\n";

                displayText = displayText + "\tvar A_INIT1 = {\n";
                displayText = displayText + "\t\t's_form' : 0,\n";
                displayText = displayText + "\t\t's_name': 'throttleRate',\n";
                displayText = displayText + "\t\t'n_minValue' : 0,\n";
                displayText = displayText + "\t\t'n_maxValue' : " + throttleMax + ",\n";
                // Reverses the Kbps-to-bytes conversion from the submit branch so the slider shows
                // Kbps. Example: a stored 51200 is shown as 100.
                if (throttleRate != 0) {	// kbps
                    throttleRate = throttleRate / 512;
                }
                displayText = displayText + "\t\t'n_value' : " + throttleRate + ",\n";
                displayText = displayText + "\t\t'n_step' : 2\n";
                displayText = displayText + "\t}\n";
                displayText = displayText + "\tnew slider(A_INIT1, A_TPL);\n";
                displayText = displayText + "</script>\n";

                if (addISN) {
                    selected = "CHECKED";
                }
                else {
                    selected = "";
                }
                IVSCategoryDescription = "Adds ISNs to the WiRNS database during a send/lookup.";
                displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">" + guideLink.Replace("REPLACE_ME", IVSCategoryDescription) + @"Always save recipient ISNs:</FONT></TD><TD><INPUT TYPE=""CHECKBOX"" NAME=""addisn"" " + selected + @" VALUE=""TRUE""></TD></TR>";

                if (isAutoReceive) {
                    selected = "CHECKED";
                }
                else {
                    selected = "";
                }
                IVSCategoryDescription = "Auto-accept and receive IVS shows sent to WiRNS or Replays.";
                displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">" + guideLink.Replace("REPLACE_ME", IVSCategoryDescription) + @"Auto-accept IVS sends:</FONT></TD><TD><INPUT TYPE=""CHECKBOX"" NAME=""IVSAutoReceive"" " + selected + @" VALUE=""TRUE""></TD></TR>";

                // Only 1 through 6 are offered. The closing select tag is part of this string.
                String maxReceiveSelect = "<option value=\"1\">1</option>" +
                                                              "<option value=\"2\">2</option>" +
                                                              "<option value=\"3\">3</option>" +
                                                              "<option value=\"4\">4</option>" +
                                                              "<option value=\"5\">5</option>" +
                                                              "<option value=\"6\">6</option>" +
                                                          "</select>";
                IVSCategoryDescription = "Maximum number of concurrent IVS Receives.";
                displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">" + guideLink.Replace("REPLACE_ME", IVSCategoryDescription) + @"Maximum Receive Count:</TD><TD><SELECT NAME=""MaxReceives"">";
                // Rewrites the matching option to be selected. If maxReceive is outside 1–6,
                // nothing matches and the browser shows its first option.
                displayText = displayText + maxReceiveSelect.Replace("option value=\"" + maxReceive + "\"", "option SELECTED=\"selected\" VALUE=\"" + maxReceive + "\"") + "</TD>";

                IVSCategoryDescription = "Category to store IVS received shows";
                // Attribute-encoded so quotes or angle brackets in the category cannot break out
                // of the VALUE attribute.
                displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">" + guideLink.Replace("REPLACE_ME", IVSCategoryDescription) + @"IVS Category:</FONT></TD><TD><INPUT TYPE=""TEXT"" NAME=""IVSCategory"" VALUE=""" + HttpUtility.HtmlAttributeEncode(WiRNSMain.config.IVSCategory) + @"""></TD></TR>";


                if (poopHDTVflag) {
                    selected = "CHECKED";
                }
                else {
                    selected = "";
                }
                // This row has no help icon even when icons are enabled.
                displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">Expose HDTV Flag (if enabled) to Poopli:</FONT></TD><TD><INPUT TYPE=""CHECKBOX"" NAME=""poopHDTVflag"" " + selected + @" VALUE=""TRUE""></TD></TR>";

                // The live configuration value is shown here, not a fresh registry read. It is
                // encoded the same way as the category.
                displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">IVSMagic (IP:Port):</FONT></TD><TD><INPUT TYPE=""TEXT"" NAME=""IVSm"" VALUE=""" + HttpUtility.HtmlAttributeEncode(WiRNSMain.config.ivsmIPPort) + @"""></TD></TR>";

                // When this is false, these three checkboxes are not rendered. Submitting the form
                // then leaves their settings at the false written by the reset.
                if (WiRNSMain.doIVS) {

                    if (showSendProtection) {
                        selected = "CHECKED";
                    }
                    else {
                        selected = "";
                    }
                    // Checking this box takes effect on submit only if IVSMagic holds a valid IP.
                    displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">Show Send Protection:<br>(Local shows only)</FONT></TD><TD><INPUT TYPE=""CHECKBOX"" NAME=""showSendProtection"" " + selected + @" VALUE=""TRUE""></TD></TR>";

                    if (replacePoopURLs) {
                        selected = "CHECKED";
                    }
                    else {
                        selected = "";
                    }
                    IVSCategoryDescription = "Publishes local ISN for IVS sends from WiRNS.";
                    displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">" + guideLink.Replace("REPLACE_ME", IVSCategoryDescription) + @"Update RDDNS with local ISN:</FONT></TD><TD><INPUT TYPE=""CHECKBOX"" NAME=""uR"" " + selected + @" VALUE=""TRUE""></TD></TR>";

                    if (doVoopliUpdate) {
                        selected = "CHECKED";
                    }
                    else {
                        selected = "";
                    }
                    IVSCategoryDescription = "Automatically update Poopli with IVS progress.";
                    displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">" + guideLink.Replace("REPLACE_ME", IVSCategoryDescription) + @"Update Poopli with IVS progress:</FONT></TD><TD><INPUT TYPE=""CHECKBOX"" NAME=""update"" " + selected + @" VALUE=""TRUE""></TD></TR>";
                }

                // Always rendered, so vacation mode follows the checkbox on every submit. Its
                // submitted value is stored as sent, without lowercasing.
                if (vacationMode) {
                    selected = "CHECKED";
                }
                else {
                    selected = "";
                }
                IVSCategoryDescription = "Updates Poopli with a vacation message for each Replay.";
                displayText = displayText + @"<TR><TD><FONT FACE=""Verdana"" SIZE=""2"">" + guideLink.Replace("REPLACE_ME", IVSCategoryDescription) + @"Show sharing vacation message:</FONT></TD><TD><INPUT TYPE=""CHECKBOX"" NAME=""vacationMode"" " + selected + @" VALUE=""TRUE""></TD></TR>";

                // The button's "UPDATE" pair is posted with the form but matches no case in the
                // submit branch.
                displayText = displayText + @"<TR><TD COLSPAN=""2"" ALIGN=""CENTER""><INPUT TYPE=""SUBMIT"" NAME=""UPDATE"" VALUE=""UPDATE""></TD></TR></TABLE></FORM>";

                return displayText;
            }
        }

        #endregion
    }
}
