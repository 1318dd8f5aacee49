using System;
using System.Text;

namespace WiRNS.Replay
{
	/// <summary>
	/// The transforms of the unit directory's (RDDNS) and the units' file system (httpfs)
	/// queries and replies, and the hex text they travel in. Each decrypt undoes its encrypt.
	/// </summary>
	public class ReplayCrypt
	{
		private const string RDDNSKey = "rd/servlet";
		private const string HTTPFSKey = "httpfs";

		public static byte[] RDDNSEncrypt(string text)
		{
			return Transform(Encoding.Default.GetBytes(text), RDDNSKey);
		}

		public static byte[] RDDNSDecrypt(byte[] data)
		{
			return Transform(data, RDDNSKey);
		}

		public static byte[] HTTPFSEncrypt(string text)
		{
			return Transform(Encoding.Default.GetBytes(text), HTTPFSKey);
		}

		public static byte[] HTTPFSDecrypt(byte[] data)
		{
			return Transform(data, HTTPFSKey);
		}

		/// <summary>
		/// Each byte XORed with the key's bytes in turn; applied twice it gives the data back.
		/// </summary>
		private static byte[] Transform(byte[] data, string key)
		{
			byte[] result = new byte[data.Length];
			for (int i = 0; i < data.Length; i++)
				result[i] = (byte)(data[i] ^ key[i % key.Length]);
			return result;
		}

		/// <summary>
		/// Two upper-case hex digits a byte.
		/// </summary>
		public static string ByteArrayToHexString(byte[] data)
		{
			StringBuilder hex = new StringBuilder(data.Length * 2);
			foreach (byte b in data)
				hex.Append(b.ToString("X2"));
			return hex.ToString();
		}

		/// <summary>
		/// The bytes of hex text (either case).
		/// </summary>
		public static byte[] HexStringToByteArray(string hex)
		{
			byte[] data = new byte[hex.Length / 2];
			for (int i = 0; i < data.Length; i++)
				data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			return data;
		}
	}
}
