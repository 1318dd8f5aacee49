/*
 * Produces the same 272-byte hex record as ProgramInfo, with identical fields, widths, fixed
 * values and order. The constructor converts each input to zero-padded hex, and ToString
 * concatenates the fields in order and uppercases the result. Editing the layout here does not
 * change ProgramInfo, so the two records match only if both are edited together.
 */
using System;

using System.Text;

namespace WiRNS.Replay {

	public class ProgramRequest { 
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
		/// Each width is a count of hex characters, two per byte.
		/// </summary>
		static int DWORD = 8;
		static int WORD = 4;
		static int BYTE = 2;
		internal string convertToHex(int toConvert, int len) {
			// Gives at least len digits and never cuts a value short. A value too large for its
			// width, such as 300 in a BYTE field ("12c"), or any negative value lengthens the
			// string and moves the fields after it.
			return String.Format("{0:x" + len + "}", toConvert);
		}
		internal string convertToHex(string toConvert, int len) {
			// Unused buffer bytes stay zero; an encoded string longer than len bytes makes
			// Array.Copy throw.
			byte[] bytes = new byte[len];
			Array.Copy(System.Text.Encoding.Default.GetBytes(toConvert), 0, bytes, 0, System.Text.Encoding.Default.GetBytes(toConvert).Length);

			StringBuilder hex = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++) {
				hex.AppendFormat("{0:x2}", bytes[i]);
			}
			return hex.ToString();
		}
		public ProgramRequest(int tuning, int eventtime, int runningtime, string title) {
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
			titlelen = convertToHex(title.Length + 1, BYTE);
			eplen = convertToHex(1, BYTE);
			desclen = convertToHex(1, BYTE);
			actorlen = convertToHex(1, BYTE);
			guestlen = convertToHex(1, BYTE);
			suzukilen = convertToHex(1, BYTE);
			prodlen = convertToHex(1, BYTE);
			dirlen = convertToHex(1, BYTE);
			// Title bytes fill the start of the 228-byte block and the rest stays zero, so a
			// 4-byte title leaves 224 zero bytes (448 "0" characters).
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
			// The result is 544 characters long when no field overflows its width.
			return result.ToString().ToUpper();
		}
	}
}
