/*
 * Holds one show's listing data and turns it into a fixed-layout byte record. The numeric setters
 * store each value twice: as a plain field for the getters, and as big-endian bytes in a small
 * buffer that ToBytes copies into place. The string properties are stored as they are and are
 * encoded only when ToBytes runs. ToBytes builds a 28-byte header, then optional part and extra
 * blocks chosen by bits in Flags, then eight zero-terminated strings, and pads the whole record to
 * a multiple of 4 bytes.
 */
using System;
using System.Text;

namespace WiRNS.Replay
{
    public class ShowEntry
    {
        /// <summary>
        /// Assigns the backing fields directly rather than going through the setters. The byte
        /// buffers already start as zeros, so they still match these zero values. The strings start
        /// empty so that ToBytes can read their lengths.
        /// </summary>
        public ShowEntry()
        {
            l_flags = 0;
            l_time = 0;
            l_uid = 0;
            l_duration = 0;
            l_genre1 = 0;
            l_genre2 = 0;
            l_genre3 = 0;
            l_genre4 = 0;
            l_partNum = 0;
            l_partTot = 0;
            showtitle = "";
            eptitle = "";
            showdesc = "";
            actors = "";
            guests = "";
            suzukis = "";
            producer = "";
            director = "";

        }

        /// <summary>
        /// Big-endian images of the numeric properties. ToBytes copies them to header offsets 0, 4,
        /// 8, 12 and 14 to 17.
        /// </summary>
        private byte[] flags = new byte[4];
        private byte[] time = new byte[4];
        private byte[] uid = new byte[4];
        private byte[] duration = new byte[2];
        private byte[] genre1 = new byte[1];
        private byte[] genre2 = new byte[1];
        private byte[] genre3 = new byte[1];
        private byte[] genre4 = new byte[1];
        private byte[] len = new byte[2];

        private byte[] strlen = new byte[8];

        /// <summary>
        /// Holds partNum in bytes 0 to 1 and partTot in bytes 2 to 3. It goes into the record only
        /// when flag bit 0x40 is set.
        /// </summary>
        private byte[] partdata = new byte[4];

        /// <summary>
        /// Holds MPAA in bytes 0 to 1, Star in 2 to 3 and Year in 4 to 5. Bytes 6 and 7 are never
        /// assigned, so they stay zero. It goes into the record only when flag bit 0x20 is set.
        /// </summary>
        private byte[] extradata = new byte[8];

        private uint l_flags;

        public uint Flags
        {
            get { return l_flags; }
            // Writes the most significant byte first; for example, 0x00000060 gives flags = {0x00,
            // 0x00, 0x00, 0x60}. Bits 0x40 and 0x20 of this value decide which optional blocks
            // ToBytes writes.
            set {
                flags[3] = (byte)(value & 0xff);
                flags[2] = (byte)((value >> 8) & 0xff);
                flags[1] = (byte)((value >> 16) & 0xff);
                flags[0] = (byte)(value >> 24);
                l_flags = value;
            }
        }
        
        private int l_time;
        private short l_mpaa;
        private short l_star;
        private short l_year;
        public short MPAA
        {
            get { return l_mpaa; }
            // Only the low 16 bits are meaningful, and they are written high byte first into
            // extradata.
            set {
                extradata[1] = (byte)(value & 0xff);
                extradata[0] = (byte)((value >> 8) & 0xff);
                l_mpaa = value;
            }
        }

        public short Star
        {
            get { return l_star; }
            set {
                extradata[3] = (byte)(value & 0xff);
                extradata[2] = (byte)((value >> 8) & 0xff);
                l_star = value;
            }
        }

        public short Year
        {
            get { return l_year; }
            set {
                extradata[5] = (byte)(value & 0xff);
                extradata[4] = (byte)((value >> 8) & 0xff);
                l_year = value;
            }
        }

        public int Time
        {
            get { return l_time; }
            // For negative values, the arithmetic shift and byte casts keep the two's-complement
            // bytes, so -1 becomes FF FF FF FF.
            set {
                time[3] = (byte)(value & 0xff);
                time[2] = (byte)((value >> 8) & 0xff);
                time[1] = (byte)((value >> 16) & 0xff);
                time[0] = (byte)(value >> 24);
                l_time = value;
            }
        }

