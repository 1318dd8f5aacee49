/*
 * Keeps the state of one show transfer between two peers in the SQLite table ivsxfer under
 * WiRNSMain.aPath, with the public fields mirroring one row. GetIVSxfer loads a row by key or by
 * show, action and recipient, and GetAllIVSxfer returns a list of fresh instances. Update writes
 * the fields back as a DELETE, an UPDATE or an INSERT, chosen by Deleted and key, and Delete,
 * Pause and Deny set a flag and go through it. A normal update also derives percent, rate and
 * estimated completion from byte counts and timestamps and may send an HTTP progress report on a
 * worker thread. Each database method opens and closes its own connection.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using Finisar.SQLite;

namespace WiRNS.Replay
{
	#region public class IVSxfer
	/// <summary>
	/// A key of -1 marks an instance that has no row yet, and Update inserts it instead of updating
	/// it.
	/// </summary>
	public class IVSxfer
	{
		public int				key;						// xferKey is primary in DB = this
		public int				showid;						// showID = '39699644'
		public string			showTitle;					// showTitle = 'Seinfeld'
		public string			showEpisode;				// showEpisode = 'Foo bar'
		public string			showDescription;			// showDescription = 'Rated 2 stars blah'
		public int				showDuration;				// showDuration = '1800'
		public string			showQuality;				// showQuality = 'Good'
		public int				showSent;					// showSent = '928374'
		public string			ReplayIP;					// ReplayIP = '203.0.113.10'
		public string			ReplayPort;					// ReplayPort = '7800'
		public string			ReplayISN;					// ReplayISN = '894824E9'
		public string			ReplayNickName;				// ReplayNickName = 'Jim'
		public long				MPGBytes;					// MPGBytes = '342343345'
		/// <summary>
		/// Byte count measured since the last Update. Update stores it as MPGBytes only after
		/// comparing it with the old MPGBytes to get the start time and the rate.
		/// </summary>
		public long				newMPGBytes;				// newMPGBytes = '34352344'
		public long				MPGSize;					// MPGSize = '39894382'
		public int				Percent;					// Percent = '99'
		public int				MPGStart;					// MPGStart = '8349837'
		public int				LastUpdate;					// LastUpdate = '342345'
		public string			EstCompletion;				// EstCompletion = '15 hrs'
		public string			RecipientIP;				// RecipientIP = '203.0.113.20'
		public string			RecipientPort;				// RecipientPort = '7999'
		public string			RecipientNickName;			// RecipientNickName = 'Jill'
		public string			RecipientISN;				// RecipientISN = '8923749E'
		public string			RecipientRealISN;			// RecipientRealISN = '8923749E'
		public string			Action;						// Action = 'Upload|Download'
		public bool				Paused;						// Paused = 'True|False'
		public bool				Denied;						// Denied = 'True|False'
		/// <summary>
		/// Never read back from the table. When it is set, Update deletes the row instead of
		/// writing the fields.
		/// </summary>
		public bool				Deleted;					// Deleted = 'True|False'
		public int				xferRate;					// xferRate = '0'

		#region public IVSxfer()
		/// <summary>
		/// Leaves key at -1 so that Update inserts, and stamps showSent with the current Unix time.
		/// Action stays null, which makes GetAllIVSxfer list every row not marked Deleted.
		/// </summary>
		public IVSxfer()
		{
			key				= -1;
			showSent		= WiRNSMain.UnixTime(DateTime.Now.ToUniversalTime());
			EstCompletion	= "N/A";
			Action			= null;
		}
		#endregion

		#region public IVSxfer(int key)
		/// <summary>
		/// Loads the row with this key at once. The result of GetIVSxfer is discarded, so if no row
		/// matches, the other fields stay at their type defaults.
		/// </summary>
		public IVSxfer(int key)
		{
			this.key = key;
			GetIVSxfer();
		}
		#endregion

		#region public bool GetIVSxfer()
		/// <summary>
		/// Returns true only when a row was read. On a database error it logs the exception,
		/// returns false and leaves the fields as they were.
		/// </summary>
		public bool GetIVSxfer()
		{
			bool   rc = false;
			string dbPath = WiRNSMain.aPath +"\\ivsxfer.db";

			SQLiteConnection dbCon = WiRNSMain.OpenDatabase(dbPath,3); // more than 3 results in locked DB
			SQLiteCommand dbCommand = dbCon.CreateCommand();
			try
			{
				dbCommand.CommandText = "SELECT xferKey,showID,showTitle,showEpisode,showDescription"
										+ ",showDuration,showQuality,ShowSent,ReplayIP,ReplayPort,ReplayISN"
										+ ",ReplayNickName,MPGBytes,MPGSize,Percent,MPGStart,LastUpdate"
										+ ",EstCompletion,RecipientIP,RecipientNickName,RecipientISN,Action"
										+ ",Paused,Denied,xferRate,RecipientPort,RecipientRealISN"
										+ " FROM ivsxfer WHERE ";

				// A stored key takes precedence. Otherwise the lookup matches showid, Action and
				// RecipientIP, plus ReplayIP when one is set, and the newest showSent wins because
				// only the first row is read.
				if (key >= 0)
				{
					dbCommand.CommandText += "xferKey = " + key;
				}
				else
				{
					dbCommand.CommandText += "showID = '" + showid + "'" + " AND Action = '" + SqlQuote(Action)
                                    + "' AND RecipientIP = '" + SqlQuote(RecipientIP) + "' ";
                    if (ReplayIP != null && ReplayIP.Length > 0)
                    {
                        dbCommand.CommandText += "AND ReplayIP = '" + SqlQuote(ReplayIP) + "' ";
                    }
                    dbCommand.CommandText += "ORDER BY ShowSent DESC";
				}
				IDataReader dbReader = dbCommand.ExecuteReader();

				// The SELECT column order fixes these indexes, and RecipientPort and
				// RecipientRealISN sit at 25 and 26. Any change to the column list must shift them
				// too.
				if (dbReader.Read())
				{
					key				= dbReader.GetInt32(0);
					showid			= dbReader.GetInt32(1);
					showTitle		= WiRNSMain.sqlUnEscape(dbReader.GetString(2));
					showEpisode		= WiRNSMain.sqlUnEscape(dbReader.GetString(3));
					showDescription	= WiRNSMain.sqlUnEscape(dbReader.GetString(4));
					showDuration	= dbReader.GetInt32(5);
					showQuality		= dbReader.GetString(6);
					showSent		= dbReader.GetInt32(7);
					ReplayIP		= dbReader.GetString(8);
					ReplayPort		= dbReader.GetString(9);
					ReplayISN 	= dbReader.GetString(10);
					ReplayNickName	= dbReader.GetString(11);
					MPGBytes		= dbReader.GetInt64(12);
					MPGSize			= dbReader.GetInt64(13);
					Percent			= dbReader.GetInt32(14);
					MPGStart		= dbReader.GetInt32(15);
					LastUpdate		= dbReader.GetInt32(16);
					EstCompletion	= dbReader.GetString(17);
					RecipientIP		= dbReader.GetString(18);
                    RecipientPort   = dbReader.GetString(25);
					RecipientNickName	= dbReader.GetString(19);
                    RecipientISN	    = dbReader.GetString(20);
                    RecipientRealISN	= dbReader.GetString(26);
					Action			= dbReader.GetString(21);
                    Paused			= dbReader.GetBoolean(22);
					Denied			= dbReader.GetBoolean(23);
					xferRate		= dbReader.GetInt32(24);
					rc = true;
				}
				dbReader.Close();
			}
			catch (Exception ex)
			{
				WiRNSMain.DebugLogger.Log("Error reading ivsxfer: " + ex);
			}
			// Runs after the catch, so the connection is closed even after a logged error.
			dbCon.Close(dbPath);

			return rc;
		}
		#endregion

		#region public ArrayList GetAllIVSxfer()
		/// <summary>
		/// With Action null it returns every row not marked Deleted, newest LastUpdate first.
		/// Otherwise it returns only rows for this showid and Action, newest showSent first. After
		/// an error it returns the rows read before it.
		/// </summary>
		public ArrayList GetAllIVSxfer()
		{
			ArrayList xferList= new ArrayList();
			string dbPath = WiRNSMain.aPath +"\\ivsxfer.db";

			SQLiteConnection dbCon = WiRNSMain.OpenDatabase(dbPath,3);
			SQLiteCommand dbCommand = dbCon.CreateCommand();
			try
			{
				dbCommand.CommandText = "SELECT xferKey,showID,showTitle,showEpisode,showDescription"
										+ ",showDuration,showQuality,ShowSent,ReplayIP,ReplayPort,ReplayISN"
										+ ",ReplayNickName,MPGBytes,MPGSize,Percent,MPGStart,LastUpdate"
										+ ",EstCompletion,RecipientIP,RecipientNickName,RecipientISN,Action"
										+ ",Paused,Denied,xferRate,RecipientPort,RecipientRealISN"
										+ " FROM ivsxfer WHERE ";

				if (Action == null)
				{
					dbCommand.CommandText += "Deleted != 'True' ORDER BY LastUpdate DESC";
				}
				else
				{
					dbCommand.CommandText += "showID = '" + showid + "'" + " AND Action = '" + SqlQuote(Action) + "' ORDER BY ShowSent DESC";
				}

				IDataReader dbReader = dbCommand.ExecuteReader();

				while (dbReader.Read())
				{
					// Each row gets a new instance from the default constructor, and the stored
					// values then overwrite its showSent stamp.
					IVSxfer tempxfer	= new IVSxfer();
					tempxfer.key		= dbReader.GetInt32(0);
					tempxfer.showid		= dbReader.GetInt32(1);
					tempxfer.showTitle	= WiRNSMain.sqlUnEscape(dbReader.GetString(2));
					tempxfer.showEpisode		= WiRNSMain.sqlUnEscape(dbReader.GetString(3));
                    tempxfer.showDescription	= WiRNSMain.sqlUnEscape(dbReader.GetString(4));
					tempxfer.showDuration		= dbReader.GetInt32(5);
					tempxfer.showQuality		= dbReader.GetString(6);
					tempxfer.showSent			= dbReader.GetInt32(7);
					tempxfer.ReplayIP			= dbReader.GetString(8);
					tempxfer.ReplayPort			= dbReader.GetString(9);
					tempxfer.ReplayISN 		= dbReader.GetString(10);
					tempxfer.ReplayNickName		= dbReader.GetString(11);
					tempxfer.MPGBytes			= dbReader.GetInt64(12);
					tempxfer.MPGSize			= dbReader.GetInt64(13);
					tempxfer.Percent			= dbReader.GetInt32(14);
					tempxfer.MPGStart			= dbReader.GetInt32(15);
					tempxfer.LastUpdate			= dbReader.GetInt32(16);
					tempxfer.EstCompletion		= dbReader.GetString(17);
					tempxfer.RecipientIP		= dbReader.GetString(18);
                    tempxfer.RecipientPort      = dbReader.GetString(25);
					tempxfer.RecipientNickName	= dbReader.GetString(19);
					tempxfer.RecipientISN		= dbReader.GetString(20);
                    tempxfer.RecipientRealISN	= dbReader.GetString(26);
					tempxfer.Action				= dbReader.GetString(21);
					tempxfer.Paused				= dbReader.GetBoolean(22);
					tempxfer.Denied				= dbReader.GetBoolean(23);
					tempxfer.xferRate			= dbReader.GetInt32(24);
					xferList.Add(tempxfer);
				}
				dbReader.Close();
			}
			catch (Exception ex)
			{
				WiRNSMain.DebugLogger.Log("Error reading ivsxfer: " + ex);
			}
			dbCon.Close(dbPath);

			return xferList;
		}
		#endregion

		#region public bool Update()
		/// <summary>
		/// Plain update with no receive errors that rewrites all columns.
		/// </summary>
		public bool Update()
		{
			return Update(0, false);
		}
		#endregion

		#region public bool Update(int webErrorCount, bool updateStatus)
		/// <summary>
		/// Builds one statement: a DELETE when Deleted is set and a key is stored, an UPDATE when
		/// key &gt;= 0, and an INSERT otherwise. updateStatus limits the UPDATE to Paused and
		/// Denied. Returns false when no statement was built (Deleted with no key) or when
		/// execution threw.
		/// </summary>
		public bool Update(int webErrorCount, bool updateStatus)
		{
			bool   rc = true;
			string dbPath = WiRNSMain.aPath + "\\ivsxfer.db";
			string sql = null;

			DateTime now = DateTime.Now;
			int unixTime = WiRNSMain.UnixTime(now.ToUniversalTime());

			SQLiteConnection dbCon = WiRNSMain.OpenDatabase(dbPath, 3);
			SQLiteCommand dbCommand = dbCon.CreateCommand();

			#region Calculate
			if (Deleted)
			{
				if (key >= 0)
				{
					sql = "DELETE FROM ivsxfer WHERE xferKey = " + key;
				}
			}
			else
			{
				if (key >= 0)
				{
					//
					// EXISTING FIELDS
					//
					sql = "UPDATE ivsxfer set ";

					//
					// STATUS CHANGES (true|false)
					//
					if (updateStatus)
					{
						sql += BuildSQL("Paused",		Paused.ToString());
						sql += BuildSQL("Denied",		Denied.ToString());
					}
					//
					// NORMAL UPDATE
					//
					else
					{
						sql += BuildSQL("showTitle",		WiRNSMain.sqlEscape(showTitle));
						sql += BuildSQL("showEpisode",		WiRNSMain.sqlEscape(showEpisode));
						sql += BuildSQL("showDescription",	WiRNSMain.sqlEscape(showDescription));
						sql += BuildSQL("showDuration",		showDuration.ToString());
						sql += BuildSQL("showQuality",		SqlQuote(showQuality));
						sql += BuildSQL("showSent",			showSent.ToString());
						sql += BuildSQL("ReplayIP",			SqlQuote(ReplayIP));
						sql += BuildSQL("ReplayPort",		SqlQuote(ReplayPort.ToString()));
						sql += BuildSQL("ReplayISN",		SqlQuote(ReplayISN));
						sql += BuildSQL("ReplayNickName",	SqlQuote(ReplayNickName));
						// Writes newMPGBytes, not MPGBytes, because the old MPGBytes is still
						// needed below to measure progress since the previous call.
						sql += BuildSQL("MPGBytes",			newMPGBytes.ToString());
						sql += BuildSQL("MPGSize",			MPGSize.ToString());
						sql += BuildSQL("RecipientIP",		SqlQuote(RecipientIP));
						sql += BuildSQL("RecipientPort",	SqlQuote(RecipientPort));
						sql += BuildSQL("RecipientNickName", SqlQuote(RecipientNickName));
						sql += BuildSQL("RecipientISN",		SqlQuote(RecipientISN));
                        sql += BuildSQL("RecipientRealISN",		SqlQuote(RecipientRealISN));
						sql += BuildSQL("Action",			SqlQuote(Action));
						sql += BuildSQL("LastUpdate",		unixTime.ToString());

						// default values
						string EstCompletion		= "N/A";
						string v_EstCompletion		= "N/A";
						string status				= "OK";
						int percent					= 0;
						if (MPGSize > 0)
						{
							// For example, newMPGBytes 50,000,000 of MPGSize 200,000,000 gives 25.
							// With MPGSize 0, percent stays 0.
							percent = (int)(100L * newMPGBytes / MPGSize);
						}
						sql += BuildSQL("Percent", percent.ToString());

						bool NEW_XFER = false;

						// If[this] is a newly beginning xfer, set the starttime and flag it NEW_XFER
						if (MPGBytes == 0 && newMPGBytes > 0)
						{
							sql += BuildSQL("MPGStart", unixTime.ToString());
							NEW_XFER = true;
						}
						// Only an exact 100 counts here. A leftover byte still gives 99, and the
						// remaining-bytes branch below then decides.
						if (percent == 100)
						{
							status = EstCompletion = "Complete";
						}

						int elapsed			= 0;

						// LastUpdate is used to equalize the
						// estimated completion time across all platforms
						int timeSinceLast	= unixTime - LastUpdate;
						// Bytes received since the previous update, which together with
						// timeSinceLast gives the current rate.
						long bytes			= newMPGBytes - MPGBytes;

						// if last update was not enough time get the fields and use this time
						if (bytes == 0 || timeSinceLast == 0)
						{
							// Falls back to the average over the whole transfer, timed from
							// MPGStart if known or else from showSent, using all bytes so far. For
							// example, MPGStart 1000 s ago with MPGBytes 10,240,000 gives 10.
							if (MPGStart > 0)
							{
								timeSinceLast = (unixTime - MPGStart);

							}
							else
							{
								timeSinceLast = unixTime - showSent;
							}
							bytes = MPGBytes;
						}
						if (timeSinceLast > 0)
						{
							// Rate in KB per second with integer division. For example, 3,072,000
							// bytes over 60 s gives 50.
							elapsed = (int)(bytes / timeSinceLast / 1024);
						}
						// Receive errors replace any estimate: a count of 1 gives " Receive Error"
						// and 3 gives "3 Receive Errors". status gets the same text trimmed.
						if (webErrorCount > 0)
						{
							   EstCompletion = " Receive Error";
							if (webErrorCount > 1)
							{
									EstCompletion = webErrorCount + EstCompletion + "s";
							}
							status = EstCompletion.Trim();
						}
						else if (elapsed > 0)
						{
							int estT = 0;

							if (MPGSize > 0)
							{
								long remaining = MPGSize - newMPGBytes;
								if (remaining > 0)
								{
									// Seconds left are the remaining bytes divided by rate × 1024.
									// For example, 30,720,000 bytes at 50 gives 600 s. The
									// local-time text goes to the table and the UTC text only to
									// the progress report.
									estT = (int)(remaining/(elapsed*1024));
									EstCompletion = now.AddSeconds(estT).ToString("G", WiRNSMain.dtf);
									v_EstCompletion = now.AddSeconds(estT).ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.000", DateTimeFormatInfo.InvariantInfo);
								}
								else
								{
									status = EstCompletion = "Complete";
									// Once every byte is in, the rate is recomputed as the average
									// since MPGStart rather than over the last interval.
									timeSinceLast = unixTime - MPGStart;
									bytes = newMPGBytes;
									if (timeSinceLast > 0)
									{
										elapsed = (int)(bytes / timeSinceLast / 1024);
									}
								}
							}
							else
							{
								EstCompletion = "N/A";
							}
						}
						if (elapsed < 0)
							   elapsed = 0;
						string elapseTime = elapsed.ToString();
						sql += BuildSQL("xferRate", elapseTime);
						sql += BuildSQL("EstCompletion", EstCompletion);

						// Set temp attributes
						MPGBytes			= newMPGBytes;
						// Brings the fields in line with the written row so that the next Update
						// measures from this call.
						LastUpdate			= unixTime;
						// The report fires only when the integer percent differs from the
						// previously held Percent, so small byte gains that leave the percent
						// unchanged send nothing.
						bool doLordaraUpdate = (percent != Percent);
						Percent				= percent;
						if (NEW_XFER) MPGStart = unixTime;
						xferRate			= elapsed;
						this.EstCompletion	= EstCompletion;

						if (doLordaraUpdate && WiRNSMain.config.doVoopliUpdate)
						{
							try
							{
								// Runs the GET on its own thread so Update does not wait on the
								// HTTP round trip. An exception thrown while starting the thread
								// is ignored.
								Thread vu = new Thread(new ParameterizedThreadStart(UpdateLordara));
								vu.Start("http://"+WiRNSMain.config.voopli
												 + "/ivs_progress?recv_ip=" + RecipientIP
												 + "&recv_isn=" + RecipientRealISN
												 + "&send_ip=" + ReplayIP
												 + "&send_isn=" + ReplayISN
												 + "&showid="+showid
												 + "&xfer=" + Action
												 + "&xfer_rate=" + elapsed
												 + "&ETA=" + HttpUtility.UrlEncode(v_EstCompletion)
												 + "&percent=" + percent
												 + "&status=" + HttpUtility.UrlEncode(status));
							}
							catch (Exception) {}
						}
					}
					// Removes the trailing comma left by BuildSQL. In the updateStatus path the
					// SET list holds only Paused and Denied.
					sql = sql.TrimEnd(',') + " WHERE xferKey = " + key;
				}
				else
				{
					//
					// NEW FIELDS
					//
					if (showSent == 0)
						showSent = unixTime;
					// For a new row, a peer that has an ISN but lacks an IP or port is looked up
					// through RDDNS.GetRemoteIpPort. The result is split at its first ':' into IP
					// and port.
					if (ReplayISN != "")
					{
						if (ReplayIP == "" || ReplayPort == "")
						{
							string peerInfo = RDDNS.GetRemoteIpPort(ReplayISN);
							ReplayIP   = peerInfo.Substring(0,peerInfo.IndexOf(":"));
							ReplayPort = peerInfo.Substring(peerInfo.IndexOf(":")+1);
						}
					}
					if (RecipientISN != "")
					{
						if (RecipientIP == "" || RecipientPort == "")
						{
							string peerInfo = RDDNS.GetRemoteIpPort(RecipientISN);
							RecipientIP   = peerInfo.Substring(0,peerInfo.IndexOf(":"));
							RecipientPort = peerInfo.Substring(peerInfo.IndexOf(":")+1);
						}
					}

					// Percent and MPGStart start at 0 and LastUpdate at the current time. xferKey
					// is left to the table, so this instance keeps key -1 after the insert.
					sql = "INSERT INTO "
								 + "ivsxfer(showID,showTitle,showEpisode,showDescription,showDuration"
										 + ",showQuality,ShowSent,ReplayIP,ReplayPort,ReplayISN,ReplayNickName"
										 + ",MPGBytes,MPGSize,Percent,MPGStart,LastUpdate,EstCompletion"
										 + ",RecipientIP,RecipientPort,RecipientNickName,RecipientISN"
                                         + ",RecipientRealISN,Action,Paused,Denied,xferRate)"
								 + " VALUES('"
										 + showid + "','"
										 + WiRNSMain.sqlEscape(showTitle) + "','"
										 + WiRNSMain.sqlEscape(showEpisode) + "','"
										 + WiRNSMain.sqlEscape(showDescription) + "','"
										 + showDuration + "','"
										 + SqlQuote(showQuality) + "','"
										 + showSent + "','"
										 + SqlQuote(ReplayIP) + "','"
										 + SqlQuote(ReplayPort) + "','"
										 + SqlQuote(ReplayISN) + "','"
										 + SqlQuote(ReplayNickName) + "','"
										 + MPGBytes + "','"
										 + MPGSize + "','"
										 + "0','0','"
										 + unixTime + "','"
										 + SqlQuote(EstCompletion) + "','"
										 + SqlQuote(RecipientIP) + "','"
										 + SqlQuote(RecipientPort) + "','"
										 + SqlQuote(RecipientNickName) + "','"
										 + SqlQuote(RecipientISN) + "','"
                                         + SqlQuote(RecipientRealISN) + "','"
										 + SqlQuote(Action) + "','"
										 + Paused + "','"
										 + Denied + "','0')";
				}
			}
			#endregion

			// Execution errors are swallowed, and the caller sees only false.
			if (sql == null)
			{
				rc = false;
			}
			else
			{
				try
				{
					dbCommand.CommandText = sql;
					dbCommand.ExecuteNonQuery();
				}
				catch
				{
					rc = false;
				}
			}
			dbCon.Close(dbPath);

			return rc;
		}
		#endregion

		#region public bool Delete()
		/// <summary>
		/// Marks the instance as deleted and removes its row through Update. With key -1 nothing
		/// runs and the method returns false.
		/// </summary>
		public bool Delete()
		{
			Deleted = true;
			return Update();
		}
		#endregion

		#region public bool Pause(bool pause)
		/// <summary>
		/// Writes only Paused and Denied and leaves the byte counts, rate and LastUpdate unchanged.
		/// </summary>
		public bool Pause(bool pause)
		{
			Paused = pause;
			return Update(0,true);
		}
		#endregion

		#region public bool Deny(bool deny)
		/// <summary>
		/// Same status-only path as Pause, with the Denied flag.
		/// </summary>
		public bool Deny(bool deny)
		{
			Denied = deny;
			return Update(0,true);
		}
		#endregion

		#region public IVSxfer UpdateReceive()
		/// <summary>
		/// Gets the show ids that WiRNSMain.IsReplayBusy reports for the recipient. For an id
		/// matching showid, it reads the size of /Video/&lt;id&gt;.mpg on that host into
		/// newMPGBytes. Update runs only when the size changed, so an idle transfer keeps its old
		/// LastUpdate. Any exception, such as a non-numeric id, ends the scan silently, and the
		/// same instance is returned.
		/// </summary>
		public IVSxfer UpdateReceive()
		{
			string[] xferShowids = WiRNSMain.IsReplayBusy(RecipientIP);
			try
			{
				//Iterate the list and check for progress
				for (int i = 0; i < xferShowids.Length; i++)
				{
					//Update the active transfer if applicable
					if (showid == Convert.ToInt32(xferShowids[i]))
					{
						long bs = FileStuff.GetFileSize("/Video/" + xferShowids[i] + ".mpg",RecipientIP);
						newMPGBytes = bs;
						if (newMPGBytes != MPGBytes)
						{
							Update();
						}
					}
				}
			}
			catch
			{
			}

			return this;
		}
		#endregion

		#region private string BuildSQL(string columnName, string Value)
		/// <summary>
		/// Produces column='value' with a trailing comma. A null value produces nothing, so that
		/// column keeps its stored value. It adds no escaping, so callers escape the value first.
		/// </summary>
		private string BuildSQL(string columnName, string Value)
		{
			if (Value != null)
			{
				return columnName + "='" + Value + "',";
			}
			else
			{
				return "";
			}
		}
		#endregion

		#region private static string SqlQuote(string value)
		/// <summary>
		/// Doubles single quotes so the value fits inside a '...' SQL literal, e.g. O'Neil becomes
		/// O''Neil. Null passes through, which makes BuildSQL skip the column.
		/// </summary>
		private static string SqlQuote(string value)
		{
			if (value == null)
			{
				return null;
			}
			return value.Replace("'", "''");
		}
		#endregion

		#region private void UpdateLordara(object url)
		/// <summary>
		/// Runs on the worker thread: it sends a GET, closes the response unread and drops any
		/// error.
		/// </summary>
		private void UpdateLordara(object url)
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.ToString());
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				response.Close();
			}
			catch (Exception)
			{
			}
		}
		#endregion
	}
	#endregion
}
