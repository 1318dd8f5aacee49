/*
 * Declares a nested path parser and the XML classes for a show document, both belonging to a
 * partial plugin class. GetPath's constructor lowercases a request name, strips an enclosing quote
 * pair and leading slashes, and joins the slash-separated directory segments. When the first
 * segment is "video", it may resolve a single file below it to a real file through
 * WiRNSMain.GetRealFileName. The IVSMAGIC classes let XmlSerializer read or write an IVSMAGIC_SHOW
 * document of REPLAY_SHOW entries, each with recording info and send or receive progress records.
 */
using System;
using System.Web;
using System.Text;
using System.Xml.Serialization;
using System.Data.OleDb;
using System.Xml;
using System.IO;
using System.Timers;
using System.Threading;
using System.Net.Sockets;
using System.Net.Mail;
using System.Collections.Generic;

namespace WiRNS
{
	public partial class ServerManagementPlugin
	{
		// NOTE: Up the CAP and VERSION when any nav handles it differently
		static int CAP_HANDLES_BOTH = 0;
		static int VERSION_HANDLES_BOTH = 12;

		private static System.Timers.Timer guideInfoTimer = null;
		private static System.Timers.Timer isnTimer = null;

		private static System.IO.FileSystemWatcher[] watchers = null;
		private static Boolean secondaryWeb = true;

		private class GetPath
		{
			public string directory = "";
			public string showID = "";
			public string fileType = "";
			public string fileName = "";

			public GetPath()
			{
			}
			/// <summary>
			/// Fills directory, showID, fileType and fileName; any that are not reached stay "". If
			/// the first segment is "video" and encrypted is false, all four stay "".
			/// </summary>
			public GetPath(string name, Boolean encrypted)
			{
				int search;
				StringBuilder pathName = new StringBuilder("");
				Boolean badSlash = false;
				Boolean gotVideo = false;
				Boolean gotPath = false;

				name = name.ToLower();
				// For a quoted name, only the text up to the closing quote is kept, or the rest of
				// the string if there is no closing quote.
				if (name.StartsWith("\""))
				{
					search = name.IndexOf('"', 1);
					if (search < 0)
						search = name.Length;
					name = name.Substring(1, search-1);
				}

				while (name.StartsWith("/"))
				{
					name = name.Remove(0, 1);
					badSlash = true;
				}

				// The test is "> 0" because leading slashes were already removed and each pass
				// skips runs of slashes. For example, "//Video//a/b.ts" yields pathName "video/a",
				// gotVideo and gotPath true, and name "b.ts".
				while ((search = name.IndexOf('/')) > 0)
				{
					// gotPath becomes true only from the second segment on, so it marks a
					// directory deeper than "video".
					if (pathName.Length > 0)
					{
						pathName.Append('/');
						gotPath = true;
					}
					else if (name.Substring(0, search) == "video")
						gotVideo = true;
					pathName.Append(name.Substring(0, search));
					for (search++; search < name.Length && name[search] == '/'; search++);
					name = name.Remove(0, search);
				}
				// A bare "video" with no slash also counts as the video directory.
				if (pathName.Length == 0 && name == "video")
					gotVideo = true;
				if (!gotVideo || encrypted)
				{
					// Only a file directly under "video" is looked up. For "video/x.mpg", id is
					// "x" and type is "mpg". With more than one dot, the split is at the first
					// dot, so "a.b.mpg" gives type "b.mpg".
					if (gotVideo && !gotPath)
					{
						search = name.IndexOf('.');
						if (search >= 0)
						{
							string id = name.Substring(0, search);
							string realPath = WiRNS.WiRNSMain.GetRealFileName(id);
							if (realPath != "")
							{
								// found a team or show, but we need to make sure it's a part of "video" and not "realvideo"
								string type = name.Substring(search+1);
								string realName = realPath + "." + type;
								// The mapped name must exist on disk. Otherwise the name is kept
								// as an ordinary path segment.
								if (System.IO.File.Exists(realName))
								{
									showID = id;
									fileType = type;
									fileName = realName;
									// Clearing name keeps a resolved file out of directory, which
									// then stays "video".
									name = "";
								}
							}
						}
					}

					if (name.Length > 0)
					{
						if (pathName.Length > 0)
							pathName.Append('/');
						pathName.Append(name);
					}
					// Input made only of slashes gives "/". Empty input leaves directory as "".
					if (pathName.Length > 0)
						directory = pathName.ToString();
					else if (badSlash)
						directory = "/";
				}
			}
		}
	}

