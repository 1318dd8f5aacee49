/*
 * Encodes recording settings as fixed-layout binary records written in hexadecimal text.
 * ReplayChannel and SlotData each turn constructor arguments into one zero-padded hex string per
 * field. ToString joins those strings in a fixed order and uppercases the result. Numbers are
 * written most significant digit first, and text becomes a zero-filled byte run. Each class
 * carries its own copy of the convertToHex helpers, and instances share only the static width
 * constants.
 */
using System;
using System.Text;
using System.ServiceProcess;
using System.Xml.Serialization;
using WiRNS;
using WiRNS.Logger;

namespace WiRNS.Replay {
    public class ReplayChannel {
        /// <summary>
        /// Widths count hex digits, two per byte: QWORD is 8 bytes, DWORD 4 and BYTE 1. The layout
        /// holds only while each value fits its width, because a larger value prints more digits
        /// and shifts every later field.
        /// </summary>
        private static int QWORD = 16;
        private static int DWORD = 8;
        private static int BYTE = 2;
        /// <summary>
        /// The public fields hold already-encoded hex, not values. Anything assigned to one
        /// directly must keep that field's width.
        /// </summary>
        public string replayShow;
        public string themeFlags;
        public string suzukiID;
        public string minutes;
        public string keywords;
        public string channelID;
        public string category;
        public string channelType;
        public string quality;
        public string stored;
        public string keep;
        public string daysOfWeek;
        public string afterPadding;
        public string beforePadding;
        public string channelFlags;
        public string themePriority;
        public string secondsAllocated;
        public string label;
        public string reserved;
        public string spaceAllocated;
        public string unknown1;
        public string unknown2;
        public string unknown3;
        public string unknown4;