        private int l_uid;

        public int UID
        {
            get { return l_uid; }
            set {
                uid[3] = (byte)(value & 0xff);
                uid[2] = (byte)((value >> 8) & 0xff);
                uid[1] = (byte)((value >> 16) & 0xff);
                uid[0] = (byte)(value >> 24);
                l_uid = value; 
            }
        }
        
        private int l_duration;
        public int Duration
        {
            get { return l_duration; }
            // Only the low 16 bits reach the byte buffer, while the getter returns the full value.
            // For example, 70000 (0x11170) is stored as bytes 0x11, 0x70, but Duration still reads
            // back 70000.
            set {
                duration[1] = (byte)(value & 0xff);
                duration[0] = (byte)(value >> 8);
                l_duration = value;
            }
        }
        private int l_genre1;

        public int Genre1
        {
            get { return l_genre1; }
            // Only the low 8 bits of the value go into the record; the getter returns the value
            // exactly as it was assigned.
            set {
                genre1[0] = (byte)(value & 0xff);
                l_genre1 = value;
            }
        }
        private int l_genre2;

        public int Genre2
        {
            get { return l_genre2; }
            set {
                genre2[0] = (byte)(value & 0xff);
                l_genre2 = value;
            }
        }
        private int l_genre3;

        public int Genre3
        {
            get { return l_genre3; }
            set {
                genre3[0] = (byte)(value & 0xff);
                l_genre3 = value;
            }
        }
        private int l_genre4;

        public int Genre4
        {
            get { return l_genre4; }
            set {
                genre4[0] = (byte)(value & 0xff);
                l_genre4 = value;
            }
        }

        private int l_partNum;

        public int partNum
        {
            get { return l_partNum; }
            set
            {
                partdata[1] = (byte)(value & 0xff);
                partdata[0] = (byte)(value >> 8);
                l_partNum = value;
            }
        }



        private int l_partTot;

        public int partTot
        {
            get { return l_partTot; }
            set
            {
                partdata[3] = (byte)(value & 0xff);
                partdata[2] = (byte)(value >> 8);
                l_partTot = value;
            }
        }

        private string showtitle;

        public string Showtitle
        {
            get { return showtitle; }
            set 
            {
                showtitle = value;
            }
        }
        private string eptitle;

        public string Eptitle
        {
            get { return eptitle; }
            set 
            {
                eptitle = value;
            }
        }
        private string showdesc;

        public string Showdesc
        {
            get { return showdesc; }
            set 
            {
                showdesc = value;
            }
        }
        private string actors;

        public string Actors
        {
            get { return actors; }
            set 
            {
                actors = value;
            }
        }
        private string guests;

        public string Guests
        {
            get { return guests; }
            set 
            {
                guests = value;
            }
        }
        private string suzukis;

        public string Suzukis
        {
            get { return suzukis; }
            set 
            {
                suzukis = value;
            }
        }
        private string producer;

        public string Producer
        {
            get { return producer; }
            set 
            {
                producer = value;
            }
        }
        private string director;

        public string Director
        {
            get { return director; }
            set 
            {
                director = value;
            }
        }

