/*
 * Decodes a replay unit's binary guide file into an XML guide file and SQLite rows, and handles
 * single show records passed between units. The public SaveGuideAsXML() keeps the list of
 * already-downloaded show ids, clears the unit's rows, and calls its overload inside a
 * transaction. The overload waits on the shared WiRNSMain.guideIsSaving flag and picks the 4000 or
 * 5000 layout from the file's first four bytes. Each layout reads the whole file, builds a
 * category list and a channel list keyed by channel id, then walks fixed-size show records.
 * DoIVSShow decodes one hex-encoded show sent to a unit, and GetReplayShow returns the raw record
 * bytes for one show id.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Data;
using Finisar.SQLite;
using System.Xml;

namespace WiRNS.Replay
{
	/// <summary>
	/// Guide instances are built with the two-argument constructor, which sets the paths and unit
	/// name that every save and lookup method reads. The three-argument constructor sets only isn
	/// and data, so guideFile stays null and the File.Exists checks in the save, BuildChannels and
	/// GetReplayShow paths come out false.
	/// </summary>
	public class ReplayGuide
	{
		/// <summary>
		/// Path of the binary guide being decoded: the per-unit path from
		/// WiRNSMain.GetGuidePathName, or the shared all\guide.dat when the serial is "all".
		/// </summary>
		private string guideFile;
		/// <summary>
		/// Set only when the serial is not "all"; the XML writer is created only in that case, so
		/// this path is never opened while it is null.
		/// </summary>
		private string guideXMLFile;
		/// <summary>
		/// Unit name used in log lines and as the key into WiRNSMain.replays when deciding whether
		/// received shows are written to the XML.
		/// </summary>
		private string fname;
		private string serial;
		private string data;
		private string isn;
		/// <summary>
		/// When true the save methods create no XML writer and insert no category rows, but every
		/// show record is still inserted into replayguide and dnra_programs.
		/// </summary>
		private bool all;
		/// <summary>
		/// Static, so it covers every instance: it makes the test-and-set of
		/// WiRNSMain.guideIsSaving a single step, so two threads cannot both see the flag clear and
		/// start saving.
		/// </summary>
		private static readonly object guideSaveLock = new object();

		public ReplayGuide()
		{}
		/// <summary>
		/// The serial "all" replaces the per-unit guide path and sets the all flag; any other
		/// serial gets an XML output path beside its own folder.
		/// </summary>
		public ReplayGuide(string replay, string rserial)
		{
			fname = replay;
			serial = rserial;

			guideFile = WiRNSMain.GetGuidePathName(serial);

			if (serial == "all")
			{
				guideFile = WiRNSMain.aPath + "\\all\\guide.dat";
				all = true;
			}
			else
				guideXMLFile = WiRNSMain.aPath + "\\" + serial + "\\guide.xml";
		}

		/// <summary>
		/// The size argument is not stored.
		/// </summary>
		public ReplayGuide(string ISN, string size, string Data)
		{
			isn = ISN;
			data = Data;
		}

		/// <summary>
		/// Reads the first four bytes of guideFile and maps the value to 1, 2, 3 or -1. Callers
		/// treat 1 and 2 the same (the 4000 layout), 3 as the 5000 layout, and -1 matches no case,
		/// so nothing is decoded. File.OpenRead throws if the file is absent, so every caller
		/// checks File.Exists first.
		/// </summary>
		private int CheckVersion()
		{
			FileStream header = File.OpenRead(guideFile);
			byte[] type = new byte[4];
			header.Read(type, 0, 4);
			header.Close();
			int Type = WiRNSMain.ReplayByteToInt(type, 0, 4);

			switch (Type)
			{
				case 196609:	//4k & 5500
					return 1;
				case 327681:	//4k2 only
					return 2;
				case 0x2:	//5000
					return 3;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Rebuilds the unit's replayguide and categories rows from the guide file. Returns 1 on
		/// success and -1 when the file is absent, the version is unknown or a layout save fails.
		/// If the overload throws, retVal keeps its initial 0 and the transaction is never
		/// committed.
		/// </summary>
		public int SaveGuideAsXML()
		{
			int retVal = 0;

			SQLiteConnection _conn = WiRNSMain.OpenDatabase();
			SQLiteCommand _cmd = _conn.CreateCommand();
			// The recordings already downloaded to this server stay marked when they are written again.
			ArrayList downloaded = new ArrayList();
			// Only rows flagged downloaded = 'true' are kept in memory, so that flag can be put
			// back once the table has been rebuilt.
			_cmd.CommandText = "SELECT showid FROM replayguide WHERE serialnumber = @serial AND downloaded = 'true'";
			AddTextParameter(_cmd, "@serial", serial);
			IDataReader _dr = _cmd.ExecuteReader();
			while (_dr.Read())
				downloaded.Add(_dr.GetString(0));
			_dr.Close();
			((IDbCommand)_cmd).Parameters.Clear();
			// Both deletes run before BeginTransaction, so they are committed straight away; a
			// save that fails later leaves this unit with no guide or category rows.
			_cmd.CommandText = "DELETE FROM replayguide where serialnumber = '" + serial + "'";
			_cmd.ExecuteNonQuery();
			_cmd.CommandText = "DELETE FROM categories WHERE serialnumber = @serial";
			AddTextParameter(_cmd, "@serial", serial);
			_cmd.ExecuteNonQuery();
			((IDbCommand)_cmd).Parameters.Clear();
			// The insert commands issued through _cmd inside the overload run on this connection
			// and so fall under this transaction.
			IDbTransaction dbTrans = _conn.BeginTransaction();
			
			try
			{
				retVal = SaveGuideAsXML(_cmd);
				// Each show id kept earlier is flagged again. An id that is not in the new guide
				// matches no row and is dropped without error.
				_cmd.CommandText = "UPDATE replayguide SET downloaded = 'true' WHERE serialnumber = @serial AND showid = @showid";
				foreach (string showid in downloaded)
				{
					// Parameters are added and then cleared for each id, because AddTextParameter
					// appends and the command is reused.
					AddTextParameter(_cmd, "@serial", serial);
					AddTextParameter(_cmd, "@showid", showid);
					_cmd.ExecuteNonQuery();
					((IDbCommand)_cmd).Parameters.Clear();
				}
				// Commit is reached only when no exception occurred; the catch below logs the
				// error and leaves the inserts uncommitted.
				dbTrans.Commit();
			}
			catch (Exception ex)
			{
				WiRNSMain.DebugLogger.Log("Error in SaveGuideAsXML: " + ex);
			}
			_conn.Close();

			return retVal;
		}

		/// <summary>
		/// Takes the caller's command so its inserts join the caller's transaction. Returns -1
		/// unless a known layout is found and saved, in which case it returns that save's result.
		/// </summary>
		public int SaveGuideAsXML(SQLiteCommand _cmd)
		{
			lock (guideSaveLock)
			{
				// Polls every 500 ms while another save holds the flag. The sleep happens inside
				// the lock, so other waiting callers queue on the lock and do not poll alongside
				// it.
				while (WiRNSMain.guideIsSaving)
				{
					System.Threading.Thread.Sleep(500);
				}
				WiRNSMain.guideIsSaving = true;
			}
			int retVal = -1;
			try
			{
			// The flag is claimed before this check, so it is released in the finally block on
			// every path, including a missing file.
			if (File.Exists(guideFile))
			{
				// Versions 1 and 2 share the 444-byte record layout; 3 uses 512-byte records; any
				// other value leaves retVal at -1.
				switch (CheckVersion())
				{
					case 1:
					case 2:
						retVal = Save4000GuideAsXML(_cmd);
						break;
					case 3:
						retVal = Save5000GuideAsXML(_cmd);
						break;
				}
			}
			else
			{
				WiRNSMain.WiRNSLogger.Log("No ReplayGuide for " + fname);
			}
			}
			finally
			{
				WiRNSMain.guideIsSaving = false;
			}
			return retVal;
		}

		/// <summary>
		/// Decodes the 5000-layout guide: categories, then channels, then 512-byte show records
		/// starting at the offset stored in header bytes 36–39. Each show becomes an XML element
		/// when allowed and is always offered as rows to replayguide and dnra_programs. Channels
		/// that received no show element are listed at the end. Returns 1, or -1 after logging and
		/// closing what is open.
		/// </summary>
		private int Save5000GuideAsXML(SQLiteCommand _cmd)
		{
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
            // When this registry value is false (the default), a leading "(HDTV)" tag is stripped
            // from episode titles further down.
            bool poop_HDTV_flag = Convert.ToBoolean((string)rk.GetValue("poopHDTVflag", "false".ToLower()));

			string db = WiRNSMain.aPath + "\\dnra.db";
			// A separate connection to dnra.db; its inserts are not part of the caller's
			// transaction and are committed on their own.
			SQLiteConnection wconn = WiRNSMain.OpenDatabase(db);
			SQLiteCommand _dnracmd = wconn.CreateCommand();

			XmlTextWriter xmlWriter = null;
			if (!all)
			{
				xmlWriter = new XmlTextWriter(guideXMLFile, Encoding.ASCII);
				xmlWriter.Formatting = Formatting.Indented;
			}

			int x = 0;
			bool firstchannel = true;

			if (!all)
				xmlWriter.WriteStartElement("result");

			// The whole guide is loaded into guideBytes, and every later header and record offset
			// refers to this buffer.
			FileStream header = File.OpenRead(guideFile);
			int numbytes = (int)header.Length;
			byte[] guideBytes = new byte[numbytes];
			header.Read(guideBytes, 0, numbytes);
			header.Close();
			header.Dispose();

			SortedList catArray = new SortedList();
			// Keys are category bit values from Build5000Categories, with 0 always mapped to
			// "Uncategorized".
			catArray = Build5000Categories(guideBytes);

			if (!all)
			{
				xmlWriter.WriteStartElement("category-list");
			
				try
				{
					// Each category gets an XML element and a categories row. A failing insert,
					// such as a duplicate, is ignored so only that row is lost.
					for (int i=0; i<catArray.Count; i++)
					{
						xmlWriter.WriteStartElement("category");
						xmlWriter.WriteAttributeString("categoryID", null, catArray.GetKey(i).ToString());
						xmlWriter.WriteAttributeString("categoryName", null, catArray.GetByIndex(i).ToString());
						xmlWriter.WriteEndElement();
						try
						{
							_cmd.CommandText = "INSERT INTO categories VALUES('" + serial + "','" + catArray.GetKey(i).ToString() + "','" + sqlEscape(ReplaceUTF8InString(catArray.GetByIndex(i).ToString())) + "')";
							_cmd.ExecuteNonQuery();
						}
						catch (Exception)
						{
						}
					}
				}
				catch (Exception)
				{
					// Closes the category element that was open when the loop threw, so the
					// category-list end below pairs with the right start element.
					xmlWriter.WriteEndElement();
				}

				xmlWriter.WriteEndElement();
			}
		
			SortedList chList = new SortedList();
			// Channel entries keyed by channel id; each show record looks up its channel here.
			chList = Build5000Channels(guideBytes, catArray);

			if (!all)
			{
				xmlWriter.WriteStartElement("channel-list");
			}

			try
			{
				int lastch = 0;

				int recordSize = 512;
				WiRNSMain.ReplayByteToInt(guideBytes, (0x01 * 16), 4); // unknownint6
				int numShows = WiRNSMain.ReplayByteToInt(guideBytes, (0x02*16), 4);
				// Byte offset of the first show record, read from header bytes 36–39 (0x09*4).
				int progOffset = WiRNSMain.ReplayByteToInt(guideBytes, (0x09*4), 4);
				int progArrayLen = 0;

				// If the stored offset lies past the end of the file, progArrayLen stays 0 and no
				// show is processed.
				if (guideBytes.Length - progOffset>= 0)
					progArrayLen = guideBytes.Length - progOffset;

				byte[] progArray = new byte[progArrayLen];
				byte[] progRecord = new byte[recordSize];
				if (progArrayLen > 0)
				{
					Array.Copy(guideBytes, progOffset, progArray, 0, progArrayLen);

					// Only whole records are read: with 1300 bytes after the offset, records start
					// at 0 and 512, and the last 276 bytes are skipped because 1300 - 1024 < 512.
					for (int y=0; (progArrayLen-(recordSize*y)) >= recordSize; y++)
					{
						Array.Copy(progArray, recordSize *y, progRecord, 0, recordSize);

						DateTime dtime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
						int channelid = WiRNSMain.ReplayByteToInt(progRecord, 0, 4); // channelid
						int showid = WiRNSMain.ReplayByteToInt(progRecord, 4, 4); // showid
						string quality = WiRNSMain.GetQuality(WiRNSMain.ReplayByteToInt(progRecord, 12, 4)); // quality

						// Call sign is at most 8 bytes from 44 and stops at the first zero; the
						// station name below is at most 32 bytes from 60.
						int idx = 0;
						for (idx = 0; idx < 8; idx++)
						{
							if (progRecord[44 + idx] == 0)
								break;
						}
						string station = Encoding.Default.GetString(progRecord, 44, idx);

						for (idx = 0; idx < 32; idx++)
						{
							if (progRecord[60 + idx] == 0)
								break;
						}
						string chan = Encoding.Default.GetString(progRecord, 60,idx);

						// A zero here marks a show that is shown under its channel: further down,
						// the channel name becomes the title and the show title becomes the
						// description.
						int field92b = WiRNSMain.ReplayByteToInt(progRecord, (27*4), 4); // flags b
						int showSize = WiRNSMain.ReplayByteToInt(progRecord, (29*4), 4); // flags c (size of show)

						string flags = null;
						// Read big-endian into a long, so a set top bit still gives a positive
						// value and the flag tests below are not affected by sign.
						long tflags = ReplayByteToLong(progRecord, (30*4), 4);
						flags = tflags.ToString();
					
						int chanTypeNum = 0;
						string tvRating = "";
						string mpaaRating = "";
						string sap = null;
						string suzuki = null;
						int split = 0;
						int progTotal = 0;

						// Bit 64 adds 4 bytes at 148 (split and part total, read as 2 bytes each)
						// and bit 32 adds 8 more after them. With both bits set the text block
						// starts at 148 + 4 + 8 = 160.
						if ((tflags & 64) > 0)
						{
							int sapInt = WiRNSMain.ReplayByteToInt(progRecord, 148, 4);
							sap = sapInt.ToString();

							split = WiRNSMain.ReplayByteToInt(progRecord, 148 + chanTypeNum, 2);
							progTotal = WiRNSMain.ReplayByteToInt(progRecord, 148 + chanTypeNum +2, 2);
							chanTypeNum += 4;
						}
						if ((tflags & 32) > 0)
						{
							// The same 8 bytes feed both values: suzuki is all 8 as a long, and
							// the MPAA rating code is the first 2.
							suzuki = ReplayByteToLong(progRecord, (148 + chanTypeNum), 8).ToString();
							mpaaRating = WiRNSMain.GetMpaaRatings(WiRNSMain.ReplayByteToInt(progRecord, (148 + chanTypeNum), 2));
							chanTypeNum += 8;
						}
						
						tvRating = WiRNSMain.GetTVRatings(tflags);
						WiRNSMain.ReplayByteToInt(progRecord, (31*4), 4);
						int tmsId = WiRNSMain.ReplayByteToInt(progRecord, (32*4), 4);

						// Each length byte counts a terminating byte, so the text length is one
						// less and the offset advances by length + 1. A title byte of 6 gives 5
						// characters, and the episode starts 6 bytes later. A stored 0 gives a
						// count of -1, which GetString rejects, sending the whole save to the
						// outer catch.
						int title_length    = progRecord[140] - 1;
						int episode_length  = progRecord[141] - 1;
						int desc_length     = progRecord[142] - 1;
						int actor_length    = progRecord[143] - 1;
						int guest_length    = progRecord[144] - 1;
						int misc_length     = progRecord[145] - 1;
						int producer_length = progRecord[146] - 1;
						int director_length = progRecord[147] - 1;
						int offset = 148 + chanTypeNum;

						string program = Encoding.Default.GetString(progRecord, offset, title_length);
						offset += title_length + 1;
						string episode = Encoding.Default.GetString(progRecord, offset, episode_length);
						offset += episode_length + 1;
						string desc = Encoding.Default.GetString(progRecord, offset, desc_length);
						offset += desc_length + 1;
						string actors = Encoding.Default.GetString(progRecord, offset, actor_length);
						offset += actor_length + 1;
						string gstars = Encoding.Default.GetString(progRecord, offset, guest_length);
						offset += guest_length + 1;
						string misc = Encoding.Default.GetString(progRecord, offset, misc_length);
						offset += misc_length + 1;
						string producers = Encoding.Default.GetString(progRecord, offset, producer_length);
						offset += producer_length + 1;
						string director = Encoding.Default.GetString(progRecord, offset, director_length);

						int showType = WiRNSMain.ReplayByteToInt(progRecord, 380, 4);
						int timesSent = WiRNSMain.ReplayByteToInt(progRecord, 388, 4);
						int duration = WiRNSMain.ReplayByteToInt(progRecord, 392, 4); // show duration
						// Seconds are rounded to the nearest minute: 1769 s gives 29 remainder 29,
						// so 29; 1770 s gives 29 remainder 30, so 30.
						int dur = duration/60; //Since v3.0.0406.17363
						if (duration%60>=30) //Round it off Since v3.0.0406.17363
							dur+=1;
						int gop = WiRNSMain.ReplayByteToInt(progRecord, 396, 4); // Groups of Pictures?
						int partNum  = WiRNSMain.ReplayByteToInt(progRecord, 426, 1); // this is the part number of a multi-part TV show
						int partTotal = WiRNSMain.ReplayByteToInt(progRecord, 427, 1); // this is the total number of parts of a multi-part TV show
						string sDuration = dur.ToString();

						// The show id is used as seconds since 1970-01-01. Adding 30 seconds and
						// then printing the seconds as 00 rounds to the nearest minute: 89 s
						// becomes 119 s, printed as 00:01; 90 s becomes 120 s, printed as 00:02.
						dtime = dtime.AddSeconds(showid + System.Convert.ToDouble(30));
						string recorddate = dtime.ToString("yyyy-MM-dd HH:mm:00.000" , System.Globalization.DateTimeFormatInfo.InvariantInfo);
						// A channel id missing from chList gives null, and reading channelTitle
						// then throws into the outer catch, which ends the save with -1.
						ReplayChannelGuide info = (ReplayChannelGuide)chList[channelid];
						string cName = info.channelTitle;

						string cprogram = program;
						string cepisode = episode;
						string cdesc = desc;
						int ctype = info.channelType;
						string ctypeString;
						switch (ctype)
						{
							case 1:
								ctypeString = "Recurring";
								break;
							case 2:
								ctypeString = "Theme";
								break;
							case 3:
								ctypeString = "Single";
								break;
							case 4:
								ctypeString = "Zone";
								break;
							default:
								ctypeString = "";
								break;
						}

						int ccategory = info.channelCategory;
						string ccategoryString = info.channelCatName;
						// The category lookup returns null for a bit value with no entry, so such
						// channels are labelled "Uncategorized".
						if (ccategoryString == "" || ccategoryString == null)
							ccategoryString = "Uncategorized";

						if (field92b == 0)
						{
							cepisode = episode;
							cdesc = program;
							cprogram = cName;
						}

						if (!poop_HDTV_flag)
						{
							// "(HDTV) Pilot" loses 7 characters and "(HDTV)Pilot" loses 6; both
							// give "Pilot".
							if (cepisode.StartsWith("(HDTV)"))
							{
								if (cepisode.Length > 6 && cepisode[6] == ' ')
								{
									cepisode = cepisode.Remove(0, 7);
								}
								else
								{
									cepisode = cepisode.Remove(0, 6);
								}
							}
						}

						// With no episode text, the description is used: over 35 characters it is
						// cut to 32 and trimmed back to the last space with "..." added. If those
						// 32 characters hold no space, they are kept without "...". With no
						// description either, the title is used.
						if (cepisode == null || cepisode.Length <= 0 || episode_length <= 0)
						{
							if (cdesc == null || cdesc.Length <= 0 || desc_length <= 0)
								cepisode = cprogram;
							else
							{
								cepisode = cdesc;
								if (cepisode.Length > 35)
								{
									cepisode = cepisode.Substring(0, 32);
									if (cepisode.LastIndexOf(" ") >= 0)
									{
										cepisode = cepisode.Substring(0, cepisode.LastIndexOf(" ")) + "...";
									}
								}
							}
						}

						// In "all" mode nothing goes to XML. Otherwise, when the unit's
						// includeReceived is off, shows on channels flagged downloaded are
						// omitted. A missing or mistyped replays entry also omits the show.
						bool write1Show = true;
						if (all)
							write1Show = false;
						else
						{
							try
							{
								if (!((ReplayType)WiRNSMain.replays[fname]).includeReceived)
								{
									if (info.channelDownloaded)
										write1Show = false;
								}
							}
							catch
							{
								write1Show = false;
							}
						}

						// Shows sent 15 or more times are left out of the XML, but they are still
						// inserted into the database below.
						if (write1Show && timesSent < 15)
						{
							// A new channel element is opened when the channel differs from the
							// previous record's channel or has not been opened yet, and the
							// previous element is closed first. lastch follows every record,
							// including omitted ones, so a channel whose shows are interrupted by
							// another channel's records gets a second element.
							if (channelid != lastch || !info.channelDone)
							{
								if(firstchannel == true)
									firstchannel = false;
								else
									xmlWriter.WriteEndElement();

								xmlWriter.WriteStartElement("channel");
								xmlWriter.WriteAttributeString("title", null, WiRNSMain.sqlUnEscape(ReplaceUTF8InString(cName)));
								xmlWriter.WriteAttributeString("channelID", null, channelid.ToString());
								xmlWriter.WriteAttributeString("channelType", null, ctypeString);
								xmlWriter.WriteAttributeString("categoryID", null, ccategory.ToString());
								xmlWriter.WriteAttributeString("categoryName", null, ccategoryString);
								info.channelDone = true;
							}
							xmlWriter.WriteStartElement("show");

							if (showType == 1 || showType == 3)
								xmlWriter.WriteAttributeString("title", null, WiRNSMain.sqlUnEscape(ReplaceUTF8InString(cprogram)));
							else
								xmlWriter.WriteAttributeString("title", null, WiRNSMain.sqlUnEscape(ReplaceUTF8InString(cprogram)));
							xmlWriter.WriteAttributeString("description", null, ReplaceUTF8InString(cdesc));
							xmlWriter.WriteAttributeString("episodeTitle", null, ReplaceUTF8InString(cepisode));
							xmlWriter.WriteAttributeString("startTimeGMT", null, recorddate);
							xmlWriter.WriteAttributeString("durationInMinutes", null, sDuration);
							xmlWriter.WriteAttributeString("quality", null, quality);
							xmlWriter.WriteAttributeString("showID", null, showid.ToString());

							xmlWriter.WriteEndElement();
						}

						// ToDateTime gives an unspecified kind, which ToLocalTime treats as UTC;
						// the result is stored as a 12-hour local time string.
						DateTime _time = System.Convert.ToDateTime(recorddate);
						_time = _time.ToLocalTime();

						string recordtime = _time.ToString("yyyy/MM/dd hh:mm tt");

						// Counts every record reached, whether or not it went to the XML or its
						// insert succeeded; this is the number logged below.
						x++;
						try
						{
							// The SELECT inserts only when no row for this serial already has the
							// show id, so a repeated id in the file keeps its first record. The
							// episode column takes the raw episode, not the fallback text.
							// startTimeGMT holds the file time of dtime, which includes the added
							// 30 seconds.
							_cmd.CommandText = "INSERT INTO replayguide (serialnumber, program, episode, description, recordtime, duration, quality, showid, channel, channelID, actors, gueststars, producers, director, GOPcount, tuning, tmsID, callSign, stationName, mpaaRating, tvRating,MovieRecord,Suzuki,Flags,Category,partNumber,partTotal,ProgramFlag,timesSent,startTimeGMT) SELECT '" + serial + "','" +  sqlEscape(cprogram) + "','" + sqlEscape(episode) + "','" + sqlEscape(cdesc) + "','" + recordtime + "','" + sDuration + "','" + quality + "','" + showid.ToString() + "','" + sqlEscape(cName) + "','" + channelid.ToString() + "','" + sqlEscape(actors) + "','" + sqlEscape(gstars) + "','" + sqlEscape(producers) + "','" + sqlEscape(director) + "','" + gop + "','" + showSize + "','" + tmsId + "','" + sqlEscape(station) + "','" + sqlEscape(chan) + "','" + mpaaRating + "','" + tvRating + "','" + suzuki + "','" + sqlEscape(misc) + "','" + flags + "','" + sqlEscape(ReplaceUTF8InString(ccategoryString)) + "','" + split +"','" + progTotal + "','" + sap + "','" + timesSent + "','" + dtime.ToFileTimeUtc().ToString() + "' WHERE '" + showid.ToString() + "' NOT IN (select showid from replayguide where serialnumber = '" + serial + "' and showid = '" + showid.ToString() + "')";
							_cmd.ExecuteNonQuery();
						}
						catch (Exception)
						{
						}
						try
						{
							// No duplicate check is done here, and errors are ignored, so every
							// decoded record is offered to dnra_programs.
							_dnracmd.CommandText = "INSERT INTO dnra_programs(title, episode, description, recordDate, partNumber, partTotal) values ('" + sqlEscape(cprogram) + "','" + sqlEscape(episode) + "','" + sqlEscape(cdesc) + "','" + recordtime + "','" + split + "','" + progTotal + "')";
							_dnracmd.ExecuteNonQuery();
						}
						catch
						{
						}
						
						lastch = channelid;
					}
				}


				if (!all)
				{
					// Closes the last channel element opened in the show loop; then every channel
					// that never got a show element is written as an empty element, so each chList
					// entry appears at least once.
					if (firstchannel == false)
						xmlWriter.WriteEndElement();

					IList keys = chList.GetKeyList();
					for (int i = 0; i < chList.Count; i++)
					{
						ReplayChannelGuide info = (ReplayChannelGuide)chList[keys[i]];
						string cName = info.channelTitle;
						int ctype = info.channelType;
						string ctypeString;
						switch (ctype)
						{
							case 1:
								ctypeString = "Recurring";
								break;
							case 2:
								ctypeString = "Theme";
								break;
							case 3:
								ctypeString = "Single";
								break;
							case 4:
								ctypeString = "Zone";
								break;
							default:
								ctypeString = "";
								break;
						}

						int ccategory = info.channelCategory;
						string ccategoryString = info.channelCatName;
						if (ccategoryString == "" || ccategoryString == null)
							ccategoryString = "Uncategorized";

						if (!info.channelDone)
						{
							xmlWriter.WriteStartElement("channel");
							xmlWriter.WriteAttributeString("title", null, WiRNSMain.sqlUnEscape(cName));
							xmlWriter.WriteAttributeString("channelID", null, keys[i].ToString());
							xmlWriter.WriteAttributeString("channelType", null, ctypeString);
							xmlWriter.WriteAttributeString("categoryID", null, ccategory.ToString());
							xmlWriter.WriteAttributeString("categoryName", null, ccategoryString);
							xmlWriter.WriteEndElement();
						}
					}

					// These two ends close channel-list and result.
					xmlWriter.WriteEndElement();
					xmlWriter.WriteEndElement();
				}
				WiRNSMain.WiRNSLogger.Log("Added " + x + " " + ((all)?"Downloaded":"ReplayGuide") + " shows for " + fname);
			}
			catch (Exception ex)
			{
				// Closes the open channel, list and root elements and the file, closes dnra.db,
				// and logs before returning -1. Rows already inserted through _cmd stay within the
				// caller's uncommitted transaction.
				if (!all)
				{
					if (firstchannel == false)
						xmlWriter.WriteEndElement();

					xmlWriter.WriteEndElement();
					xmlWriter.WriteEndElement();

					xmlWriter.Flush();
					xmlWriter.Close();
				}
				wconn.Close(db);
				WiRNSMain.DebugLogger.Log("Error Saving file: " + guideXMLFile);
				WiRNSMain.DebugLogger.Log("Save5kGuide: " + ex);
				return -1;
			}	

			if (!all)
			{
				xmlWriter.Flush();
				xmlWriter.Close();
			}
			wconn.Close(db);
			return 1;
		}

		/// <summary>
		/// Same flow as Save5000GuideAsXML, using the 4000 category and channel builders, 444-byte
		/// records from the offset in header bytes 24–27, and the rating and part fields at 148
		/// (37*4). It differs in one other way: the duration gains the part number and part total.
		/// </summary>
		private int Save4000GuideAsXML(SQLiteCommand _cmd)
		{
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
            bool poop_HDTV_flag = Convert.ToBoolean((string)rk.GetValue("poopHDTVflag", "false".ToLower()));
			// Forces a collection before the whole guide file is loaded into memory.
			GC.Collect();

			string db = WiRNSMain.aPath + "\\dnra.db";
			SQLiteConnection wconn = WiRNSMain.OpenDatabase(db);
			SQLiteCommand _dnracmd = wconn.CreateCommand();

			XmlTextWriter xmlWriter = null;
			if (!all)
			{
				// The result root is opened here, together with the writer, which the 5000 path
				// does in two separate steps.
				xmlWriter = new XmlTextWriter(guideXMLFile, Encoding.ASCII);
				xmlWriter.Formatting = Formatting.Indented;
				xmlWriter.WriteStartElement("result");
			}

			int x = 0;
			bool firstchannel = true;

			FileStream header = File.OpenRead(guideFile);
			int numbytes = (int)header.Length;
			byte[] guideBytes = new byte[numbytes];
			header.Read(guideBytes, 0, numbytes);
			header.Close();
			header.Dispose();

			SortedList catArray = new SortedList();
			catArray = Build4000Categories(guideBytes);

			if (!all)
			{
				xmlWriter.WriteStartElement("category-list");
			
				try
				{
					for (int i=0; i<catArray.Count; i++)
					{
						xmlWriter.WriteStartElement("category");
						xmlWriter.WriteAttributeString("categoryID", null, catArray.GetKey(i).ToString());
						xmlWriter.WriteAttributeString("categoryName", null, catArray.GetByIndex(i).ToString());
						xmlWriter.WriteEndElement();
						try
						{
							_cmd.CommandText = "INSERT INTO categories VALUES('" + serial + "','" + catArray.GetKey(i).ToString() + "','" + sqlEscape(ReplaceUTF8InString(catArray.GetByIndex(i).ToString())) + "')";
							_cmd.ExecuteNonQuery();
						}
						catch (Exception)
						{
						}
					}
				}
				catch (Exception)
				{
					xmlWriter.WriteEndElement();
				}

				xmlWriter.WriteEndElement();
			}
		
			SortedList chList = new SortedList();
			chList = Build4000Channels(guideBytes, catArray);

			if (!all)
			{
				xmlWriter.WriteStartElement("channel-list");
			}

			try
			{
				int lastch = 0;

				// Records are 444 bytes each; with 1000 bytes after the offset, records start at 0
				// and 444, and the 112-byte tail is skipped.
				int recordSize = 0x1bc; // 444
				int numShows = WiRNSMain.ReplayByteToInt(guideBytes, 0x02 * 4, 4);
				WiRNSMain.ReplayByteToInt(guideBytes, 0x05 * 4, 4);
				// Byte offset of the first show record, from header bytes 24–27; the channel table
				// offset is at 20–23, read by Build4000Channels.
				int progOffset = WiRNSMain.ReplayByteToInt(guideBytes, 0x06 * 4, 4);
				int progArrayLen = 0;
				if (guideBytes.Length - progOffset >= 0)
					progArrayLen = guideBytes.Length - progOffset;

				byte[] progArray = new byte[progArrayLen];
				byte[] progRecord = new byte[recordSize];
				if(progArrayLen > 0)
				{
					Array.Copy(guideBytes, progOffset, progArray, 0, progArrayLen);
			
					for(int y = 0; ((progArrayLen - (recordSize * y)) >= recordSize) ; y++)
					{
						Array.Copy(progArray, (recordSize * y), progRecord, 0, recordSize);

						DateTime dtime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
						int channelid = WiRNSMain.ReplayByteToInt(progRecord, 0 * 4, 4); // channelid
						int showid = WiRNSMain.ReplayByteToInt(progRecord, 1 * 4, 4); // showid
						string quality = WiRNSMain.GetQuality(WiRNSMain.ReplayByteToInt(progRecord, 3 * 4, 4)); // quality

						int idx = 0;
						for (idx = 0; idx < 8; idx++)
						{
							if (progRecord[44 + idx] == 0)
								break;
						}
						string station = Encoding.Default.GetString(progRecord, 44, idx);

						for (idx = 0; idx < 32; idx++)
						{
							if (progRecord[60 + idx] == 0)
								break;
						}
						string chan = Encoding.Default.GetString(progRecord, 60,idx);

						int field92b = WiRNSMain.ReplayByteToInt(progRecord, (27*4), 4); // flags b
						int showSize = WiRNSMain.ReplayByteToInt(progRecord, (29*4), 4); // flags c (size of show)

						string flags = null;
						long tflags = ReplayByteToLong(progRecord, (30*4), 4);
						flags = tflags.ToString();

						int chanTypeNum = 0;
						string tvRating ="", mpaaRating="", sap = null, suzuki=null;
						int split = 0;
						int progTotal = 0;
						
						// As in the 5000 layout, bit 64 adds 4 bytes and bit 32 adds 8 bytes
						// before the text block, so the text starts at 148, 152, 156 or 160.
						if ((tflags & 64) > 0)
						{
							sap = WiRNSMain.ReplayByteToInt(progRecord, (37*4), 4).ToString();
							split = WiRNSMain.ReplayByteToInt(progRecord, (37*4) + chanTypeNum, 2);
							progTotal = WiRNSMain.ReplayByteToInt(progRecord, (37*4) + chanTypeNum +2, 2);
							chanTypeNum += 4;
						}
						if ((tflags & 32) > 0)
						{
							suzuki = ReplayByteToLong(progRecord, ((37*4) + chanTypeNum), 8).ToString();
							mpaaRating = WiRNSMain.GetMpaaRatings(WiRNSMain.ReplayByteToInt(progRecord, ((37*4) + chanTypeNum), 2));
							chanTypeNum += 8;
						}

						tvRating = WiRNSMain.GetTVRatings(tflags);
						WiRNSMain.ReplayByteToInt(progRecord, (31*4), 4);
						int tmsId = WiRNSMain.ReplayByteToInt(progRecord, (32*4), 4);

						// Length bytes include a terminator, as in the 5000 layout; the text is
						// read from byte 148 plus any extra bytes added above.
						int title_length    = progRecord[140] - 1;
						int episode_length  = progRecord[141] - 1;
						int desc_length     = progRecord[142] - 1;
						int actor_length    = progRecord[143] - 1;
						int guest_length    = progRecord[144] - 1;
						int misc_length     = progRecord[145] - 1;
						int producer_length = progRecord[146] - 1;
						int director_length = progRecord[147] - 1;
						int offset = 148 + chanTypeNum;
				
						string program = Encoding.Default.GetString(progRecord, offset , title_length);
						offset = offset + title_length + 1;
						string episode = Encoding.Default.GetString(progRecord, offset , episode_length);
						offset = offset + episode_length + 1;
						string desc = Encoding.Default.GetString(progRecord, offset , desc_length);
						offset = offset + desc_length + 1;
						string actors = Encoding.Default.GetString(progRecord, offset , actor_length);
						offset = offset + actor_length + 1;
						string gstars = Encoding.Default.GetString(progRecord, offset , guest_length);
						offset = offset + guest_length + 1;
						string misc = Encoding.Default.GetString(progRecord, offset , misc_length);
						offset = offset + misc_length + 1;
						string producers = Encoding.Default.GetString(progRecord, offset , producer_length);
						offset = offset + producer_length + 1;
						string director = Encoding.Default.GetString(progRecord, offset , director_length);

						WiRNSMain.ReplayByteToInt(progRecord, 380, 4);
						int timesSent = WiRNSMain.ReplayByteToInt(progRecord, 388, 4);
						int duration = WiRNSMain.ReplayByteToInt(progRecord, 392, 4); // show duration

						int dur = duration/60; //Since v3.0.0406.17363
						if (duration%60>=30) //Round it off Since v3.0.0406.17363
							dur+=1;
						
						int gop = WiRNSMain.ReplayByteToInt(progRecord, 396, 4); // Groups of Pictures?
						int partNum  = WiRNSMain.ReplayByteToInt(progRecord, 426, 1); // this is the part number of a multi-part TV show
						int partTotal = WiRNSMain.ReplayByteToInt(progRecord, 427, 1); // this is the total number of parts of a multi-part TV show

						// Part values are added to the rounded minutes: 1800 s for part 1 of 2
						// gives 30 + 2 + 1 = 33.
						dur = dur + partTotal + partNum;
						
						string sDuration = dur.ToString();

						// Same nearest-minute rounding of the show id timestamp as the 5000 path.
						dtime = dtime.AddSeconds(showid + System.Convert.ToDouble(30));
						string recorddate = dtime.ToString("yyyy-MM-dd HH:mm:00.000" , System.Globalization.DateTimeFormatInfo.InvariantInfo);
						ReplayChannelGuide info = (ReplayChannelGuide)chList[channelid];
						string cName = info.channelTitle;

						string cprogram = program;
						string cepisode = episode;
						string cdesc = desc;
						int ctype = info.channelType;
						string ctypeString;
						switch (ctype)
						{
							case 1:
								ctypeString = "Recurring";
								break;
							case 2:
								ctypeString = "Theme";
								break;
							case 3:
								ctypeString = "Single";
								break;
							case 4:
								ctypeString = "Zone";
								break;
							default:
								ctypeString = "";
								break;
						}

						int ccategory = info.channelCategory;
						string ccategoryString = info.channelCatName;
						if (ccategoryString == "" || ccategoryString == null)
							ccategoryString = "Uncategorized";

						// A zero field92b moves the title into the description and shows the
						// channel name as the title.
						if (field92b == 0)
						{
							cepisode = episode;
							cdesc = program;
							cprogram = cName;
						}

						if (!poop_HDTV_flag)
						{
							if (cepisode.StartsWith("(HDTV)"))
							{
								if (cepisode.Length > 6 && cepisode[6] == ' ')
								{
									cepisode = cepisode.Remove(0, 7);
								}
								else
								{
									cepisode = cepisode.Remove(0, 6);
								}
							}
						}

						if (cepisode == null || cepisode.Length <= 0 || episode_length <= 0)
						{
							if (cdesc == null || cdesc.Length <= 0 || desc_length <= 0)
								cepisode = cprogram;
							else
							{
								cepisode = cdesc;
								if (cepisode.Length > 35)
								{
									cepisode = cepisode.Substring(0, 32);
									if (cepisode.LastIndexOf(" ") >= 0)
									{
										cepisode = cepisode.Substring(0, cepisode.LastIndexOf(" ")) + "...";
									}
								}
							}
						}

						bool write1Show = true;
						if (all)
							write1Show = false;
						else
						{
							try
							{
								if (!((ReplayType)WiRNSMain.replays[fname]).includeReceived)
								{
									if (info.channelDownloaded)
										write1Show = false;
								}
							}
							catch (Exception)
							{
								write1Show = false;
							}
						}

						// Same filter as the 5000 path: written only if allowed for this unit and
						// sent fewer than 15 times.
						if (write1Show && timesSent < 15)
						{
							if (channelid != lastch || !info.channelDone)
							{
								if(firstchannel == true)
									firstchannel = false;
								else
									xmlWriter.WriteEndElement();

								xmlWriter.WriteStartElement("channel");
								xmlWriter.WriteAttributeString("title", String.Empty, WiRNSMain.sqlUnEscape(ReplaceUTF8InString(cName)));
								xmlWriter.WriteAttributeString("channelID", String.Empty, channelid.ToString());
								xmlWriter.WriteAttributeString("channelType", null, ctypeString);
								xmlWriter.WriteAttributeString("categoryID", null, ccategory.ToString());
								xmlWriter.WriteAttributeString("categoryName", null, ccategoryString);
								info.channelDone = true;
							}
							xmlWriter.WriteStartElement("show");

							xmlWriter.WriteAttributeString("title", String.Empty, WiRNSMain.sqlUnEscape(ReplaceUTF8InString(cprogram)));
							xmlWriter.WriteAttributeString("description", String.Empty, ReplaceUTF8InString(cdesc));
							xmlWriter.WriteAttributeString("episodeTitle", String.Empty, ReplaceUTF8InString(cepisode));
							xmlWriter.WriteAttributeString("startTimeGMT", String.Empty, recorddate);
							xmlWriter.WriteAttributeString("durationInMinutes", String.Empty, sDuration);
							xmlWriter.WriteAttributeString("quality", String.Empty, quality);
							xmlWriter.WriteAttributeString("showID", String.Empty, showid.ToString());

							xmlWriter.WriteEndElement();
						}

						DateTime _time = System.Convert.ToDateTime(recorddate);
						_time = _time.ToLocalTime();

						string recordtime = _time.ToString("yyyy/MM/dd hh:mm tt");

						x++;
						try
						{
							// The NOT IN clause skips show ids already stored for this serial. The
							// rows use the same column mapping as the 5000 path, so MovieRecord
							// holds suzuki and Suzuki holds misc.
							_cmd.CommandText = "INSERT INTO replayguide (serialnumber, program, episode, description, recordtime, duration, quality, showid, channel, channelID, actors, gueststars, producers, director, GOPcount, tuning, tmsID, callSign, stationName, mpaaRating, tvRating,MovieRecord,Suzuki,Flags,Category,partNumber,partTotal,ProgramFlag,timesSent,startTimeGMT) SELECT '" + serial + "','" +  sqlEscape(cprogram) + "','" + sqlEscape(episode) + "','" + sqlEscape(cdesc) + "','" + recordtime + "','" + sDuration + "','" + quality + "','" + showid.ToString() + "','" + sqlEscape(cName) + "','" + channelid.ToString() + "','" + sqlEscape(actors) + "','" + sqlEscape(gstars) + "','" + sqlEscape(producers) + "','" + sqlEscape(director) + "','" + gop + "','" + showSize + "','" + tmsId + "','" + sqlEscape(station) + "','" + sqlEscape(chan) + "','" + mpaaRating + "','" + tvRating + "','" + suzuki + "','" + sqlEscape(misc) + "','" + flags + "','" + sqlEscape(ReplaceUTF8InString(ccategoryString)) + "','" + split + "','" + progTotal + "','" + sap + "','" + timesSent + "','" + dtime.ToFileTimeUtc().ToString() + "' WHERE '" + showid.ToString() + "' NOT IN (select showid from replayguide where serialnumber = '" + serial + "' and showid = '" + showid.ToString() + "')";
							_cmd.ExecuteNonQuery();
						}
						catch (Exception)
						{
						}
						try
						{
							_dnracmd.CommandText = "INSERT INTO dnra_programs(title, episode, description, recordDate, partNumber, partTotal) values ('" + sqlEscape(cprogram) + "','" + sqlEscape(episode) + "','" + sqlEscape(cdesc) + "','" + recordtime + "','" + split + "','" + progTotal + "')";
							_dnracmd.ExecuteNonQuery();
						}
						catch
						{
						}
						
						lastch = channelid;
					}
				}


				// Closes the last open channel, lists channels with no shows, then closes
				// channel-list and result.
				if (!all)
				{
					if (firstchannel == false)
						xmlWriter.WriteEndElement();

					IList keys = chList.GetKeyList();
					for (int i = 0; (i < chList.Count); i++)
					{
						ReplayChannelGuide info = (ReplayChannelGuide)chList[keys[i]];
						string cName = info.channelTitle;
						int ctype = info.channelType;
						string ctypeString;
						switch (ctype)
						{
							case 1:
								ctypeString = "Recurring";
								break;
							case 2:
								ctypeString = "Theme";
								break;
							case 3:
								ctypeString = "Single";
								break;
							case 4:
								ctypeString = "Zone";
								break;
							default:
								ctypeString = "";
								break;
						}

						int ccategory = info.channelCategory;
						string ccategoryString = info.channelCatName;
						if (ccategoryString == "" || ccategoryString == null)
							ccategoryString = "Uncategorized";

						if (!info.channelDone)
						{
							xmlWriter.WriteStartElement("channel");
							xmlWriter.WriteAttributeString("title", null, WiRNSMain.sqlUnEscape(cName));
							xmlWriter.WriteAttributeString("channelID", null, keys[i].ToString());
							xmlWriter.WriteAttributeString("channelType", null, ctypeString);
							xmlWriter.WriteAttributeString("categoryID", null, ccategory.ToString());
							xmlWriter.WriteAttributeString("categoryName", null, ccategoryString);
							xmlWriter.WriteEndElement();
						}
					}

					xmlWriter.WriteEndElement();
					xmlWriter.WriteEndElement();
				}
				WiRNSMain.WiRNSLogger.Log("Added " + x + " " + ((all)?"Downloaded":"ReplayGuide") + " shows for " + fname);
			}
			catch (Exception ex)
			{
				// Closes open elements and both files as far as possible, then returns -1; unlike
				// the 5000 path, only the exception is logged.
				if (!all)
				{
					if (firstchannel == false)
						xmlWriter.WriteEndElement();

					xmlWriter.WriteEndElement();
					xmlWriter.WriteEndElement();

					xmlWriter.Flush();
					xmlWriter.Close();
				}
				wconn.Close(db);
				WiRNSMain.DebugLogger.Log("Save4kGuide: " + ex);
				return -1;
			}	

			if (!all)
			{
				xmlWriter.Flush();
				xmlWriter.Close();
				xmlWriter = null;
			}
			wconn.Close(db);
			return 1;
		}

		/// <summary>
		/// Decodes one hex-encoded show sent between units. The header holds the recipient IP (from
		/// byte 20), a port at 38, a unit code at 42, a nickname at 46 and ISN bytes at 67–72. A
		/// 444-byte show record follows at byte 78. The show is recorded as an IVSxfer and, if it
		/// is new, as an IVSShow row, and showReceive is filled. Returns false on a duplicate or
		/// any error.
		/// </summary>
		public bool DoIVSShow(string Data, string ip, string ipport, ref ShowReceive showReceive, bool IVSIntercept, bool IVSAutoReceive)
		{
			bool retVal = true;
			try
			{
				SortedList catArray = new SortedList();
				DateTime dtime = new DateTime(1970, 1, 1, 0, 0, 0, 0);

				byte[] guideBytes = ReplayCrypt.HexStringToByteArray(Data); //Hex convert Data
				int field0 = WiRNSMain.ReplayByteToInt(guideBytes, 0*4, 4); //unknownint1
				int field1 = WiRNSMain.ReplayByteToInt(guideBytes, 1*4, 4); //unknownint2
				int field2 = WiRNSMain.ReplayByteToInt(guideBytes, 2*4, 4); //unknownint3
				int field3 = WiRNSMain.ReplayByteToInt(guideBytes, 3*4, 4); //unknownint4
				int field4 = WiRNSMain.ReplayByteToInt(guideBytes, 4*4, 4); //unknownint5

				int p = 0;
				// The recipient IP is at most 18 bytes and stops at the first zero; the nickname
				// below is at most 21 bytes from 46.
				for (p=0; p<18; p++)
				{
					if (guideBytes[20+p] == 0)
						break;
				}
				string recipIP = Encoding.Default.GetString(guideBytes, 20, p);

				int port = WiRNSMain.ReplayByteToInt(guideBytes, 38, 4); //port# at 38?

				int tunitCode = WiRNSMain.ReplayByteToInt(guideBytes, 42, 4); //unit type, 5 = 5500

				for (p=0; p<21; p++) //nickname
				{
					if (guideBytes[46+p] == 0)
						break;
				}
				string nickname = Encoding.Default.GetString(guideBytes, 46, p);
				
				byte[] isnByte = new byte[6]; //        may not work from a linux server

				// Bytes 67–72 are copied in reverse, so isnByte[0] is byte 72. On a big-endian
				// host the array is left as allocated before DecodeISN.
				if (BitConverter.IsLittleEndian)
				{
					isnByte[0] = guideBytes[72];
					isnByte[1] = guideBytes[71];
				
					isnByte[2] = guideBytes[70];
					isnByte[3] = guideBytes[69];

					isnByte[4] = guideBytes[68];
					isnByte[5] = guideBytes[67];
				}

				string isn = WiRNSMain.DecodeISN(isnByte);

				int field6_2 = WiRNSMain.ReplayByteToInt(guideBytes, 73, 1); 
				int field5 = WiRNSMain.ReplayByteToInt(guideBytes, 74, 4);		/* separate ir signals?? */

				string replayip = "none";
				string replayport = "";
				string recipNickname = "";
				string recipISN = "";

				ReplayType replay;
				// When intercepting, the target unit is looked up by this server's configured IP
				// instead of the IP in the packet.
				if (IVSIntercept)
				{
					replay = WiRNSMain.FindReplay(WiRNSMain.config.wirnsip);
				}
				else
					replay = WiRNSMain.FindReplay(recipIP);
				if (replay != null)
				{
					replayip = replay.ip;
					replayport = replay.port;
					recipNickname = replay.ivsNickname;
					recipISN = replay.isn;
				}
				// With no matching unit, the recipient address falls back to the ip and ipport
				// passed in.
				if (replayip == "none")
				{
					replayip = ip;
					replayport = ipport;
				}

				string category = WiRNSMain.config.IVSCategory;

				byte[] record = new byte[444];					/* seems fixed at 444 or 0x1BC bytes */
					// The show record starts at byte 78, so Data must decode to at least 522 bytes
					// or the copy throws and the method returns false.
					Array.Copy(guideBytes, 78, record, 0, record.Length);

				int channelid = WiRNSMain.ReplayByteToInt(record, 0*4, 4);	/* it's always null on the video replay, but not always on the audio replay */
				int showid = WiRNSMain.ReplayByteToInt(record, 1*4, 4); /*showid*/
				string quality = WiRNSMain.GetQuality(WiRNSMain.ReplayByteToInt(record, 3*4, 4));			/* 1 = SP, 2 = LP, 3 = EP*/

				int p2 = 0;
				for (p2=0; p2<8; p2++)
				{
					if (record[44+p2] == 0)
						break;
				}
				string station = Encoding.Default.GetString(record, 44, p2);

				int p3 = 0;
				for (p3=0; p3<32; p3++)
				{
					if (record[60+p3] == 0)
						break;
				}
				string chan = Encoding.Default.GetString(record, 60,p3);
				
				int field10 = WiRNSMain.ReplayByteToInt(record, 27*4, 4);
				int showsize = WiRNSMain.ReplayByteToInt(record, 29*4, 4);						/* (size of show) I think*/
				string flags = null;
				long tflags = ReplayByteToLong(record, (30*4), 4);
				flags = tflags.ToString();

				int chanTypeNum = 0;
				string tvRating = "";
				string mpaaRating = "";
				string sap = null;
				string suzuki = null;

				int split = 0;
				int progTotal = 0;

				// Same extra-field rules as the guide layouts: bit 64 adds 4 bytes and bit 32 adds
				// 8 before the text.
				if ((tflags & 64) > 0)
				{
					sap = WiRNSMain.ReplayByteToInt(record, 148, 4).ToString();
					split = WiRNSMain.ReplayByteToInt(record, 148 + chanTypeNum, 2);
					progTotal = WiRNSMain.ReplayByteToInt(record, 148 + chanTypeNum + 2, 2);
					chanTypeNum += 4;
				}
				if ((tflags & 32) > 0)
				{
					suzuki = ReplayByteToLong(record, (148 + chanTypeNum), 8).ToString();
					mpaaRating = WiRNSMain.GetMpaaRatings(WiRNSMain.ReplayByteToInt(record, (148 + chanTypeNum), 2));
					chanTypeNum += 8;
				}

				tvRating = WiRNSMain.GetTVRatings(tflags);
				WiRNSMain.ReplayByteToInt(record, 31*4, 4);
				int tmsId = WiRNSMain.ReplayByteToInt(record, 32*4, 4);

				// These are record bytes 140–147 read through guideBytes (78 + 140 = 218). The
				// text starts at 226 (78 + 148) and is read from guideBytes, so it may run past
				// the 444-byte copy.
				int title_length    = guideBytes[218] - 1;
				int episode_length  = guideBytes[219] - 1;
				int desc_length     = guideBytes[220] - 1;
				int actor_length    = guideBytes[221] - 1;
				int guest_length    = guideBytes[222] - 1;
				int misc_length     = guideBytes[223] - 1;
				int producer_length = guideBytes[224] - 1;
				int director_length = guideBytes[225] - 1;
				int offset = 226 + chanTypeNum;

				string program = null;
				// Unlike the guide saves, a field with zero or negative length stays null rather
				// than being read; AddTextParameter later binds null as an empty string.
				if(title_length>0)
				program = Encoding.Default.GetString(guideBytes, offset , title_length);

				offset += title_length + 1;
				string episode = null;
				if(episode_length>0)
				episode = Encoding.Default.GetString(guideBytes, offset , episode_length);

				offset += episode_length + 1;
				string desc = null;
				if(desc_length>0)
				desc = Encoding.Default.GetString(guideBytes, offset , desc_length);

				offset += desc_length + 1;
				string actors = null;
				if(actor_length>0)
				actors = Encoding.Default.GetString(guideBytes, offset , actor_length);

				offset += actor_length + 1;
				string gstars = null;
				if(guest_length>0)
				gstars = Encoding.Default.GetString(guideBytes, offset , guest_length);

				offset += guest_length + 1;
				string misc = null;
				if(misc_length>0)
				misc = Encoding.Default.GetString(guideBytes, offset , misc_length);

				offset += misc_length + 1;
				string producers = null;
				if(producer_length>0)
				producers = Encoding.Default.GetString(guideBytes, offset , producer_length);

				offset += producer_length + 1;
				string director = null;
				if(director_length>0)
				director = Encoding.Default.GetString(guideBytes, offset , director_length);

				WiRNSMain.ReplayByteToInt(record, 380, 4);
				int timesSent = WiRNSMain.ReplayByteToInt(record, 388, 4);
				int duration = WiRNSMain.ReplayByteToInt(record, 392, 4);		/* show duration */

				int dur = duration/60; //Since v3.0.0406.17363
				if (duration%60>=30) //Round it off Since v3.0.0406.17363
					dur+=1;

				int gop = WiRNSMain.ReplayByteToInt(record, 396, 4);	/* groups of pictures? */
				WiRNSMain.ReplayByteToInt(record, 426, 1);	/*this is the part number of a multi-part TV show - AO*/
				int partTotal = WiRNSMain.ReplayByteToInt(record, 427, 1);	/*this is the total number of parts of a multi-part TV show*/
				// Only the part total is added here: 1800 s with 3 parts gives 30 + 3 = 33.
				dur = dur+partTotal;
				string sDuration = dur.ToString();

				long recipIndexSize;
				long recipMpegSize; 
				// For unit code 5 the index and MPEG sizes come from bytes 550 and 558 of the
				// packet; other units keep them in the record at 428 and 436.
				if (tunitCode == 5) //5500
				{
					recipIndexSize = ReplayByteToLong(guideBytes, 550, 8); 
					recipMpegSize = WiRNSMain.ReplayByteToLong(guideBytes, 558, 8);
					WiRNSMain.ReplayByteToLong(guideBytes, 574, 8);
				}
				else
				{
					recipIndexSize = ReplayByteToLong(record, 428, 8);
					recipMpegSize = ReplayByteToLong(record, 436, 8);
				}

				dtime = dtime.AddSeconds(showid + System.Convert.ToDouble(30));
				// Unlike the guide saves, the seconds are kept here, so the added 30 seconds shows
				// in the stored GMT text.
				string recordtime = dtime.ToString("yyyy-MM-dd HH:mm:ss.000" , System.Globalization.DateTimeFormatInfo.InvariantInfo);

				string cprogram = program;
				string cdesc = desc;

				if (field10 == 0)
				{
					cdesc = program;
				}
				// When the returned text has a colon after its first character, the part before it
				// replaces the ip argument and the rest becomes the port; otherwise ip is kept and
				// the port is "80".
				string userIP = RDDNS.GetRemoteIpPort(isn);
				string port2 = "80";
				if (userIP.IndexOf(":") > 0)
				{
					ip = userIP.Substring(0, userIP.IndexOf(":"));
					port2 = userIP.Substring(userIP.IndexOf(":") + 1);
				}
				// Transfers start paused unless auto-receive is on; the same value goes to both
				// xfer and showReceive.
				string tmpPaused = "true";
				if (IVSAutoReceive)
					tmpPaused = "false";

				DateTime _time = System.Convert.ToDateTime(recordtime);
				_time = _time.ToLocalTime();

				string recorddate = _time.ToString("yyyy/MM/dd hh:mm tt");
				DateTime CurTime = DateTime.Now;
				// Current UTC time as Unix seconds, stored on both the transfer and showReceive.
				int showSent = WiRNSMain.UnixTime(CurTime.ToUniversalTime());
				IVSxfer xfer = new IVSxfer();
				xfer.Action = "Receive";
				xfer.Paused = Convert.ToBoolean(tmpPaused);
				xfer.showid = showid;
				xfer.showTitle = cprogram;
				xfer.showEpisode = episode;
				xfer.showDescription = cdesc;
				xfer.showDuration = dur;
				xfer.showQuality = quality;
				xfer.showSent = showSent;
				xfer.ReplayIP = ip;
				xfer.ReplayPort = port2;
				xfer.ReplayISN = isn;
				xfer.ReplayNickName = nickname;
				xfer.MPGSize = recipMpegSize;
				xfer.RecipientIP = replayip;
				xfer.RecipientPort = replayport;
				xfer.RecipientNickName = recipNickname;
				xfer.RecipientISN = recipISN;
				xfer.RecipientRealISN = recipIP;
				// The IVSShow table is touched only when Update returns true; otherwise
				// showReceive is still filled below unless it is null.
				if (xfer.Update())
				{
					string db = WiRNSMain.aPath + "\\ivsxfer.db";
					SQLiteConnection wconn = WiRNSMain.OpenDatabase(db, 3);
					SQLiteCommand _cmd = wconn.CreateCommand();

					try
					{
						// A show counts as already received when one row matches all six values;
						// they are bound as text, so the comparison is made against the stored
						// text.
						_cmd.CommandText = "SELECT program from IVSShow WHERE program=@program AND episode=@episode AND description=@description AND showid=@showid AND duration=@duration AND channelID=@channelID";
						AddTextParameter(_cmd, "@program", cprogram);
						AddTextParameter(_cmd, "@episode", episode);
						AddTextParameter(_cmd, "@description", cdesc);
						AddTextParameter(_cmd, "@showid", showid);
						AddTextParameter(_cmd, "@duration", sDuration);
						AddTextParameter(_cmd, "@channelID", channelid);
						SQLiteDataReader test = _cmd.ExecuteReader();
						if (!test.Read())
						{
							test.Close();
							((IDbCommand)_cmd).Parameters.Clear();
							// The column mapping differs from the replayguide insert: channel
							// takes the program title, MovieRecord takes suzuki, and Suzuki takes
							// the misc text.
							_cmd.CommandText = "INSERT into IVSShow (program,episode,description,recordtime,duration,quality,showid,channel,channelID,actors,gueststars,producers,director,GOPcount,tuning,tmsID,callSign,stationName,mpaaRating,tvRating,MovieRecord,Suzuki,Flags,Category,partNumber,partTotal,ProgramFlag,timesSent,startTimeGMT,MPGSize,NDXSize,ISN,NickName) VALUES(" +
								"@program,@episode,@description,@recordtime,@duration,@quality,@showid,@channel,@channelID,@actors,@gueststars,@producers,@director,@GOPcount,@tuning,@tmsID,@callSign,@stationName,@mpaaRating,@tvRating,@MovieRecord,@Suzuki,@Flags,@Category,@partNumber,@partTotal,@ProgramFlag,@timesSent,@startTimeGMT,@MPGSize,@NDXSize,@ISN,@NickName)";
							AddTextParameter(_cmd, "@program", cprogram);
							AddTextParameter(_cmd, "@episode", episode);
							AddTextParameter(_cmd, "@description", cdesc);
							AddTextParameter(_cmd, "@recordtime", recorddate);
							AddTextParameter(_cmd, "@duration", sDuration);
							AddTextParameter(_cmd, "@quality", quality);
							AddTextParameter(_cmd, "@showid", showid);
							AddTextParameter(_cmd, "@channel", program);
							AddTextParameter(_cmd, "@channelID", channelid);
							AddTextParameter(_cmd, "@actors", actors);
							AddTextParameter(_cmd, "@gueststars", gstars);
							AddTextParameter(_cmd, "@producers", producers);
							AddTextParameter(_cmd, "@director", director);
							AddTextParameter(_cmd, "@GOPcount", gop);
							AddTextParameter(_cmd, "@tuning", showsize);
							AddTextParameter(_cmd, "@tmsID", tmsId);
							AddTextParameter(_cmd, "@callSign", station);
							AddTextParameter(_cmd, "@stationName", chan);
							AddTextParameter(_cmd, "@mpaaRating", mpaaRating);
							AddTextParameter(_cmd, "@tvRating", tvRating);
							AddTextParameter(_cmd, "@MovieRecord", suzuki);
							AddTextParameter(_cmd, "@Suzuki", misc);
							AddTextParameter(_cmd, "@Flags", flags);
							AddTextParameter(_cmd, "@Category", category);
							AddTextParameter(_cmd, "@partNumber", split);
							AddTextParameter(_cmd, "@partTotal", progTotal);
							AddTextParameter(_cmd, "@ProgramFlag", sap);
							AddTextParameter(_cmd, "@timesSent", timesSent);
							AddTextParameter(_cmd, "@startTimeGMT", recordtime);
							AddTextParameter(_cmd, "@MPGSize", recipMpegSize);
							AddTextParameter(_cmd, "@NDXSize", recipIndexSize);
							AddTextParameter(_cmd, "@ISN", isn);
							AddTextParameter(_cmd, "@NickName", nickname);
							_cmd.ExecuteNonQuery();
						}
						else
						{
							test.Close();
							// Clearing the ref argument tells the caller the show is a duplicate,
							// and it also makes the code below return without filling anything.
							showReceive = null;
							retVal = false;
						}
					}
					catch (Exception e)
					{
						WiRNSMain.DebugLogger.Log("ivsxfer: " + e);
						WiRNSMain.DebugLogger.Log("_cmd.CommandText: " + _cmd.CommandText);
						retVal = false;
					}
					wconn.Close(db);
				}
				// Reached with null either because the caller passed none or because the show was
				// a duplicate; retVal is true in the first case unless the insert failed.
				if (showReceive == null)
					return retVal;
				showReceive.title = cprogram;
				showReceive.episode = episode;
				showReceive.indexSize = recipIndexSize;
				showReceive.ip = ip;
				showReceive.port = port2;
				showReceive.isn =isn;
				showReceive.mpegSize = recipMpegSize;
				showReceive.receivedBytes = 0;
				showReceive.paused = Convert.ToBoolean(tmpPaused);
				showReceive.cancel = false;
				showReceive.showid = showid;
				showReceive.showSent = showSent;
			}
			catch (Exception e)
			{
				WiRNSMain.DebugLogger.Log("DoIVSShow: " + e);
				retVal = false;
			}
			return retVal;
		}

		private static string sqlEscape(string toescape)
		{
			return WiRNSMain.sqlEscape(toescape);
		}

		/// <summary>
		/// Every value is bound as text: null becomes "" and anything else uses ToString, so show
		/// id 1234 is bound as "1234". Parameters accumulate on the command until the caller clears
		/// them.
		/// </summary>
		private static void AddTextParameter(SQLiteCommand cmd, string name, object value)
		{
			IDbDataParameter prm = ((IDbCommand)cmd).CreateParameter();
			prm.ParameterName = name;
			prm.Value = (value == null) ? "" : value.ToString();
			((IDbCommand)cmd).Parameters.Add(prm);
		}

		/// <summary>
		/// Returns null when the guide file is absent or its version is unknown; otherwise returns
		/// the channel list for the detected layout.
		/// </summary>
		private SortedList BuildChannels()
		{
			SortedList channelList = null;
			SortedList catArray = null;

			if (File.Exists(guideFile))
			{
				FileStream header = File.OpenRead(guideFile);
				byte[] guideBytes = new byte[header.Length];
				header.Read(guideBytes, 0, guideBytes.Length);
				header.Close();

				switch (CheckVersion())
				{
					case 1:
					case 2:
						catArray = Build4000Categories(guideBytes);
						channelList = Build4000Channels(guideBytes, catArray);
						break;
					case 3:
						catArray = Build5000Categories(guideBytes);
						channelList = Build5000Channels(guideBytes, catArray);
						break;
				}
			}
			return channelList;
		}

		/// <summary>
		/// The category count is in header bytes 36–39. For entry i, the bit index at 40 + 4i
		/// becomes the key 1 &lt;&lt; bit (bit 3 gives key 8), and the name is the 16 bytes at 296
		/// plus the offset found at 168 + 4i, cut at the first zero. A name with no zero byte or a
		/// duplicate key throws, and the categories read so far are returned.
		/// </summary>
		private SortedList Build4000Categories(byte[] guideData)
		{
			SortedList categories = new SortedList();
			categories.Add(0, "Uncategorized");
			try
			{
				int catNum = WiRNSMain.ReplayByteToInt(guideData, 0x09 * 4, 4);
				for (int i = 0; i < catNum; i++)
				{
					int cat = 1 << WiRNSMain.ReplayByteToInt(guideData, 0x0a * 4 + i * 4, 4);
					int offset = WiRNSMain.ReplayByteToInt(guideData, 0x2a * 4 + i * 4, 4);

					byte[] catName = new byte[0x10];
					Array.Copy(guideData, 0x4a * 4 + offset, catName, 0, 0x10);
					string name = ReplaceUTF8InString(Encoding.Default.GetString(catName));
					int idx = name.IndexOf('\x0');
					string cleanedName = name.Substring(0, idx);

					categories.Add(cat, cleanedName);
				}
			}
			catch (Exception)
			{
			}
			return categories;
		}


		/// <summary>
		/// The channel count is in header bytes 8–11 and the table offset in 20–23, with 624-byte
		/// entries. The type is at 0, the category at 28, the id at 32 and a flag byte at 27 whose
		/// bit 1 marks the channel downloaded (0x02 is true, 0x01 is false). The name is up to 48
		/// bytes from 68.
		/// </summary>
		private SortedList Build4000Channels(byte[] guideData, SortedList categoryList)
		{
			SortedList chanList = new SortedList();

			int totalChannels  = WiRNSMain.ReplayByteToInt(guideData, 0x02*4, 4);
			int chanOffset  = WiRNSMain.ReplayByteToInt(guideData, 0x05 * 4, 4);

			for (int x=0; x<totalChannels; x++)
			{
				byte[] channel = new byte[624];
				// This copy is outside the try, so a table that runs past the end of the file
				// throws out to the caller.
				Array.Copy(guideData, chanOffset + x*624, channel, 0, 624);

				int channelid;
				int chanType = 0;
				int chanCat = 0;
				int chanInt = 0;
				byte[] chanName = new byte[48];
				channelid = WiRNSMain.ReplayByteToInt(channel, 8 * 4, 4);
				chanType = WiRNSMain.ReplayByteToInt(channel, 0, 4);
				chanCat = WiRNSMain.ReplayByteToInt(channel, 7 * 4, 4);
				chanInt = WiRNSMain.ReplayByteToInt(channel, 0x1b, 1);
				try
				{
					Array.Copy(channel, 0x44, chanName, 0, 48);

					int idx = 0;
					for (idx=0; idx<48; idx++)
					{
						if (channel[68+idx] == 0)
							break;
					}
					string cnamea = ReplaceUTF8InString(Encoding.Default.GetString(channel, 68, idx));

					ReplayChannelGuide info = new ReplayChannelGuide();
					info.channelTitle = cnamea;
					info.channelType = chanType;
					info.channelCategory = chanCat;
					info.channelCatName = (string)categoryList[(int)chanCat];
					info.channelDownloaded = (((chanInt >> 1) & 1) == 1 ? true : false);

					// A repeated channel id throws in Add and is caught, so the first entry for an
					// id is kept.
					chanList.Add(channelid, info);
				}
				catch
				{
				}
			}
			return chanList;
		}

		/// <summary>
		/// Same scheme as the 4000 layout at different header positions: count at 68, bit indices
		/// at 72 + 4i, name offsets at 200 + 4i, names at 328 plus the offset. Errors are logged
		/// and the categories read so far are returned.
		/// </summary>
		private SortedList Build5000Categories(byte[] guideData)
		{
			SortedList categories = new SortedList();
			categories.Add(0, "Uncategorized");

			try
			{
				
				int catNum = WiRNSMain.ReplayByteToInt(guideData, 0x11 * 4, 4);
				for (int i=0; i<catNum; i++)
				{
					int cat = 1 << WiRNSMain.ReplayByteToInt(guideData, 0x12 * 4 + i*4, 4);
					int offset = WiRNSMain.ReplayByteToInt(guideData, 0x32 * 4 + i*4, 4);
					byte[] catName = new byte[16];
					// Only 15 bytes are copied into the 16-byte buffer, so the raw name always
					// ends with a zero byte; the idx < 0 fallback covers text changed by
					// ReplaceUTF8InString.
					Array.Copy(guideData, 0x52 * 4 + offset, catName, 0, 15);

					string str1 = ReplaceUTF8InString(Encoding.Default.GetString(catName));
					int idx = str1.IndexOf('\x0');
					if (idx < 0)
						idx = 15;
					string cleanedName = str1.Substring(0, idx);
					categories.Add(cat, cleanedName);					
				}
			}
			catch (Exception e)
			{
				WiRNSMain.DebugLogger.Log("Build5000Categories(): " + e);
			}
			return categories;
		}


		/// <summary>
		/// The channel count is in header bytes 16–19 and the table offset in 32–35, with 712-byte
		/// (0x2C8) entries. The id is at 572, the category at 576, the type at 580 and the flag
		/// byte at 599 (bit 1 marks downloaded). The name is up to 48 bytes from 608.
		/// </summary>
		private SortedList Build5000Channels(byte[] guideData, SortedList categoryList)
		{
			SortedList chanList = new SortedList();


			int totalChannels = 	WiRNSMain.ReplayByteToInt(guideData, (4*4), 4);
			int chanOffset  = 	WiRNSMain.ReplayByteToInt(guideData, (8*4), 4);

			for (int x=0; x<totalChannels; x++)
			{
				byte[] channel = new byte[(0x2C8)];
				Array.Copy(guideData, chanOffset + x*(0x2C8), channel, 0, (0x2C8));

				int chanCat;
				int channelid;
				byte[] cname = new byte[48];
				channelid = WiRNSMain.ReplayByteToInt(channel, 0x8f * 4, 4);
				chanCat = WiRNSMain.ReplayByteToInt(channel, 0x90 * 4, 4);
				int chanType = WiRNSMain.ReplayByteToInt(channel, 0x91 * 4, 4);
				int chanInt = WiRNSMain.ReplayByteToInt(channel, 0x257, 1);
				try
				{
					Array.Copy(channel, 608, cname, 0, 48);

					int idx = 0;
					for (idx=0; idx<48; idx++)
					{
						if (channel[608+idx] == 0)
							break;
					}
				
					string str1 = ReplaceUTF8InString(Encoding.Default.GetString(channel, 608, idx));
					string chantitle = str1;

					ReplayChannelGuide info = new ReplayChannelGuide();
					info.channelTitle = chantitle;
					info.channelType = chanType;
					info.channelCategory = chanCat;
					info.channelCatName = (string)categoryList[(int)chanCat];
					info.channelDownloaded = (((chanInt >> 1) & 1) == 1 ? true : false);

					chanList.Add(channelid, info);
				}
				catch
				{
				}
			}
			return chanList;
		}

		/// <summary>
		/// Writes val big-endian into size bytes: 0x01020304 with size 4 gives 01 02 03 04. The
		/// shift is masked to 31, so for size 5 the first byte repeats the low byte.
		/// </summary>
		private static byte[] ReplayIntToByte(int val, int size)
		{
			byte[] ret = new byte[size];

			int x = size - 1;
			int y = 0;
	
			while(x >= 0)
			{
				ret[x] = (byte)((val >> ((y*8) & 31)) & 0xff);
				x--;
				y++;
			}
	
			return ret;
		}

		/// <summary>
		/// Builds a big-endian value from length bytes: 00 00 01 02 gives 258. Up to 4 bytes always
		/// gives a non-negative result; with 8 bytes a set top bit makes it negative.
		/// </summary>
		private long ReplayByteToLong(byte[] array, int offset, int length)
		{
			try
			{
				long val = 0;
				while(length-- > 0)
				{
					val = (val << 8) | array[offset++];
				}
				return val;
			}
			catch(Exception ex)
			{
				throw(ex);
			}
		}

		/// <summary>
		/// Returns a copy of the record whose show id (bytes 4–7 of the record) matches, stepping
		/// by 444 or 512 bytes from the same table offset the save methods use. Returns null when
		/// the file is absent, the version is unknown or no record matches; only the last case is
		/// logged.
		/// </summary>
		public byte[] GetReplayShow(int showID)
		{
			byte[] progRecord = null;
			if (File.Exists(guideFile))
			{
				FileStream header = File.OpenRead(guideFile);
				byte[] guideBytes = new byte[header.Length];
				int numbytes = guideBytes.Length;
				header.Read(guideBytes, 0, numbytes);
				header.Close();

				int progOffset = -1;
				switch (CheckVersion())
				{
					case 1:
					case 2:
						progRecord = new byte[0x1bc];
						progOffset = 6 * 4;
						break;
					case 3:
						progRecord = new byte[512];
						progOffset = 9 * 4;
						break;
				}

				// progOffset stays -1 for an unknown version, which skips the search and leaves
				// progRecord null.
				if (progOffset > 0)
				{
					int currOffset = WiRNSMain.ReplayByteToInt(guideBytes, progOffset, 4);

					int offsetOfShow = -1;
					while ((offsetOfShow < 0) && (currOffset < numbytes))
					{
						int tmpshowid = WiRNSMain.ReplayByteToInt(guideBytes, currOffset + 4, 4);
						if (showID == tmpshowid)
							offsetOfShow = currOffset;
						else
							currOffset = currOffset + progRecord.Length;
					}
					if (offsetOfShow < 0)
					{
						WiRNSMain.DebugLogger.Log(String.Format("Show not found on {0}.", fname));
						return null;
					}
					Array.Copy(guideBytes, offsetOfShow, progRecord, 0, progRecord.Length);
				}
			}
			return progRecord;
		}

		public static string ReplaceUTF8InString(string text)
		{
			return WiRNSMain.ReplaceUTF8InString(text);
		}

		/// <summary>
		/// Per-channel data decoded from a channel table entry. The save methods set channelDone
		/// while writing, and each save gets a new list from the builders, so this state does not
		/// carry over between saves.
		/// </summary>
		internal class ReplayChannelGuide
		{
			public string channelTitle = "";
			public int channelType = 0;
			public int channelCategory = 0;
			public string channelCatName = "";
			/// <summary>
			/// Set once a channel element has been written for this channel; channels still false
			/// at the end are written as empty elements.
			/// </summary>
			public bool channelDone = false;
			/// <summary>
			/// Taken from bit 1 of the channel's flag byte; when the unit's includeReceived is off,
			/// shows on such channels are left out of the XML.
			/// </summary>
			public bool channelDownloaded = false;

			public ReplayChannelGuide()
			{
			}
		}
	}
}