        /// <summary>
        /// "{0:x8}" pads with zeros to at least len lowercase digits, so 300 becomes "0000012c". A
        /// negative long prints all 16 digits of its two's complement.
        /// </summary>
        internal string convertToHex(long toConvert, int len) {
            return string.Format("{0:x" + len + "}", toConvert);
        }
        /// <summary>
        /// A negative int prints as its 32-bit two's complement, so -1 becomes "ffffffff" at width
        /// 8.
        /// </summary>
        internal string convertToHex(int toConvert, int len) {
            return string.Format("{0:x" + len + "}", toConvert);
        }
        /// <summary>
        /// Text is turned into bytes with Encoding.Default, reached through ASCIIEncoding, and
        /// zero-filled to len bytes, giving 2*len digits. For example, "AB" with len 4 gives
        /// "41420000". Text longer than len bytes makes Array.Copy throw ArgumentException.
        /// </summary>
        internal string convertToHex(string toConvert, int len) {
            byte[] hex = new byte[len];
            Array.Copy(ASCIIEncoding.Default.GetBytes(toConvert), 0, hex, 0, ASCIIEncoding.Default.GetBytes(toConvert).Length);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hex.Length; i++) {
                sb.AppendFormat("{0:x2}", hex[i]);
            }
            return sb.ToString();
        }
        public ReplayChannel(int themeFlags, int suzukiID, int minutes, int channelID, int category, int channelType, int quality, int themePriority, bool guaranteed, string label) {
            int spaceAlloTime = 0;
            long spaceAlloSpace = 0L;
            // Only guaranteed channels reserve capacity. For example, 30 minutes gives 1800
            // seconds, written "00000708". Otherwise secondsAllocated and spaceAllocated are zero.
            if (guaranteed) {
                spaceAlloTime = minutes * 60;
                spaceAlloSpace = WiRNSMain.getSpaceAllocated(minutes, quality);
            }
            // 512 empty bytes, written as 1024 zeros.
            this.replayShow = convertToHex("", 512);
            this.themeFlags = convertToHex(themeFlags, DWORD);
            this.suzukiID = convertToHex(suzukiID, DWORD);
            this.minutes = convertToHex(minutes, DWORD);
            // The label is copied into keywords only when channelType is 2. Otherwise keywords is
            // 48 zero bytes, and the label is still written again further down.
            this.keywords = convertToHex(channelType == 2 ? label : "", 48);
            this.channelID = convertToHex(channelID, DWORD);
            // Category becomes a one-bit mask: 3 gives 1 << 3 = 8, written "00000008". 255 gives
            // no bits.
            this.category = convertToHex(category == 255 ? 0 : 1 << category, DWORD);
            this.channelType = convertToHex(channelType, DWORD);
            this.quality = convertToHex(quality, DWORD);
            // From here, stored, keep, daysOfWeek, the paddings, channelFlags, reserved and the
            // unknown fields take fixed values whatever the arguments.
            this.stored = convertToHex(0, DWORD);
            this.keep = convertToHex(0, DWORD);
            this.daysOfWeek = convertToHex(127, BYTE);
            this.afterPadding = convertToHex(0, BYTE);
            this.beforePadding = convertToHex(0, BYTE);
            this.channelFlags = convertToHex(4, BYTE);
            this.themePriority = convertToHex(themePriority, DWORD);
            this.secondsAllocated = convertToHex(spaceAlloTime, DWORD);
            this.label = convertToHex(label, 48);
            this.reserved = convertToHex("", 32);
            this.spaceAllocated = convertToHex(spaceAlloSpace, QWORD);
            this.unknown1 = convertToHex(0, DWORD);
            this.unknown2 = convertToHex(0, DWORD);
            this.unknown3 = convertToHex(0, DWORD);
            this.unknown4 = convertToHex(0, DWORD);
        }
        /// <summary>
        /// Append order is the record layout, so reordering these calls changes the record. With
        /// every value in range the result is 712 bytes, or 1424 uppercase hex characters.
        /// </summary>
        public override string ToString() {
            StringBuilder output = new StringBuilder();
            output.Append(this.replayShow);
            output.Append(this.themeFlags);
            output.Append(this.suzukiID);
            output.Append(this.minutes);
            output.Append(this.keywords);
            output.Append(this.channelID);
            output.Append(this.category);
            output.Append(this.channelType);
            output.Append(this.quality);
            output.Append(this.stored);
            output.Append(this.keep);
            output.Append(this.daysOfWeek);
            output.Append(this.afterPadding);
            output.Append(this.beforePadding);
            output.Append(this.channelFlags);
            output.Append(this.themePriority);
            output.Append(this.secondsAllocated);
            output.Append(this.label);
            output.Append(this.reserved);
            output.Append(this.spaceAllocated);
            output.Append(this.unknown1);
            output.Append(this.unknown2);
            output.Append(this.unknown3);
            output.Append(this.unknown4);
            return output.ToString().ToUpper();
        }
    }

    public class SlotData {
        /// <summary>
        /// WORD is two bytes, or four hex digits, and is used for the date and time parts.
        /// </summary>
        private static int DWORD = 8;
        private static int WORD = 4;
        private static int BYTE = 2;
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
        public string flags1;
        public string channeltext;
        public string flags2;
        public string flags3;
        public string flags4;
        public string flags5;

        internal string convertToHex(long toConvert, int len) {
            return string.Format("{0:x" + len + "}", toConvert);
        }
        internal string convertToHex(int toConvert, int len) {
            return string.Format("{0:x" + len + "}", toConvert);
        }
        internal string convertToHex(string toConvert, int len) {
            byte[] hex = new byte[len];
            Array.Copy(ASCIIEncoding.Default.GetBytes(toConvert), 0, hex, 0, ASCIIEncoding.Default.GetBytes(toConvert).Length);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hex.Length; i++) {
                sb.AppendFormat("{0:x2}", hex[i]);
            }
            return sb.ToString();
        }
        public SlotData(DateTime recordTime, int duration, int quality, int tuning, int recordtype, int keep, long guranteed, int prepad, int postpad, int daysofweek, int input, int channel, int manual, int startDelay, int endPre, int category, string channeltext) {
            int firstrun   = 0;
            int recurring  = 0;

            // Both flags stay 0 for any recordtype other than 1 or 2. Type 1 sets only recurring,
            // and type 2 sets recurring and firstrun.
            if (recordtype == 1) { //SF
                firstrun = 0;
                recurring = 1;
            } else if (recordtype == 2) { //SR
                firstrun = 1;
                recurring = 1;
            } else if (recordtype == 3) { //OT
                firstrun = 0;
                recurring = 0;
            }

            // Start and end are adjusted before encoding. For example, a 20:58 start with
            // startDelay 2 is written as 21:00, and duration 60 with endPre 3 is written as 57, or
            // "00000039".
            recordTime = recordTime.AddMinutes(startDelay);
            duration -= endPre;

            this.unknown1  = convertToHex(3, DWORD);
            // The parts come from the shifted time, so hour 21 becomes "0015". Seconds are always
            // written as zero whatever recordTime holds.
            this.year      = convertToHex(recordTime.Year, WORD);
            this.month     = convertToHex(recordTime.Month, WORD);
            this.day       = convertToHex(recordTime.Day, WORD);
            this.hour      = convertToHex(recordTime.Hour, WORD);
            this.minute    = convertToHex(recordTime.Minute, WORD);
            this.second    = convertToHex(0, WORD);
            // Zero whenever manual is 0; otherwise manual times a fixed constant.
            this.novalue   = convertToHex(manual * 26924, DWORD);
            this.minutes   = convertToHex(duration, DWORD);
            this.quality   = convertToHex(quality, DWORD);
            this.input     = convertToHex(input, DWORD);
            this.channel   = convertToHex(channel, DWORD);
            this.manual    = convertToHex(manual, DWORD);
            // The long argument keeps the DWORD width only up to 0xFFFFFFFF.
            this.guaranteed = convertToHex(guranteed, DWORD);
            this.recurring = convertToHex(recurring, DWORD);
            this.keep      = convertToHex(keep, DWORD);
            this.daysofweek = convertToHex(daysofweek, BYTE);
            this.postpad   = convertToHex(postpad, BYTE);
            this.prepad    = convertToHex(prepad, BYTE);
            this.flags     = convertToHex(0, BYTE);
            this.unused1   = convertToHex(0, DWORD);
            this.category  = convertToHex(category, DWORD);
            this.unused2   = convertToHex(0, DWORD);
            this.firstrun  = convertToHex(firstrun, DWORD);
            this.flags1    = convertToHex(0, DWORD);
            // A 20-byte zero-filled text field, 40 hex characters; longer text throws in
            // convertToHex.
            this.channeltext = convertToHex(channeltext, 20);
            this.flags2    = convertToHex(0, DWORD);
            this.flags3    = convertToHex(0, DWORD);
            this.flags4    = convertToHex(0, DWORD);
            this.flags5    = convertToHex(0, DWORD);
        }
        /// <summary>
        /// Field order here is the slot layout. With values in range the record is 112 bytes, or
        /// 224 uppercase hex characters.
        /// </summary>
        public override string ToString() {
            StringBuilder output = new StringBuilder();
            output.Append(this.unknown1);
            output.Append(this.year);
            output.Append(this.month);
            output.Append(this.day);
            output.Append(this.hour);
            output.Append(this.minute);
            output.Append(this.second);
            output.Append(this.novalue);
            output.Append(this.minutes);
            output.Append(this.quality);
            output.Append(this.input);
            output.Append(this.channel);
            output.Append(this.manual);
            output.Append(this.guaranteed);
            output.Append(this.recurring);
            output.Append(this.keep);
            output.Append(this.daysofweek);
            output.Append(this.postpad);
            output.Append(this.prepad);
            output.Append(this.flags);
            output.Append(this.unused1);
            output.Append(this.category);
            output.Append(this.unused2);
            output.Append(this.firstrun);
            output.Append(this.flags1);
            output.Append(this.channeltext);
            output.Append(this.flags2);
            output.Append(this.flags3);
            output.Append(this.flags4);
            output.Append(this.flags5);
            return output.ToString().ToUpper();
        }
    }
}
