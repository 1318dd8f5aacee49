using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// What the server reads off a box's request: its serial number, the per-unit flag files
	/// and gzip bodies.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// The unit's serial number from the "serial" value of the request line's query, or "".
		/// </summary>
		public static string GetSerialNumber(string[] requestLines)
		{
			string[] request = requestLines[0].Split(' ');
			if (request.Length > 1 && request[1].IndexOf('?') >= 0)
			{
				foreach (string pair in request[1].Substring(request[1].IndexOf('?') + 1).Split('&'))
				{
					if (pair.StartsWith("serial="))
						return Uri.UnescapeDataString(pair.Substring(7));
				}
			}
			return "";
		}

		/// <summary>
		/// A flag file in aPath (servers.no, lineups.no, skip.no) lists the serial numbers it
		/// applies to, one a line. Returns the line naming serial, or null when it is not listed.
		/// </summary>
		public static string GetExists(string serial, string flagFile, bool ignoreCase)
		{
			string file = aPath + @"\" + flagFile;
			if (serial == null || serial.Length == 0 || !File.Exists(file))
				return null;
			foreach (string line in File.ReadAllLines(file, Encoding.Default))
			{
				if (String.Compare(line.Trim(), serial, ignoreCase) == 0)
					return line;
			}
			return null;
		}

		/// <summary>
		/// True for a unit listed in skip.no: its requests are not passed to the upstream service.
		/// </summary>
		public static bool CheckSkip(string serial)
		{
			return GetExists(serial, "skip.no", true) != null;
		}

		/// <summary>
		/// Text as hex digits, so that it passes through a URL or a form value unchanged.
		/// </summary>
		public static string EncodeHex(string text)
		{
			return ReplayCrypt.ByteArrayToHexString(Encoding.Default.GetBytes(text == null ? "" : text));
		}

		/// <summary>
		/// The text that EncodeHex made.
		/// </summary>
		public static string DecodeHex(string hex)
		{
			return Encoding.Default.GetString(ReplayCrypt.HexStringToByteArray(hex == null ? "" : hex));
		}

		/// <summary>
		/// The text gzipped, as a reply body.
		/// </summary>
		public static byte[] GZip(string text)
		{
			MemoryStream body = new MemoryStream();
			GZipStream gzip = new GZipStream(body, CompressionMode.Compress);
			byte[] data = Encoding.Default.GetBytes(text);
			gzip.Write(data, 0, data.Length);
			gzip.Close();
			return body.ToArray();
		}

		public static byte[] GZipDecompress(byte[] data)
		{
			GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
			MemoryStream result = new MemoryStream();
			gzip.CopyTo(result);
			gzip.Close();
			return result.ToArray();
		}

		/// <summary>
		/// The reply with its body gzipped and its headers saying so.
		/// </summary>
		public static byte[] gzipResponse(byte[] response)
		{
			string text = Encoding.Default.GetString(response);
			int headerEnd = text.IndexOf("\r\n\r\n");
			if (headerEnd < 0)
				return response;
			MemoryStream body = new MemoryStream();
			GZipStream gzip = new GZipStream(body, CompressionMode.Compress);
			gzip.Write(response, headerEnd + 4, response.Length - headerEnd - 4);
			gzip.Close();
			byte[] zipped = body.ToArray();
			string headers = "";
			foreach (string line in text.Substring(0, headerEnd).Split(new string[] { "\r\n" }, StringSplitOptions.None))
			{
				if (!line.ToLower().StartsWith("content-length:"))
					headers += line + "\r\n";
			}
			byte[] head = Encoding.Default.GetBytes(headers + "Content-Encoding: gzip\r\nContent-Length: " + zipped.Length + "\r\n\r\n");
			byte[] result = new byte[head.Length + zipped.Length];
			head.CopyTo(result, 0);
			zipped.CopyTo(result, head.Length);
			return result;
		}
	}
}
