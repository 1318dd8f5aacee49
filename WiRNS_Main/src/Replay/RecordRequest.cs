/*
 * Builds a recording-request record as an uppercase hex string of 14 DWORD, 6 WORD and 4 BYTE
 * fields, 72 bytes (144 hex characters) in all. The constructor first derives the recurring and
 * firstrun flags from recordtype and adjusts the start time and length. It then converts each
 * value to zero-padded hex, and ToString joins the fields in declaration order.
 */
using System;

using System.Text;

namespace WiRNS.Replay {
	public class RecordRequest {
		public string unknown1;
		public string year;
		public string month;
		public string day;
		public string hour;
		public string minute;
		public string second;
		public string novalue;
		public string minutes;
		public string quality;
		public string input;
		public string channel;
		public string manual;
		public string guaranteed;
		public string recurring;
		public string keep;
		public string daysofweek;
		public string postpad;
		public string prepad;
		public string flags;
		public string unused1;
		public string category;
		public string unused2;
		public string firstrun;

		static int DWORD = 8;
		static int WORD = 4;
		static int BYTE = 2;
		/// <summary>
		/// Only guaranteed uses this long overload. A negative long prints 16 digits, widening that
		/// DWORD field to twice its size.
		/// </summary>
		internal string convertToHex(long toConvert, int len) {
			return String.Format("{0:x" + len + "}", toConvert);
		}
		internal string convertToHex(int toConvert, int len) {
			return String.Format("{0:x" + len + "}", toConvert);
		}
		internal string convertToHex(string toConvert, int len) {
			byte[] bytes = new byte[len];
			Array.Copy(System.Text.Encoding.Default.GetBytes(toConvert), 0, bytes, 0, System.Text.Encoding.Default.GetBytes(toConvert).Length);

			StringBuilder hex = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++) {
				hex.AppendFormat("{0:x2}", bytes[i]);
			}
			return hex.ToString();
		}
		public RecordRequest(DateTime recordTime, int duration, int quality, int tuning, int recordtype, int keep, long guranteed, int prepad, int postpad, int daysofweek, int input, int channel, int manual, int startDelay, int endPre, int category) {
			int firstrun = 0;
			int recurring = 0;
			// recordtype 1 gives recurring only, 2 gives recurring and firstrun, and 3 or any
			// other value gives neither.
			if (recordtype == 1) {
				firstrun = 0;
				recurring = 1;
			} else if (recordtype == 2) {
				firstrun = 1;
				recurring = 1;
			} else if (recordtype == 3) {
				firstrun = 0;
				recurring = 0;
			}
			// The start moves later by startDelay minutes and the length shrinks by endPre. For
			// example, 20:00 with startDelay 2, and a 60-minute duration with endPre 1, records
			// from 20:02 for 59 minutes.
			recordTime = recordTime.AddMinutes(startDelay);
			duration = duration - endPre;
			this.unknown1 = convertToHex(3, DWORD);
			// Date parts are written as WORDs, so month 12 gives "000c"; seconds are always
			// written as 0.
			this.year = convertToHex(recordTime.Year, WORD);
			this.month = convertToHex(recordTime.Month, WORD);
			this.day = convertToHex(recordTime.Day, WORD);
			this.hour = convertToHex(recordTime.Hour, WORD);
			this.minute = convertToHex(recordTime.Minute, WORD);
			this.second = convertToHex(0, WORD);
			// Holds manual times a fixed factor, so it is zero whenever manual is 0.
			this.novalue = convertToHex(manual * 26924, DWORD);
			this.minutes = convertToHex(duration, DWORD);
			this.quality = convertToHex(quality, DWORD);
			this.input = convertToHex(input, DWORD);
			this.channel = convertToHex(channel, DWORD);
			this.manual = convertToHex(manual, DWORD);
			this.guaranteed = convertToHex(guranteed, DWORD);
			this.recurring = convertToHex(recurring, DWORD);
			this.keep = convertToHex(keep, DWORD);
			// BYTE fields grow past two digits for values over 255 or below zero, which shifts
			// every later field.
			this.daysofweek = convertToHex(daysofweek, BYTE);
			this.postpad = convertToHex(postpad, BYTE);
			this.prepad = convertToHex(prepad, BYTE);
			this.flags = convertToHex(0, BYTE);
			this.unused1 = convertToHex(0, DWORD);
			this.category = convertToHex(category, DWORD);
			this.unused2 = convertToHex(0, DWORD);
			this.firstrun = convertToHex(firstrun, DWORD);
		}
		public override string ToString() {
			StringBuilder result = new StringBuilder();
			result.Append(unknown1);
			result.Append(year);
			result.Append(month);
			result.Append(day);
			result.Append(hour);
			result.Append(minute);
			result.Append(second);
			result.Append(novalue);
			result.Append(minutes);
			result.Append(quality);
			result.Append(input);
			result.Append(channel);
			result.Append(manual);
			result.Append(guaranteed);
			result.Append(recurring);
			result.Append(keep);
			result.Append(daysofweek);
			result.Append(postpad);
			result.Append(prepad);
			result.Append(flags);
			result.Append(unused1);
			result.Append(category);
			result.Append(unused2);
			result.Append(firstrun);
			return result.ToString().ToUpper();
		}
	}
}
