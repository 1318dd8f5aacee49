/*
 * Builds a fixed-layout program record as an uppercase hex string. The constructor turns each
 * value into zero-padded hex of a set width, and ToString joins the fields in declaration order.
 * The fixed fields take 44 bytes and the title block 228, so the whole record is 272 bytes (544
 * hex characters), the same number written into header.
 */
using System;

using System.Text;

namespace WiRNS.Replay {

	public class ProgramInfo {
		public string header;
		public string autorecord;
		public string isvalid;
		public string tuning;
		public string programflags;
		public string eventtime;
		public string tmsid;
		public string minutes;
		public string genre1;
		public string genre2;
		public string genre3;
		public string genre4;
		public string reclen;
		public string titlelen;
		public string eplen;
		public string desclen;
		public string actorlen;
		public string guestlen;
		public string suzukilen;
		public string prodlen;
		public string dirlen;
		public string descriptionblock;

		/// <summary>
		/// Widths count hex digits, not bytes: DWORD is 8 digits (4 bytes), WORD 4 and BYTE 2.
		/// </summary>
		static int DWORD = 8;
		static int WORD = 4;
		static int BYTE = 2;

		internal string convertToHex(int toConvert, int len) {
			// Pads to at least len digits but never truncates. For example, 30 with WORD gives
			// "001e", but 256 with BYTE gives "100" and a negative int gives eight digits; either
			// one shifts every later field in the record.
			return String.Format("{0:x" + len + "}", toConvert);
		}
		internal string convertToHex(string toConvert, int len) {
			// The zero-filled buffer pads the title with trailing zero bytes. If the encoded title
			// is longer than len bytes, Array.Copy throws.
			byte[] bytes = new byte[len];
			Array.Copy(System.Text.Encoding.Default.GetBytes(toConvert), 0, bytes, 0, System.Text.Encoding.Default.GetBytes(toConvert).Length);

			StringBuilder hex = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++) {
				hex.AppendFormat("{0:x2}", bytes[i]);
			}
			return hex.ToString();
		}
		public ProgramInfo(int tuning, int eventtime, int runningtime, string title) {
			header = convertToHex(272, DWORD);
			autorecord = convertToHex(1, DWORD);
			isvalid = convertToHex(1, DWORD);
			this.tuning = convertToHex(0, DWORD);
			this.programflags = convertToHex(0, DWORD);
			this.eventtime = convertToHex(eventtime, DWORD);
			tmsid = convertToHex(0, DWORD);
			minutes = convertToHex(runningtime, WORD);
			genre1 = convertToHex(0, BYTE);
			genre2 = convertToHex(0, BYTE);
			genre3 = convertToHex(0, BYTE);
			genre4 = convertToHex(0, BYTE);
			reclen = convertToHex(248, WORD);
			// Counts the title's characters plus one for the zero byte after it, so "News" gives
			// 5, written as "05".
			titlelen = convertToHex(title.Length + 1, BYTE);
			eplen = convertToHex(1, BYTE);
			desclen = convertToHex(1, BYTE);
			actorlen = convertToHex(1, BYTE);
			guestlen = convertToHex(1, BYTE);
			suzukilen = convertToHex(1, BYTE);
			prodlen = convertToHex(1, BYTE);
			dirlen = convertToHex(1, BYTE);
			descriptionblock = convertToHex(title, 228);
		}
		public override string ToString() {
			StringBuilder result = new StringBuilder();
			result.Append(header);
			result.Append(autorecord);
			result.Append(isvalid);
			result.Append(tuning);
			result.Append(programflags);
			result.Append(eventtime);
			result.Append(tmsid);
			result.Append(minutes);
			result.Append(genre1);
			result.Append(genre2);
			result.Append(genre3);
			result.Append(genre4);
			result.Append(reclen);
			result.Append(titlelen);
			result.Append(eplen);
			result.Append(desclen);
			result.Append(actorlen);
			result.Append(guestlen);
			result.Append(suzukilen);
			result.Append(prodlen);
			result.Append(dirlen);
			result.Append(descriptionblock);
			// Uppercasing only changes the hex letters a to f.
			return result.ToString().ToUpper();
		}
	}
}
