// Stand-in for the PPV listings web site that DishParser reads (its addresses are the values
// StartURL, LoginURL, TitlesURL and DetailsURL under Software\WiRNS\ppv), which can't be had here.
// On 127.0.0.1 it serves the pages DishParser asks for from a folder of its own, read anew for each
// request: channels.txt ("tmsid tuning" a line), programs.txt ("id|title|category|mpaa|stars|year|
// minutes|description" a line) and showings.txt ("id|tuning|yyyy-MM-dd HH:mm" local time, a line).
// Any other page is the start page, which hands out a session cookie; highlights.asp (the login
// POST) lists the PPV channels and the days from today to the last showing; listings_redirect.asp
// (POST startDay1, station1) links the programs shown on that station in the week from that day;
// progdetails.asp?prog_id= gives a program and its showings by channel and day. Those three pages
// answer 403 without a session.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace WiRNS.Stubs
{
	public class PPVSiteServer : HttpStandIn
	{
		private ArrayList sessions = ArrayList.Synchronized(new ArrayList());

		public PPVSiteServer(string dataFolder, int port) : base(dataFolder, port)
		{
		}

		protected override byte[] Answer(HttpListenerContext context)
		{
			string page = context.Request.Url.AbsolutePath;
			page = page.Substring(page.LastIndexOf('/') + 1);
			NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
			Cookie session = context.Request.Cookies["session"];
			context.Response.ContentType = "text/html";
			string reply;
			if (page != "highlights.asp" && page != "listings_redirect.asp" && page != "progdetails.asp")
			{
				string id = Guid.NewGuid().ToString("N");
				sessions.Add(id);
				context.Response.AppendHeader("Set-Cookie", "session=" + id + "; path=/");
				reply = "<html>What's on</html>";
			}
			else if (session == null || !sessions.Contains(session.Value))
			{
				context.Response.StatusCode = 403;
				reply = "";
			}
			else if (page == "highlights.asp")
				reply = Highlights();
			else if (page == "listings_redirect.asp")
				reply = Titles(form["station1"], DateTime.ParseExact(form["startDay1"], "M/d/yyyy", CultureInfo.InvariantCulture));
			else
				reply = Details(context.Request.QueryString["prog_id"]);
			return Encoding.Default.GetBytes(reply);
		}

		private string[] Lines(string file)
		{
			return File.ReadAllLines(Path.Combine(dataFolder, file));
		}

		private string Highlights()
		{
			StringBuilder page = new StringBuilder("<html><form><select name=\"station\">\n");
			foreach (string line in Lines("channels.txt"))
				page.Append("<option value=\"" + line.Split(' ')[0] + "\">PPV " + line.Split(' ')[1] + "</option>\n");
			page.Append("</select><select name=\"startDay\">\n");
			DateTime last = DateTime.Today;
			foreach (string line in Lines("showings.txt"))
			{
				DateTime day = Showing(line).Date;
				if (day > last)
					last = day;
			}
			for (DateTime day = DateTime.Today; day <= last; day = day.AddDays(1))
				page.Append("<option value=\"" + day.ToString("M/d/yyyy", CultureInfo.InvariantCulture) + "\">" + day.ToString("dddd", CultureInfo.InvariantCulture) + "\n");
			return page.Append("</select></form></html>").ToString();
		}

		private string Titles(string tmsid, DateTime startDay)
		{
			StringBuilder page = new StringBuilder("<html>\n");
			ArrayList shown = new ArrayList();
			foreach (string line in Lines("showings.txt"))
			{
				string[] showing = line.Split('|');
				DateTime time = Showing(line);
				if (Tuning(tmsid) == showing[1] && time >= startDay && time < startDay.AddDays(7) && !shown.Contains(showing[0]))
					shown.Add(showing[0]);
			}
			foreach (string line in Lines("programs.txt"))
			{
				string[] program = line.Split('|');
				if (shown.Contains(program[0]))
					page.Append("<a href=\"progdetails.asp?prog_id=" + program[0] + "\"><b>" + program[1] + "</b></a>\n");
			}
			return page.Append("</html>").ToString();
		}

		private string Details(string id)
		{
			StringBuilder page = new StringBuilder("<html>\n");
			foreach (string line in Lines("programs.txt"))
			{
				string[] p = line.Split('|');
				if (p[0] == id)
					page.Append("<b>" + p[1] + "</b>\n<i>" + p[2] + "</i>\n<b>  " + p[3] + " " + p[4] + "</b><br>\n" + p[5] + ", " + p[6] + " minutes\n<p>\n" + p[7] + "\n");
			}
			// tuning -> day -> the times shown that day
			SortedList channels = new SortedList();
			foreach (string line in Lines("showings.txt"))
			{
				string[] showing = line.Split('|');
				if (showing[0] != id)
					continue;
				if (!channels.ContainsKey(showing[1]))
					channels.Add(showing[1], new SortedList());
				SortedList days = (SortedList)channels[showing[1]];
				DateTime time = Showing(line);
				if (!days.ContainsKey(time.Date))
					days.Add(time.Date, new ArrayList());
				((ArrayList)days[time.Date]).Add(time.ToString("h:mm tt", CultureInfo.InvariantCulture));
			}
			for (int c = 0; c < channels.Count; c++)
			{
				page.Append("Channel: " + channels.GetKey(c) + "\n");
				SortedList days = (SortedList)channels.GetByIndex(c);
				for (int d = 0; d < days.Count; d++)
				{
					string[] times = (string[])((ArrayList)days.GetByIndex(d)).ToArray(typeof(string));
					page.Append(((DateTime)days.GetKey(d)).ToString("MMMM d", CultureInfo.InvariantCulture) + ":\n" + String.Join(", ", times) + "\n");
				}
				page.Append("<br /><br />\n");
			}
			return page.Append("</html>").ToString();
		}

		private DateTime Showing(string line)
		{
			return DateTime.ParseExact(line.Split('|')[2], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
		}

		private string Tuning(string tmsid)
		{
			foreach (string line in Lines("channels.txt"))
			{
				if (line.Split(' ')[0] == tmsid)
					return line.Split(' ')[1];
			}
			return null;
		}

		/// <summary>
		/// PPVSiteServer.exe folder port: serves the folder until stopped (Ctrl+C).
		/// </summary>
		public static void Main(string[] args)
		{
			new PPVSiteServer(args[0], Convert.ToInt32(args[1]));
			Console.WriteLine("PPV web site stand-in on 127.0.0.1:" + args[1] + " serving " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
