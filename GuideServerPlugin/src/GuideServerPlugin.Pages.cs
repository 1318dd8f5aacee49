using System;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using System.Data;
using Finisar.SQLite;
using Microsoft.Win32;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// The pages that the other pages' links and forms and the tray menu point at: the channel
	/// guide, the record popup, the ISN lookup, the login, and the refresh of a unit; and the
	/// helpers the pages call.
	/// </summary>
	public partial class GuideServerPlugin
	{
		/// <summary>
		/// The channel guide: each included channel with what it shows in the next GuideHours
		/// hours, each showing a link to the record popup.
		/// </summary>
		private string DoGuideServer()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			int hours = Convert.ToInt32((string)key.GetValue("GuideHours", "6"));
			key.Close();
			int now = WiRNSMain.UnixTime(DateTime.UtcNow);
			StringBuilder page = new StringBuilder("<title>WiRNS - Channel Guide</title></DIV>" + WiRNSMain.pupWindow + "<SCRIPT language=JavaScript>contentTop();</SCRIPT><TABLE BORDER=1 CELLPADDING=2 CELLSPACING=0>");
			SQLiteConnection conn = WiRNSMain.OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT DISTINCT c.channel, e.callSign, b.unixtime, b.unixduration, a.title, a.subtitle, a.description, c.station FROM programs AS a, schedules AS b, lineupmaps AS c, " +
				"stations AS e, lineups AS f WHERE a.id = b.program AND c.station = b.station AND e.id = c.station AND c.Included = 'true' AND f.name = c.name AND f.included = 'true' " +
				"AND b.unixtime + b.unixduration > ? AND b.unixtime < ? ORDER BY c.channel + 0, b.unixtime";
			WiRNSMain.SetSqlParameters(cmd, now, now + hours * 3600);
			IDataReader reader = cmd.ExecuteReader();
			string channel = null;
			while (reader.Read())
			{
				if (reader.GetString(0) != channel)
				{
					channel = reader.GetString(0);
					page.Append("<TR><TD ALIGN=\"RIGHT\">" + HttpUtility.HtmlEncode(channel) + "</TD><TD>" + HttpUtility.HtmlEncode(reader.GetString(1)) + "</TD><TD>");
				}
				DateTime start = WiRNSMain.MakeTime(reader.GetInt32(2));
				page.Append("<A HREF=\"javascript:popUp('/manage/SlotRequest?ShowTime=" + reader.GetInt32(2) + "&tmsid=" + reader.GetString(7) + "&year=" + start.Year + "&month=" + start.Month +
					"&day=" + start.Day + "&hour=" + start.Hour + "&minute=" + start.Minute + "&duration=" + (reader.GetInt32(3) / 60) + "&tuning=" + HttpUtility.UrlEncode(channel) +
					"&title=" + WiRNSMain.EncodeHex(sqlUnEscape(reader.GetString(4))) + "&subtitle=" + WiRNSMain.EncodeHex(sqlUnEscape(reader.GetString(5))) +
					"&description=" + WiRNSMain.EncodeHex(sqlUnEscape(reader.GetString(6))) + "')\">" + start.ToLocalTime().ToString("t", WiRNSMain.dtf) + " " +
					HttpUtility.HtmlEncode(sqlUnEscape(reader.GetString(4))) + "</A> ");
			}
			reader.Close();
			conn.Close();
			return page.Append("</TABLE>").ToString();
		}

		/// <summary>
		/// The record popup: the show the link names and a form that sends its slot, built from
		/// the link's values, to DoSlotRecord on the chosen unit at the chosen quality.
		/// </summary>
		private string SlotRequest(string requestValues)
		{
			DateTime time = new DateTime(GetInt(requestValues, "year", DateTime.Now.Year), GetInt(requestValues, "month", 1), GetInt(requestValues, "day", 1),
				GetInt(requestValues, "hour", 0), GetInt(requestValues, "minute", 0), 0);
			string title = WiRNSMain.DecodeHex(GetValue(requestValues, "title"));
			string replayid = HttpUtility.UrlDecode(GetValue(requestValues, "replayid") ?? "");
			int quality = GetInt(requestValues, "quality", 0);
			string channeltext = (title.Length > 20) ? title.Substring(0, 20) : title;
			SlotData slot = new SlotData(time, GetInt(requestValues, "duration", 30), quality, GetInt(requestValues, "tuning", 0), GetInt(requestValues, "recordtype", 3),
				GetInt(requestValues, "keep", 0), GetInt(requestValues, "guaranteed", 0), GetInt(requestValues, "prepad", 0), GetInt(requestValues, "postpad", 0),
				GetInt(requestValues, "daysofweek", 0), GetInt(requestValues, "input", 0), GetInt(requestValues, "tuning", 0), GetInt(requestValues, "manual", 0), 0, 0,
				GetInt(requestValues, "category", 0), channeltext);

			StringBuilder page = new StringBuilder("<HTML><title>Record: " + HttpUtility.HtmlEncode(title) + "</title><BODY bgcolor=\"#CCCCFF\">");
			page.Append("<FONT FACE=\"Verdana\" SIZE=\"3\"><B>" + HttpUtility.HtmlEncode(title) + "</B></FONT><BR>");
			page.Append("<FONT FACE=\"Verdana\" SIZE=\"2\"><I>" + HttpUtility.HtmlEncode(WiRNSMain.DecodeHex(GetValue(requestValues, "subtitle"))) + "</I><BR>");
			page.Append(HttpUtility.HtmlEncode(WiRNSMain.DecodeHex(GetValue(requestValues, "description"))) + "<BR>");
			page.Append(time.ToString("g", WiRNSMain.dtf) + ", " + GetInt(requestValues, "duration", 30) + "m, channel " + GetInt(requestValues, "tuning", 0) + "</FONT><BR>");
			page.Append("<FORM METHOD=\"POST\" ACTION=\"/manage/DoSlotRecord\"><INPUT TYPE=\"HIDDEN\" NAME=\"slotdata\" VALUE=\"" + slot + "\">");
			page.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">Replay: <SELECT NAME=\"replayid\">");
			for (int i = 0; i < WiRNSMain.replays.Count; i++)
			{
				ReplayType replay = (ReplayType)WiRNSMain.replays.GetByIndex(i);
				if (replay.enabled && replay.rtvtype >= 4000 && replay.rtvtype != 4998 && replay.rtvtype != 4999 && !replay.RemoteReplay)
					page.Append("<OPTION" + (replay.name == replayid ? " SELECTED" : "") + " VALUE=\"" + HttpUtility.HtmlAttributeEncode(replay.name) + "\">" + HttpUtility.HtmlEncode(replay.name));
			}
			page.Append("</SELECT> Quality: <SELECT NAME=\"quality\">");
			for (int q = 0; q < 3; q++)
				page.Append("<OPTION" + (q == quality ? " SELECTED" : "") + " VALUE=\"" + q + "\">" + WiRNSMain.GetQuality(q));
			page.Append("</SELECT> <INPUT TYPE=\"SUBMIT\" VALUE=\"Record\"></FONT></FORM></BODY></HTML>");
			return page.ToString();
		}

		/// <summary>
		/// Looks the ISN of "isn=" up at the unit directories (the IVS provider first) and asks the
		/// unit found for its nickname. Its address shows only to a browser on this server; page
		/// adds the title and the lookup form.
		/// </summary>
		private string RDDNSLookup(string requestValues, bool localIP, bool page)
		{
			string isn = HttpUtility.UrlDecode(GetValue(requestValues, "isn") ?? "").Trim();
			StringBuilder result = new StringBuilder();
			if (page)
			{
				result.Append("<title>WiRNS - ISN Lookup</title></DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT>");
				result.Append("<FORM METHOD=\"GET\" ACTION=\"/manage/RddnsLookup\"><FONT FACE=\"Verdana\" SIZE=\"2\">ISN: </FONT><INPUT TYPE=\"TEXT\" NAME=\"isn\" VALUE=\"" + HttpUtility.HtmlAttributeEncode(isn) + "\"> <INPUT TYPE=\"SUBMIT\" NAME=\"Submit\" VALUE=\"Submit\"></FORM>");
			}
			if (isn.Length == 0)
				return result.ToString();
			string found = null;
			string provider = WiRNSMain.getIVSProviderHost();
			if (provider.Length > 0)
				found = RDDNS.RDDNSLookup2(isn, false, provider, 60000);
			if (found == null || found.IndexOf("ISN not found") >= 0)
			{
				string ipPort = RDDNS.GetRemoteIpPort(isn);
				found = (ipPort == "") ? null : "ISN: " + isn + " IP: " + ipPort.Replace(":", " Port: ");
			}
			result.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">ISN: " + HttpUtility.HtmlEncode(isn) + "</FONT><BR>");
			if (found == null)
			{
				result.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">ISN not found.</FONT><BR>");
				return result.ToString();
			}
			string[] parts = found.Split(' ');
			if (localIP)
				result.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">Address: " + parts[3] + ":" + parts[5] + "</FONT><BR>");
			try
			{
				XmlDocument info = new XmlDocument();
				info.LoadXml(HTTPClient.GetAsString("http://" + parts[3] + ":" + parts[5] + "/ivs-IVSGetUnitInfo", 10000));
				result.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">IVS Nickname: " + HttpUtility.HtmlEncode(info.DocumentElement.GetAttribute("nickname")) + "</FONT><BR>");
			}
			catch (Exception)
			{
				result.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">Remote Replay Unreachable</FONT><BR>");
			}
			return result.ToString();
		}

		/// <summary>
		/// The login that the remote control sends a browser without a cookie to: UserID and
		/// Password of the configuration give it the cookie.
		/// </summary>
		private string Login(string requestValues, ref string headers)
		{
			string form = "<title>WiRNS - Login</title></DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT><FORM METHOD=\"POST\" ACTION=\"/manage/Login\"><FONT FACE=\"Verdana\" SIZE=\"2\">" +
				"User: <INPUT TYPE=\"TEXT\" NAME=\"UserID\"> Password: <INPUT TYPE=\"PASSWORD\" NAME=\"Password\"> <INPUT TYPE=\"SUBMIT\" VALUE=\"Login\"></FONT></FORM>";
			if (requestValues == null)
				return WiRNSMain.wirnsStatusHeader + form;
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			string userid = (string)key.GetValue("UserID", "WiRNS");
			string password = (string)key.GetValue("Password", "WiRNS");
			key.Close();
			if (HttpUtility.UrlDecode(GetValue(requestValues, "UserID") ?? "") != userid || HttpUtility.UrlDecode(GetValue(requestValues, "Password") ?? "") != password)
				return WiRNSMain.wirnsStatusHeader + form + "<FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"red\">Login failed.</FONT>";
			headers = "Set-Cookie: WiRNS=" + WiRNSMain.EncodeHex(userid) + "; path=/\r\n";
			return Redirect("/manage/index");
		}

		/// <summary>
		/// Reads the named unit's recordings from its box again (every unit, in the background,
		/// when none is named) and stamps GuideRefreshed.
		/// </summary>
		private static void RefreshReplay(string name)
		{
			ReplayType replay = WiRNSMain.FindReplay(HttpUtility.UrlDecode(name ?? ""));
			if (replay == null)
				WiRNSMain.ForceReplayUpdate();
			else
			{
				replay.RefreshReplay();
				new ReplayGuide(replay.name, replay.serial).SaveGuideAsXML();
			}
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
			key.SetValue("GuideRefreshed", DateTime.Now.ToString());
			key.Close();
		}

		/// <summary>
		/// Queues a request for the unit to take at its next connection, in aPath\serial\xact.xml.
		/// </summary>
		private static void AddXact(StringBuilder xmlRequest, string serial)
		{
			Directory.CreateDirectory(WiRNSMain.aPath + "\\" + serial);
			File.AppendAllText(WiRNSMain.aPath + "\\" + serial + "\\xact.xml", xmlRequest.ToString(), Encoding.Default);
		}
	}
}
