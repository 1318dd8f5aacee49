/*
 * Holds one channel's guide data and its shows, and serializes them to bytes. The output starts
 * with a 12-byte header: modified, uid, then the total length of the show data, each 4 bytes
 * big-endian. Each ShowEntry's bytes follow in the order the shows were added. The property
 * setters keep each int and its byte form in step.
 */
using System;
using System.Collections;

namespace WiRNS.Replay
{
	/// <summary>
	/// ChannelGuideEntry -- used by the Replay TV Set Top Box -- denotes the
	/// listings of a channel.
	/// </summary>
	public class ChannelGuideEntry
	{
		#region Instance Variables

		private ArrayList shows;
		/// <summary>
		/// Big-endian byte forms of the properties, all zero until the matching setter runs.
		/// </summary>
		private byte[] modified = new byte[4];
		private byte[] uid = new byte[4];
		private byte[] len = new byte[4];
		private int l_modified;
		private int l_uid;
		private int l_len;

		#endregion

		#region Properties

		public int UID
		{
			get
			{
				return l_uid;
			}
			set
			{
				// Most significant byte first: 0x01020304 becomes 01 02 03 04. Negative values
				// keep their two's-complement bytes.
				uid[3] = (byte)(value&0xff);
				uid[2] = (byte)((value>>8)&0xff);
				uid[1] = (byte)((value>>16)&0xff);
				uid[0] = (byte)((value>>24)&0xff);
				l_uid = value;
			}
		}

		public int Modified
		{
			get
			{
				return l_modified;
			}
			set
			{
				modified[3] = (byte)(value&0xff);
				modified[2] = (byte)((value>>8)&0xff);
				modified[1] = (byte)((value>>16)&0xff);
				modified[0] = (byte)((value>>24)&0xff);
				l_modified = value;	
			}
		}

		public int Len
		{
			get
			{
				return l_len;
			}
			set
			{
				len[3] = (byte)(value&0xff);
				len[2] = (byte)((value>>8)&0xff);
				len[1] = (byte)((value>>16)&0xff);
				len[0] = (byte)((value>>24)&0xff);
				l_len = value;
			}
		}
		#endregion

		#region Public Methods

		public ChannelGuideEntry()
		{
			shows = new ArrayList();
		}

		/// <summary>
		/// Shows are written out by ToBytes in the order they are added here.
		/// </summary>
		public void AddShow(uint m_flags, Int16 m_mpaa, Int16 m_star, Int16 m_year, Int32 m_time, Int32 m_uid, Int32 m_duration, Int32 m_genre1, Int32 m_genre2, Int32 m_genre3, Int32 m_genre4, Int32 m_partnum, Int32 m_parttot, string m_showtitle, string m_eptitle, string m_showdesc, string m_actors, string m_guests, string m_suzukis, string m_producer, string m_director)
		{
			ShowEntry show = new ShowEntry();
			show.Flags=m_flags;
			show.UID=m_uid;
			show.Time=m_time;
			show.Duration=m_duration;
			show.Genre1=m_genre1;
			show.Genre2=m_genre2;
			show.Genre3=m_genre3;
			show.Genre4=m_genre4;
			show.partNum=m_partnum;
			show.partTot=m_parttot;
			show.Showtitle=m_showtitle;
			show.Eptitle=m_eptitle;
			show.Showdesc=m_showdesc;
			show.Actors=m_actors;
			show.Guests=m_guests;
			show.Suzukis=m_suzukis;
			show.Producer=m_producer;
			show.Director=m_director;
			show.MPAA=m_mpaa;
			show.Star=m_star;
			show.Year=m_year;
			this.shows.Add(show);
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Returns a longer copy whose extra bytes are zero; the original array is left as it was.
		/// </summary>
		protected byte[] GrowArray(byte[] array, int size)
		{
			byte[] tmp = new byte[array.Length+size];
			Array.Copy(array,tmp,array.Length);
			return tmp;
		}

		#endregion

		#region Public Methods

		public byte[] ToBytes()
		{
			// Bytes 8 to 11 are filled only after the loop, once the total show length is known.
			// ToBytes writes that computed total there, not the Len property.
			byte[] ret = new byte[12];
			int shows_len = 0;

			// the first 8 bytes are the modified and uid values
			Array.Copy(modified,0,ret,0,4);
			Array.Copy(uid,0,ret,4,4);

			for (int i=0;i<shows.Count;i++)
			{
				ShowEntry show = (ShowEntry)shows[i];
				byte[] show_data = show.ToBytes();
				shows_len += show_data.Length;
				int pos = ret.Length;
				ret = GrowArray(ret, show_data.Length);
				// Appends each show after the bytes already present; shows of 40 and 60 bytes give
				// a 112-byte result.
				Array.Copy(show_data,0,ret,pos,show_data.Length);
			}

			ret[11] = (byte)(shows_len&0xff);
			ret[10] = (byte)((shows_len>>8)&0xff);
			ret[9] = (byte)((shows_len>>16)&0xff);
			// No mask is needed because the cast keeps only the low 8 bits; a total of 100 gives
			// bytes 00 00 00 64.
			ret[8] = (byte)((shows_len>>24));
			return ret;
		}

		#endregion
	}
}