	/// <summary>
	/// Root of a show document. Items holds every REPLAY_SHOW child element.
	/// </summary>
	[System.Xml.Serialization.XmlRoot(Namespace="", IsNullable=false)]
	public class IVSMAGIC_SHOW
	{
		[System.Xml.Serialization.XmlElement("REPLAY_SHOW", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public IVSMAGIC_SHOWREPLAY_SHOW[] Items;
	}

	public class IVSMAGIC_SHOWREPLAY_SHOW
	{
		[System.Xml.Serialization.XmlElement(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string EPISODE_SUMMARY;

		[System.Xml.Serialization.XmlElement("RECORDING_INFO", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public IVSMAGIC_SHOWREPLAY_SHOWRECORDING_INFO[] RECORDING_INFO;

		[System.Xml.Serialization.XmlElement("SEND_PROGRESS", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public IVSMAGIC_SHOWREPLAY_SHOWSEND_PROGRESS[] SEND_PROGRESS;

		[System.Xml.Serialization.XmlElement("RECEIVE_PROGRESS", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public IVSMAGIC_SHOWREPLAY_SHOWSEND_PROGRESS[] RECEIVE_PROGRESS;

		[System.Xml.Serialization.XmlAttribute]
		public string EPISODE;

		[System.Xml.Serialization.XmlAttribute]
		public string ID;

		[System.Xml.Serialization.XmlAttribute]
		public string TITLE;
	}

	public class IVSMAGIC_SHOWREPLAY_SHOWRECORDING_INFO
	{
		[System.Xml.Serialization.XmlAttribute]
		public string DURATION_IN_SECONDS;

		[System.Xml.Serialization.XmlAttribute]
		public string RECORDED_AT;

		[System.Xml.Serialization.XmlAttribute]
		public string RECORDED_ON;

		[System.Xml.Serialization.XmlAttribute]
		public string RECORD_QUALITY;
	}

	public class IVSMAGIC_SHOWREPLAY_SHOWSEND_PROGRESSRECIPIENT
	{
		[System.Xml.Serialization.XmlAttribute]
		public string IP;

		[System.Xml.Serialization.XmlAttribute]
		public string NICKNAME;

		[System.Xml.Serialization.XmlAttribute]
		public string ISN;
	}

	public class IVSMAGIC_SHOWREPLAY_SHOWSEND_PROGRESSSENDER
	{
		[System.Xml.Serialization.XmlAttribute]
		public string IP;

		[System.Xml.Serialization.XmlAttribute]
		public string NICKNAME;

		[System.Xml.Serialization.XmlAttribute]
		public string ISN;
	}

	/// <summary>
	/// Every attribute is kept as a raw string. Times, sizes and percentages are not parsed or
	/// checked when deserialized.
	/// </summary>
	public class IVSMAGIC_SHOWREPLAY_SHOWSEND_PROGRESS
	{
		[System.Xml.Serialization.XmlElement("SENDER", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public IVSMAGIC_SHOWREPLAY_SHOWSEND_PROGRESSSENDER[] SENDER;

		[System.Xml.Serialization.XmlElement("RECIPIENT", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public IVSMAGIC_SHOWREPLAY_SHOWSEND_PROGRESSRECIPIENT[] RECIPIENT;

		[System.Xml.Serialization.XmlAttribute]
		public string TIME_SENT;

		[System.Xml.Serialization.XmlAttribute]
		public string TIME_T_SENT;

		[System.Xml.Serialization.XmlAttribute]
		public string MPG_START_TIME;

		[System.Xml.Serialization.XmlAttribute]
		public string MPG_START_TIME_T;

		[System.Xml.Serialization.XmlAttribute]
		public string LAST_UPDATE;

		[System.Xml.Serialization.XmlAttribute]
		public string LAST_UPDATE_TIME_T;

		[System.Xml.Serialization.XmlAttribute]
		public string BYTE_OFFSET;

		[System.Xml.Serialization.XmlAttribute]
		public string MPG_SIZE;

		[System.Xml.Serialization.XmlAttribute]
		public string PERCENT_COMPLETE;

		[System.Xml.Serialization.XmlAttribute]
		public string LOOPBACK_SEND;

		[System.Xml.Serialization.XmlAttribute]
		public string SEND_DENIED;
	}
}
