using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace WiRNS.DataDirect
{
	/// <summary>
	/// One reply of the listings service that /manage/ConfigureDataDirect configures (logins,
	/// passwords, days). A request is an HTTP POST of form fields to the address in registry value
	/// configuration\datadirectURL: user and password of one configured login, request
	/// ("lineups" with postalCode, or "guide" with start, end and stations), and the reply is an
	/// xtvdResponse document holding one xtvd element.
	/// </summary>
	public class DataDirectListings
	{
		public XtvdDocument xtvdDocument;

		/// <summary>
		/// login is the index of a login in config.datadirectlogin; fields are the request's
		/// own fields, already URL-encoded.
		/// </summary>
		public DataDirectListings(int login, string fields)
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			string url = (string)key.GetValue("datadirectURL", "");
			key.Close();
			byte[] body = Encoding.UTF8.GetBytes("user=" + HttpUtility.UrlEncode(WiRNSMain.config.datadirectlogin[login]) +
				"&password=" + HttpUtility.UrlEncode(WiRNSMain.config.datadirectpassword[login]) + "&" + fields);
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.ContentLength = body.Length;
			Stream stream = request.GetRequestStream();
			stream.Write(body, 0, body.Length);
			stream.Close();
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			stream = response.GetResponseStream();
			xtvdDocument = (XtvdDocument)new XmlSerializer(typeof(XtvdDocument)).Deserialize(stream);
			response.Close();
		}
	}

	[XmlRoot("xtvdResponse")]
	public class XtvdDocument
	{
		public Xtvd xtvd;
	}

	/// <summary>
	/// The listings, table by table: what the request asked for, and the stations, programs,
	/// crews and genres that its lineups or schedules name.
	/// </summary>
	public class Xtvd
	{
		public Stations stations = new Stations();
		[XmlArray("lineups"), XmlArrayItem("lineup")]
		public Lineup[] lineups = new Lineup[0];
		[XmlArray("lineupmaps"), XmlArrayItem("map")]
		public Map[] lineupmaps = new Map[0];
		[XmlArray("schedules"), XmlArrayItem("schedule")]
		public Schedule[] schedules = new Schedule[0];
		[XmlArray("programs"), XmlArrayItem("program")]
		public Program[] programs = new Program[0];
		[XmlArray("productionCrew"), XmlArrayItem("member")]
		public Member[] productionCrew = new Member[0];
		[XmlArray("genres"), XmlArrayItem("genre")]
		public Genre[] genres = new Genre[0];
	}

	/// <summary>
	/// An empty stations element gives a null station list.
	/// </summary>
	public class Stations
	{
		[XmlElement("station")]
		public Station[] station;
	}

	public class Station
	{
		[XmlAttribute]
		public string id;
		public string callSign;
		public string name;
		public string affiliate;
		public string fccChannelNumber;
	}

	public class Lineup
	{
		[XmlAttribute]
		public string id;
		[XmlAttribute]
		public string name;
		[XmlAttribute]
		public string type;
		[XmlAttribute]
		public string device;
		[XmlAttribute]
		public string postalCode;
	}

	/// <summary>
	/// A station's channel in the lineup of that id; from and to are dates (yyyy-MM-dd).
	/// </summary>
	public class Map
	{
		[XmlAttribute]
		public string lineup;
		[XmlAttribute]
		public string station;
		[XmlAttribute]
		public string channel;
		[XmlAttribute]
		public string channelMinor;
		[XmlAttribute]
		public string from;
		[XmlAttribute]
		public string to;
		[XmlAttribute]
		public string onAirFrom;
		[XmlAttribute]
		public string onAirTo;
	}

	/// <summary>
	/// One showing: time in UTC (yyyy-MM-ddTHH:mm:ssZ), duration as PT00H30M.
	/// </summary>
	public class Schedule
	{
		[XmlAttribute]
		public string program;
		[XmlAttribute]
		public string station;
		[XmlAttribute]
		public string time;
		[XmlAttribute]
		public string duration;
		[XmlAttribute]
		public string repeat;
		[XmlAttribute]
		public string stereo;
		[XmlAttribute]
		public string subtitled;
		[XmlAttribute]
		public string hdtv;
		[XmlAttribute]
		public string closeCaptioned;
		[XmlAttribute]
		public string tvRating;
		[XmlAttribute]
		public int partNumber;
		[XmlAttribute]
		public int partTotal;
	}

	public class Program
	{
		[XmlAttribute]
		public string id;
		public string series;
		public string title;
		public string subtitle;
		public string description;
		public string mpaaRating;
		public string starRating;
		public string runtime;
		public string year;
		public string showType;
		public string colorCode;
		public string originalAirDate;
		public string syndicatedEpisodeNumber;
		public string advisories;
	}

	public class Member
	{
		[XmlAttribute]
		public string program;
		[XmlAttribute]
		public string role;
		[XmlAttribute]
		public string fullname;
	}

	public class Genre
	{
		[XmlAttribute]
		public string program;
		[XmlAttribute("class")]
		public string genreClass;
		[XmlAttribute]
		public string relevance;
	}
}
