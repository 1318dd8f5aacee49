// Stand-in for the listings service that /manage/ConfigureDataDirect configures, which can't be
// had here. On 127.0.0.1 it answers the POSTs of GetZipCodeData and GetGuideData from a folder of
// its own, read anew for each request: users.txt ("login password" a line) and xtvd.xml (an xtvd
// element with the lists stations, lineups, lineupmaps, schedules, programs, productionCrew and
// genres). A login it does not know gets 401. request=lineups&postalCode=Z gets the lineups in Z,
// their maps and stations; request=guide&start=S&end=E&stations=a,b gets the schedules of those
// stations from S up to E and the programs, crew and genres they name. It keeps the requests.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace WiRNS.Stubs
{
	public class ListingsServer : HttpStandIn
	{
		public ArrayList Requests = ArrayList.Synchronized(new ArrayList());

		public ListingsServer(string dataFolder, int port) : base(dataFolder, port)
		{
		}

		protected override byte[] Answer(HttpListenerContext context)
		{
			string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
			Requests.Add(body);
			NameValueCollection form = HttpUtility.ParseQueryString(body);
			context.Response.ContentType = "text/xml";
			if (KnowsLogin(form["user"], form["password"]))
				return Encoding.UTF8.GetBytes(Answer(form).OuterXml);
			context.Response.StatusCode = 401;
			return new byte[0];
		}

		private bool KnowsLogin(string user, string password)
		{
			foreach (string line in File.ReadAllLines(Path.Combine(dataFolder, "users.txt")))
			{
				if (line == user + " " + password)
					return true;
			}
			return false;
		}

		private XmlDocument Answer(NameValueCollection form)
		{
			XmlDocument data = new XmlDocument();
			data.Load(Path.Combine(dataFolder, "xtvd.xml"));
			XmlDocument reply = new XmlDocument();
			reply.LoadXml("<xtvdResponse><xtvd><stations/><lineups/><lineupmaps/><schedules/><programs/><productionCrew/><genres/></xtvd></xtvdResponse>");
			ArrayList lineups = new ArrayList();
			ArrayList stations = new ArrayList();
			ArrayList programs = new ArrayList();
			if (form["request"] == "lineups")
			{
				foreach (XmlElement lineup in data.SelectNodes("/xtvd/lineups/lineup"))
				{
					if (lineup.GetAttribute("postalCode") == form["postalCode"])
						lineups.Add(Copy(reply, lineup, "lineups").GetAttribute("id"));
				}
				foreach (XmlElement map in data.SelectNodes("/xtvd/lineupmaps/map"))
				{
					if (lineups.Contains(map.GetAttribute("lineup")))
						stations.Add(Copy(reply, map, "lineupmaps").GetAttribute("station"));
				}
				CopyNamed(data, reply, "stations", "id", stations);
			}
			else if (form["request"] == "guide")
			{
				DateTime start = XmlConvert.ToDateTime(form["start"], XmlDateTimeSerializationMode.Utc);
				DateTime end = XmlConvert.ToDateTime(form["end"], XmlDateTimeSerializationMode.Utc);
				ArrayList asked = new ArrayList(form["stations"].Split(','));
				foreach (XmlElement schedule in data.SelectNodes("/xtvd/schedules/schedule"))
				{
					DateTime time = XmlConvert.ToDateTime(schedule.GetAttribute("time"), XmlDateTimeSerializationMode.Utc);
					if (asked.Contains(schedule.GetAttribute("station")) && time >= start && time < end)
						programs.Add(Copy(reply, schedule, "schedules").GetAttribute("program"));
				}
				CopyNamed(data, reply, "programs", "id", programs);
				CopyNamed(data, reply, "productionCrew", "program", programs);
				CopyNamed(data, reply, "genres", "program", programs);
			}
			return reply;
		}

		/// <summary>
		/// Copies the items of data's list whose attribute is one of the names.
		/// </summary>
		private static void CopyNamed(XmlDocument data, XmlDocument reply, string list, string attribute, ArrayList names)
		{
			foreach (XmlElement item in data.SelectNodes("/xtvd/" + list + "/*"))
			{
				if (names.Contains(item.GetAttribute(attribute)))
					Copy(reply, item, list);
			}
		}

		private static XmlElement Copy(XmlDocument reply, XmlElement item, string list)
		{
			return (XmlElement)reply.SelectSingleNode("/xtvdResponse/xtvd/" + list).AppendChild(reply.ImportNode(item, true));
		}

		/// <summary>
		/// ListingsServer.exe folder port: serves the folder until stopped (Ctrl+C).
		/// </summary>
		public static void Main(string[] args)
		{
			new ListingsServer(args[0], Convert.ToInt32(args[1]));
			Console.WriteLine("Listings service stand-in on 127.0.0.1:" + args[1] + " serving " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
