/*
 * Serves the PPV configuration page from the ppv and lineups tables. With no request values it
 * builds an HTML listing of stored ppv rows with per-row delete links, plus a form whose provider
 * choices come from lineups. With values it parses the ampersand-separated pairs and either
 * deletes the named driver's row or replaces it with the submitted provider and timezone. Each
 * path opens its own connection and closes it before returning.
 */
using System;
using System.Net.Sockets;
using System.Data;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Text;
using System.Web;

using Finisar.SQLite;

namespace WiRNS
{
	public partial class ServerManagementPlugin
	{

		private string UpdatePPVConfiguration(string requestValues){
			string driver="";
			string provider="";
			string timezone="";
			string options="\n<OPTION VALUE=\"\">None\n";
			string response=null;
			SQLiteConnection cnn;
			SQLiteCommand command;
			IDataReader reader;

			if(requestValues!=null){
				string[] args;

				foreach(string request in requestValues.Split('&')){
				
					args = request.Split('=');
					
					// Keys are handled in the order they appear, so a delete only sees a driver
					// that came earlier in the string, as in the generated links
					// "driver=...&delete=true".
					switch(args[0]){
					case "delete":
						
						// Deletes the row for the driver parsed so far (empty if none) and returns
						// at once, skipping the insert below.
						cnn = WiRNSMain.OpenDatabase();
						command = cnn.CreateCommand();
						command.CommandText = "DELETE FROM ppv WHERE driver='" + (driver ?? "").Replace("'", "''") + "'";
						command.ExecuteNonQuery();
						cnn.Close();
						
						return "</DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">PPV Driver Deleted.</FONT>";
					case "driver":
						driver = HttpUtility.UrlDecode(args[1]);
						break;
					case "provider":
						// Provider arrives hex-encoded because the form's option values are built
						// with EncodeHex further down.
						provider = WiRNSMain.DecodeHex(args[1]);
						break;
					case "timezone":
						timezone = HttpUtility.UrlDecode(args[1]);
						break;
					}
				
				}
				
				cnn = WiRNSMain.OpenDatabase();
				
				command = cnn.CreateCommand();
				// Deleting before inserting keeps at most one row per driver, so resubmitting
				// replaces rather than duplicates.
				command.CommandText = "DELETE FROM ppv WHERE driver='" + (driver ?? "").Replace("'", "''") + "'";
				command.ExecuteNonQuery();
						
				// Single quotes are doubled so each value stays inside its SQL string literal,
				// e.g. O'Hare becomes O''Hare.
				command.CommandText = "INSERT INTO ppv VALUES('" + (driver ?? "").Replace("'", "''") + "', '" + (provider ?? "").Replace("'", "''") + "', '" + (timezone ?? "").Replace("'", "''") + "')";
				command.ExecuteNonQuery();
				cnn.Close();
				
				return "</DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">New PPV Driver added.</FONT>";
			}



			response = "<title>WiRNS - Edit PPV Configuration</title></DIV>";
			response += "<SCRIPT language=JavaScript>contentTop();</SCRIPT>";
			
			response += "<TABLE BORDER=\"1\"><TR><TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\">Configured PPV Drivers<BR></FONT></TD></TR>";
		
			cnn = WiRNSMain.OpenDatabase();
			command = cnn.CreateCommand();

			command.CommandText = "SELECT driver,provider,timezone FROM ppv";
			reader = command.ExecuteReader();

			while(reader.Read()){
				response += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(reader.GetString(0)) +"</FONT></TD>";
				
				// The driver is URL-encoded for the query string, then attribute-encoded for the
				// HREF.
				response += "<TD><A HREF=\"/manage/ConfigurePPV?driver=" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(reader.GetString(0))) + "&delete=true\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"BLACK\">Delete</FONT></A></TD></TR>";
			}

			reader.Close();

			command.CommandText = "SELECT name FROM lineups";
			reader = command.ExecuteReader();

			while(reader.Read()){
				// The lineup name is hex-encoded for the value and HTML-encoded for the visible
				// label.
				options += "<OPTION VALUE=\"" + WiRNSMain.EncodeHex(reader.GetString(0)) + "\">" + HttpUtility.HtmlEncode(reader.GetString(0)) + "\n";
			}

			reader.Close();

			cnn.Close();


			response += "</TABLE>";

			response += "<FORM ACTION=\"/manage/ConfigurePPV\" METHOD=\"POST\"><TABLE BORDER=1><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Driver:</FONT></TD><TD><SELECT NAME=\"driver\"><OPTION VALUE=\"DISH\">DISH Network";
			response += "</SELECT></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Provider:</FONT></TD><TD><SELECT NAME=\"provider\">" + options + "</SELECT></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">TimeZone:</FONT></TD><TD><SELECT NAME=\"timezone\"><OPTION VALUE=\"Eastern\">Eastern<OPTION VALUE=\"Central\">Central<OPTION VALUE=\"Mountain\">Mountain<OPTION VALUE=\"Pacific\">Pacific<OPTION VALUE=\"Alaska\">Alaska<OPTION VALUE=\"Hawaii\">Hawaii</TD></TR></SELECT>";
			response += "<TR><TD COLSPAN=\"2\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM>";

			return response;
		}
	}
}
