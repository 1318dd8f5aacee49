/*
 * Maps single-bit day values to weekday names, and reads or writes proxy settings kept as strings
 * under one HKLM registry key. Proxy handling has two paths: with no request body it reads the
 * stored values and renders them into an HTML POST form; with a body it writes the submitted
 * fields to the registry and returns a short confirmation. WiRNSMain.SetWebProxy is called only
 * after the submitted fields have been written.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;

namespace WiRNS
{
	public partial class ServerManagementPlugin
	{
		/// <summary>
		/// Each weekday is one bit, from 1 for Sunday up to 64 for Saturday, and 127 (all seven
		/// bits) gives "Daily"; any other value, such as 3 for Sunday plus Monday, or 0, returns an
		/// empty string.
		/// </summary>
		private string GetDayz(int days)
		{
			if(days == 1){
				return "Sunday";
			}
			if(days == 2){
				return "Monday";
			}
			if(days == 4){
				return "Tuesday";
			}
			if(days == 8){
				return "Wednesday";
			}
			if(days == 16){
				return "Thursday";
			}
			if(days == 32){
				return "Friday";
			}
			if(days == 64){
				return "Saturday";
			}
			if(days == 127){
				return "Daily";
			}
			return "";
		}
		/// <summary>
		/// A null requestValues selects the form-rendering path, and a non-null one is read as a
		/// form-encoded POST body.
		/// </summary>
		private string UpdateProxyConfiguration(string requestValues)
		{
			RegistryKey regProxy;
			bool useWebProxy;
			bool useWinProxy;
			string proxyHost;
			string proxyPort;
			string proxyUser;
			string proxyPassword;
			string proxyDomain;
			string formPart;
			string toolTip;
			string response;
			
			regProxy = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\WebProxy", true);
			
			// Stored flags are the strings "true" or "false"; the defaults apply only when a value
			// name is absent from the key.
			useWebProxy = Convert.ToBoolean((string)regProxy.GetValue("UseProxy", "false"));
			useWinProxy = Convert.ToBoolean((string)regProxy.GetValue("winProxy", "false"));
			proxyHost = (string)regProxy.GetValue("ProxyHost", "");
			proxyPort = (string)regProxy.GetValue("ProxyPort", "8080");
			proxyUser = (string)regProxy.GetValue("ProxyUser", "");
			proxyPassword = (string)regProxy.GetValue("ProxyPassword", "");
			proxyDomain = (string)regProxy.GetValue("ProxyDomain", "");

			if(requestValues != null){ //Set values in the system and don't print a form.
				// Both flags are reset first because browsers send nothing for an unchecked
				// checkbox, so only the presence of its name sets it back to true; for example
				// "ProxyHost=x&UPDATE=UPDATE" leaves both flags false.
				regProxy.SetValue("UseProxy", "false".ToLower());
				regProxy.SetValue("winProxy", "false".ToLower());

				string [] newValues;
				// Each pair is split on '=', and the first part picks the registry value; names
				// that are not matched, such as the UPDATE button, fall to default and are
				// ignored.
				foreach(string newValue in requestValues.Split('&')){
					newValues = newValue.Split('=');
					switch(newValues[0]){
						case "UseProxy":
							// The submitted checkbox value is not read, so any value counts as
							// checked.
							regProxy.SetValue("UseProxy", "true".ToLower());
							break;
						case "winProxy":
							regProxy.SetValue("winProxy", "true".ToLower());
							break;
						case "ProxyHost":
							// UrlDecode turns '+' into a space and %xx escapes into characters
							// before the text is stored, so the registry holds the plain text.
							regProxy.SetValue("ProxyHost", HttpUtility.UrlDecode(newValues[1]));
							break;
						case "ProxyPort":
							regProxy.SetValue("ProxyPort", HttpUtility.UrlDecode(newValues[1]));
							break;
						case "ProxyUser":
							regProxy.SetValue("ProxyUser", HttpUtility.UrlDecode(newValues[1]));
							break;
						case "ProxyPassword":
							regProxy.SetValue("ProxyPassword", HttpUtility.UrlDecode(newValues[1]));
							break;
						case "ProxyDomain":
							regProxy.SetValue("ProxyDomain", HttpUtility.UrlDecode(newValues[1]));
							break;
						default:
							break;
					}
				}
				WiRNSMain.SetWebProxy();
				return "</DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Proxy Configuration updated.</FONT>";
			}
			
			// This icon markup is a template, and each row replaces REPLACE_ME with its own
			// tooltip text.
			formPart = "<IMG BORDER=\"0\" SRC=\"/img/guideimage/?color=help&type=questionmark\" TITLE=\"REPLACE_ME\">";
			response = "<title>WiRNS - Edit Proxy Configuration</title></DIV>";

			response += "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
			response += "<FORM ACTION=\"/manage/ConfigureProxy\" METHOD=\"POST\">"; 
			response += "<TABLE BORDER=1 CELLPADDING=3 CELLSPACING=3>";
			{
				{ string p; if(useWebProxy){ p=" CHECKED" ; } else { p=""; } toolTip="Enable these proxy settings.";response += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + formPart.Replace("REPLACE_ME", toolTip) + "Use these proxy settings</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"UseProxy\"" + p + " VALUE=\"TRUE\"></TD></TR>";}
				{ string p; if(useWinProxy){ p=" CHECKED" ; } else { p=""; } toolTip="Don't check/use Windows proxy settings.";response += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + formPart.Replace("REPLACE_ME", toolTip) + "Don't check/use Windows proxy settings.</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"winProxy\"" + p + " VALUE=\"TRUE\"></TD></TR>";}
				// HtmlEncode keeps a stored value that contains quotes or angle brackets from
				// breaking out of the VALUE attribute.
				toolTip="Host name or IP of proxy server.";response += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + formPart.Replace("REPLACE_ME", toolTip) + "Proxy Host</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"ProxyHost\" STYLE=\"width: 200px; \"  VALUE=\"" + HttpUtility.HtmlEncode(proxyHost) + "\"></TD></TR>";
				toolTip="TCP Port the proxy server listens to.";response += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + formPart.Replace("REPLACE_ME", toolTip) + "Proxy Port</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"ProxyPort\" STYLE=\"width: 200px; \"  VALUE=\"" + HttpUtility.HtmlEncode(proxyPort) + "\"></TD></TR>";
				toolTip="Username for the proxy server.";response += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + formPart.Replace("REPLACE_ME", toolTip) + "Proxy Username</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"ProxyUser\" STYLE=\"width: 200px; \"  VALUE=\"" + HttpUtility.HtmlEncode(proxyUser) + "\"></TD></TR>";
				toolTip="Password for the proxy server.";response += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + formPart.Replace("REPLACE_ME", toolTip) + "Proxy Password</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"ProxyPassword\" STYLE=\"width: 200px; \"  VALUE=\"" + HttpUtility.HtmlEncode(proxyPassword) + "\"></TD></TR>";
				toolTip="Authentication domain.";response += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + formPart.Replace("REPLACE_ME", toolTip) + "Proxy Domain</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"ProxyDomain\" STYLE=\"width: 200px; \"  VALUE=\"" + HttpUtility.HtmlEncode(proxyDomain) + "\"></TD></TR>";
				// The submit button also posts UPDATE=UPDATE, which the parsing loop ignores.
				response += "<TR><TD COLSPAN=\"2\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR>";
				response += "</TABLE></FORM>";
			}
			return response;
		}
	}
}
