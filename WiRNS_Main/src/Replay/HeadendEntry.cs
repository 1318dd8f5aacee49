/*
 * Holds one headend record as fixed-size byte fields and packs them into a 56-byte block. The UID
 * and Number setters keep an int copy and also write a big-endian byte copy. ToBytes joins the
 * byte arrays at fixed offsets. The type byte is set only by the constructor.
 */
using System;
using System.Text;

namespace WiRNS.Replay
{
    public class HeadendEntry
    {
        /// <summary>
        /// Keeps the full int, so the getter returns what was set even though only 4 bytes are
        /// serialized.
        /// </summary>
        private int l_uid;
        /// <summary>
        /// Only the low 16 bits of this value reach the serialized bytes.
        /// </summary>
        private int l_number;
        private byte[] uid = new byte[4];
        private byte[] number = new byte[2];
        private byte[] lineup = new byte[1];
        private byte[] type = new byte[1];
        private byte[] name = new byte[16];
        private byte[] desc = new byte[32];

        public int UID
        {
            get
            {
                return l_uid;
            }
            set
            {
                // Writes the value big-endian, so 0x01020304 becomes uid = {01, 02, 03, 04}.
                uid[3] = (byte)(value & 0xFF);
                uid[2] = (byte)((value >> 8) & 0xFF);
                uid[1] = (byte)((value >> 16) & 0xFF);
                uid[0] = (byte)((value >> 24) & 0xFF);
                l_uid = value;
            }
        }

        public int Number
        {
            get
            {
                return l_number;
            }
            set
            {
                // Takes only the low 16 bits, so 0x12345 serializes as {0x23, 0x45} while Number
                // still returns 0x12345.
                number[1] = (byte)(value & 0xFF);
                number[0] = (byte)((value >> 8) & 0xFF);
                l_number = value;
            }
        }

        public byte Lineup
        {
            get
            {
                return lineup[0];
            }
            set
            {
                lineup[0] = value;
            }
        }

        public string Name
        {
            get
            {
                // Decodes all 16 bytes, so unused trailing zero bytes come back as '\0'
                // characters.
                return Encoding.Default.GetString(name);
            }
            set
            {
                // Longer strings are cut to 16 bytes; shorter ones overwrite only their own
                // length, and later bytes keep earlier contents.
                if (value.Length > 16)
                {
                    Array.Copy(Encoding.Default.GetBytes(value), 0, name, 0, 16);
                }
                else
                {
                    Array.Copy(Encoding.Default.GetBytes(value), 0, name, 0, value.Length);
                }
            }
        }

        public string Desc
        {
            get
            {
                return Encoding.Default.GetString(desc);
            }
            set
            {
                // Uses the same rule as Name, with a 32-byte limit.
                if (value.Length > 32)
                {
                    Array.Copy(Encoding.Default.GetBytes(value), 0, desc, 0, 32);
                }
                else
                {
                    Array.Copy(Encoding.Default.GetBytes(value), 0, desc, 0, value.Length);
                }
            }
        }

        public byte[] ToBytes()
        {
            // The layout is uid 0-3, number 4-5, lineup 6, type 7, name 8-23 and desc 24-55.
            byte[] bytes = new byte[56];

            Array.Copy(uid, 0, bytes, 0, 4);
            Array.Copy(number, 0, bytes, 4, 2);
            Array.Copy(lineup, 0, bytes, 6, 1);
            Array.Copy(type, 0, bytes, 7, 1);
            Array.Copy(name, 0, bytes, 8, 16);
            Array.Copy(desc, 0, bytes, 24, 32);

            return bytes;
        }

        public HeadendEntry()
        {
            // The class has no setter for type, so every entry serializes byte 7 as 1.
            type[0] = 1;
        }
    }
}
