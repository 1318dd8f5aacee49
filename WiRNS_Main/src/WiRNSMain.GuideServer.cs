using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Web;
using Finisar.SQLite;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// What the guide pages (GuideServerPlugin) use of the server's state: the download in
	/// progress, the to-do sessions, the button images, the known ISNs, the hide list and a
	/// show offered to another unit.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// The show that the download queue is fetching now (its id, its unit's IP, its file).
		/// </summary>
		public static bool downloading;
		public static string dlShowID = "";
		public static string dlReplayIP = "";
		public static string dlName = "";
		/// <summary>
		/// The cast of a listed program by its id, one string per role; none gives null.
		/// </summary>
		public static Hashtable actorsList = new Hashtable();
		public static Hashtable guestsList = new Hashtable();
		public static Hashtable producersList = new Hashtable();
		public static Hashtable directorsList = new Hashtable();
		/// <summary>
		/// The show popup offers Send Show and the hide buttons; nothing in the tree sets it.
		/// </summary>
		public static bool CynerexSender;
		/// <summary>
		/// The rows of table todo as object[] in its column order (text for serialnumber,
		/// provider, program, clawfoot; a long for guaranteed; a double for priority; an int for
		/// the rest), for the show search's record marks.
		/// </summary>
		public static ArrayList realTodo = new ArrayList();

		/// <summary>
		/// Reads table todo into realTodo.
		/// </summary>
		public static void LoadRealTodo()
		{
			ArrayList rows = new ArrayList();
			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT * FROM todo";
			SQLiteDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				object[] row = new object[reader.FieldCount];
				for (int i = 0; i < row.Length; i++)
					row[i] = (i <= 2 || i == 25) ? (object)reader.GetString(i) : (i == 7) ? (object)reader.GetDouble(i) : (i == 26) ? (object)reader.GetInt64(i) : (object)reader.GetInt32(i);
				rows.Add(row);
			}
			reader.Close();
			conn.Close();
			realTodo = rows;
		}

		public static void waitForQueue()
		{
			waitForQueue(60);
		}

		/// <summary>
		/// Text with its XML entities (&amp;amp; &amp;lt; &amp;gt; &amp;quot; &amp;apos;) turned
		/// back into characters.
		/// </summary>
		public static string revertXMLSpecialChar(string text)
		{
			return text.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
		}

		/// <summary>
		/// The mask's black pixels in the colour (a name or #rrggbb), its other pixels as they
		/// are, as a PNG.
		/// </summary>
		public static byte[] BuildBitmap(Bitmap mask, string color)
		{
			Color paint = ColorTranslator.FromHtml(color);
			Bitmap image = new Bitmap(mask.Width, mask.Height, PixelFormat.Format32bppArgb);
			for (int x = 0; x < mask.Width; x++)
			{
				for (int y = 0; y < mask.Height; y++)
				{
					Color pixel = mask.GetPixel(x, y);
					image.SetPixel(x, y, (pixel.A > 0 && pixel.R == 0 && pixel.G == 0 && pixel.B == 0) ? Color.FromArgb(pixel.A, paint) : pixel);
				}
			}
			MemoryStream png = new MemoryStream();
			image.Save(png, ImageFormat.Png);
			image.Dispose();
			return png.ToArray();
		}

		/// <summary>
		/// Counts the mailed show requests still pending (SendPending).
		/// </summary>
		public static void UpdateSendPending()
		{
			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT count(*) FROM sendRequests WHERE status = 'Pending'";
			IDataReader reader = cmd.ExecuteReader();
			SendPending = reader.Read() ? reader.GetInt32(0) : 0;
			reader.Close();
			conn.Close();
		}

		/// <summary>
		/// Offers the unit's show to the unit of the ISN, found at the unit directories (the IVS
		/// provider first when viaRDDNS), as a unit offers one: /ivs-IVSSendNotification with the
		/// show's record from table replayguide in the layout ReplayGuide.DoIVSShow reads. 0 when
		/// the other unit takes it.
		/// </summary>
		public static int SendShow(string replayName, string showID, string isn, bool viaRDDNS)
		{
			ReplayType replay = FindReplay(replayName);
			if (replay == null)
				return 1;
			string recipient = null;
			string provider = getIVSProviderHost();
			if (viaRDDNS && provider.Length > 0)
			{
				string found = RDDNS.RDDNSLookup2(isn, false, provider, 60000);
				if (found != null && found.StartsWith("ISN:"))
				{
					string[] parts = found.Split(' ');
					recipient = parts[3] + ":" + parts[5];
				}
			}
			if (recipient == null)
				recipient = RDDNS.GetRemoteIpPort(isn);
			if (recipient == "")
				return 1;
			byte[] data = new byte[78 + 444];
			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT program, episode, description, duration, quality, callSign, channel, tmsID, Flags, GOPcount, channelID, partNumber, partTotal FROM replayguide " +
				"WHERE serialnumber = ? AND showid = ?";
			SetSqlParameters(cmd, replay.serial, showID);
			SQLiteDataReader reader = cmd.ExecuteReader();
			bool known = reader.Read();
			if (known)
			{
				Encoding.Default.GetBytes(isn).CopyTo(data, 20);
				Encoding.Default.GetBytes(replay.ivsNickname.Length > 20 ? replay.ivsNickname.Substring(0, 20) : replay.ivsNickname).CopyTo(data, 46);
				string[] parts = replay.isn.Split('-');
				for (int i = 0; i < 3 && parts.Length == 3; i++)
					PutBytes(data, 67 + 2 * i, Convert.ToInt64(parts[i]), 2);
				PutBytes(data, 78, reader.GetInt64(10), 4);
				PutBytes(data, 78 + 4, Convert.ToInt64(showID), 4);
				PutBytes(data, 78 + 12, Array.IndexOf(new string[] { "high", "medium", "standard" }, reader.GetString(4).ToLower()), 4);
				CopyText(data, 78 + 44, reader.GetString(5), 7);
				CopyText(data, 78 + 60, sqlUnEscape(reader.GetString(6)), 31);
				PutBytes(data, 78 + 108, 1, 4);
				PutBytes(data, 78 + 120, reader.GetInt64(8) & ~96L, 4);
				PutBytes(data, 78 + 128, reader.GetInt64(7), 4);
				int at = 226;
				for (int i = 0; i < 8; i++)
				{
					string text = (i < 3) ? sqlUnEscape(reader.GetString(i)) : "";
					text = text.Substring(0, Math.Min(text.Length, 78 + 380 - at - 9 + i));
					data[218 + i] = (byte)(text.Length + 1);
					Encoding.Default.GetBytes(text).CopyTo(data, at);
					at += text.Length + 1;
				}
				PutBytes(data, 78 + 392, reader.GetInt64(3) * 60, 4);
				PutBytes(data, 78 + 396, reader.GetInt64(9), 4);
				PutBytes(data, 78 + 426, reader.GetInt64(11), 1);
				PutBytes(data, 78 + 427, reader.GetInt64(12), 1);
				PutBytes(data, 78 + 428, FileStuff.GetFileSize("/Video/" + showID + ".ndx", replay.ip), 8);
				PutBytes(data, 78 + 436, FileStuff.GetFileSize("/Video/" + showID + ".mpg", replay.ip), 8);
			}
			reader.Close();
			conn.Close();
			if (!known)
				return 1;
			string hex = ReplayCrypt.ByteArrayToHexString(data);
			try
			{
				return (HTTPClient.GetAsString("http://" + recipient + "/ivs-IVSSendNotification?isn=" + replay.isn + "&size=" + hex.Length + "&data=" + hex).IndexOf("0x00000000") >= 0) ? 0 : 1;
			}
			catch (Exception e)
			{
				DebugLogger.Log("SendShow: " + e.Message);
				return 1;
			}
		}

		private static void PutBytes(byte[] data, int offset, long value, int length)
		{
			for (int i = length - 1; i >= 0; i--, value >>= 8)
				data[offset + i] = (byte)value;
		}

		private static void CopyText(byte[] data, int offset, string text, int length)
		{
			byte[] bytes = Encoding.Default.GetBytes(text);
			Array.Copy(bytes, 0, data, offset, Math.Min(bytes.Length, length));
		}

		/// <summary>
		/// The IVS provider's unit directory: the first line of aPath\IVSProvider.conf, or "".
		/// </summary>
		public static string getIVSProviderHost()
		{
			string file = aPath + @"\IVSProvider.conf";
			if (!File.Exists(file))
				return "";
			foreach (string line in File.ReadAllLines(file))
			{
				if (line.Trim().Length > 0 && !line.Trim().StartsWith("#"))
					return line.Trim();
			}
			return "";
		}

		/// <summary>
		/// The known ISNs (table isn) as a list of size rows that fills the form's recipientISN.
		/// </summary>
		public static string isnList(int size)
		{
			StringBuilder list = new StringBuilder("<SELECT NAME=\"isnlist\" SIZE=\"" + size + "\" onchange=\"this.form.recipientISN.value=this.value\">");
			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT nickname, isn FROM isn ORDER BY nickname";
			IDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
				list.Append("<OPTION VALUE=\"" + HttpUtility.HtmlAttributeEncode(reader.GetString(1)) + "\">" + HttpUtility.HtmlEncode(reader.GetString(0) + " (" + reader.GetString(1) + ")"));
			reader.Close();
			conn.Close();
			return list.Append("</SELECT>").ToString();
		}

		/// <summary>
		/// Writes the unit's hide list (table PoopliHider) to aPath\serial\hider.txt, one
		/// "type id" a line.
		/// </summary>
		public static void WriteCynerexHider(string serial)
		{
			StringBuilder hider = new StringBuilder();
			SQLiteConnection conn = OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT type, id FROM PoopliHider WHERE serialnumber = ? ORDER BY type, id";
			SetSqlParameters(cmd, serial);
			IDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
				hider.Append(reader.GetString(0) + " " + reader.GetString(1) + "\r\n");
			reader.Close();
			conn.Close();
			Directory.CreateDirectory(aPath + @"\" + serial);
			File.WriteAllText(aPath + @"\" + serial + @"\hider.txt", hider.ToString());
		}
	}
}