        /// <summary>
        /// Every string property must be non-null here, because each one's Length is read. Because
        /// the array is newly allocated and starts as zeros, string terminators and padding need no
        /// explicit writes.
        /// </summary>
        public byte[] ToBytes()
        {
            
            // The 28 covers the fixed header, and the 8 covers one terminator byte per string. For
            // example, a 5-character title with the other seven strings empty gives 28 + 5 + 8 =
            // 41.
            int pktlen = 7 * 4 + showtitle.Length + eptitle.Length + showdesc.Length + actors.Length + guests.Length + suzukis.Length + producer.Length + director.Length + 8;
            if ((l_flags & 0x40) == 0x40)
            {
                pktlen += 4;
            }
            if ((l_flags & 0x20) == 0x20)
            {
                pktlen += 8;
            }
            // Rounds up to the next multiple of 4; in the example, 41 % 4 = 1, so 3 bytes are
            // added for a total of 44.
            if (pktlen % 4 > 0)
            {
                pktlen += (4 - (pktlen % 4));
            }
            byte[] response = new byte[pktlen];
            // The total record length, including padding, is stored big-endian in header bytes 18
            // to 19.
            byte[] pl = new byte[] { (byte)(pktlen >> 8), (byte)(pktlen & 0xff) };
            
            
            System.Array.Copy(flags, 0, response, 0, 4);
    	    System.Array.Copy(time, 0, response, 4, 4);
            System.Array.Copy(uid, 0, response, 8, 4);
            System.Array.Copy(duration, 0, response, 12, 2);
            System.Array.Copy(genre1, 0, response, 14, 1);
            System.Array.Copy(genre2, 0, response, 15, 1);
            System.Array.Copy(genre3, 0, response, 16, 1);
            System.Array.Copy(genre4, 0, response, 17, 1);
            System.Array.Copy(pl, 0, response, 18, 2);
            // Each length byte counts the string plus its terminator, so an empty string is
            // recorded as 1.
            response[20] = (byte)(showtitle.Length + 1);
            response[21] = (byte)(eptitle.Length + 1);
            response[22] = (byte)(showdesc.Length + 1);
            response[23] = (byte)(actors.Length + 1);
            response[24] = (byte)(guests.Length + 1);
            response[25] = (byte)(suzukis.Length + 1);
            response[26] = (byte)(producer.Length + 1);
            response[27] = (byte)(director.Length + 1);

            // Offset past the 28-byte header. It grows as the optional blocks and the strings are
            // placed.
            int pos = 0;

            // The part block always comes before the extra block. If both flags are set, the extra
            // block starts at byte 32 instead of 28.
            if ((l_flags & 0x40) == 0x40)
            {
    	        response[28] = partdata[0];
    	        response[29] = partdata[1];
    	        response[30] = partdata[2];
    	        response[31] = partdata[3];
                pos += 4;
            }
            if ((l_flags & 0x20) == 0x20)
            {
    	        response[28 + pos] = extradata[0];
                response[29 + pos] = extradata[1];
                response[30 + pos] = extradata[2];
                response[31 + pos] = extradata[3];
                response[32 + pos] = extradata[4];
                response[33 + pos] = extradata[5];
                response[34 + pos] = extradata[6];
                response[35 + pos] = extradata[7];
                pos += 8;
            }

            // Each string is placed at 28 + pos, and pos then advances by its length plus one,
            // leaving a zero terminator. In the 5-character example, the title occupies bytes 28
            // to 32, its terminator is at 33, and the seven empty strings take one zero byte each
            // at 34 to 40.
            System.Array.Copy(Encoding.Default.GetBytes(showtitle), 0, response, 28 + pos, showtitle.Length);
            pos += showtitle.Length + 1;
            System.Array.Copy(Encoding.Default.GetBytes(eptitle), 0, response, 28 + pos, eptitle.Length);
            pos += eptitle.Length + 1;
            System.Array.Copy(Encoding.Default.GetBytes(showdesc), 0, response, 28 + pos, showdesc.Length);
            pos += showdesc.Length + 1;
            System.Array.Copy(Encoding.Default.GetBytes(actors), 0, response, 28 + pos, actors.Length);
            pos += actors.Length + 1;
            System.Array.Copy(Encoding.Default.GetBytes(guests), 0, response, 28 + pos, guests.Length);
            pos += guests.Length + 1;
            System.Array.Copy(Encoding.Default.GetBytes(suzukis), 0, response, 28 + pos, suzukis.Length);
            pos += suzukis.Length + 1;
            System.Array.Copy(Encoding.Default.GetBytes(producer), 0, response, 28 + pos, producer.Length);
            pos += producer.Length + 1;
            System.Array.Copy(Encoding.Default.GetBytes(director), 0, response, 28 + pos, director.Length);
            // Bytes after the last terminator, such as 41 to 43 in the example, are the zero
            // padding added when pktlen was rounded up.
            pos += director.Length + 1;
    	    
            return response;
        }
    }   
}
