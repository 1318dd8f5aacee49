#undef _DEBUG
#define ZQDEBUG

using System;
using System.Data;
using System.ServiceProcess;
using System.Resources;
using System.CodeDom;
using System.Collections;
using System.Text;
using WiRNS.Logger;
using Finisar.SQLite;

namespace WiRNS
{
	public partial class WiRNSMain 
    {
		private static string QuoteSqlText(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		public static void SetSqlParameters(SQLiteCommand cmd, params object[] values)
		{
			IDbCommand command = cmd;
			command.Parameters.Clear();
			foreach (object value in values)
			{
				IDbDataParameter parameter = command.CreateParameter();
				parameter.Value = value;
				command.Parameters.Add(parameter);
			}
		}

		private static void BuildToDo(Replay.ReplayType replayType, SQLiteConnection _conn, SQLiteCommand _cmd, bool bToDoZones, bool bRepeatHasEpTitle, int userDays, int currentTime) 
		{
			int iCount = 0;
			WiRNSLogger.Log("Building ToDo List for: " + replayType.name);
			string strProviderID = "";
			int tmsid;

			long beginCycle = DateTime.Now.Ticks;
            

			DateTime timeNow = DateTime.Now;
			DateTime dtToday = DateTime.Today;
			ArrayList scheduleToDo = new ArrayList();

			for (int i = 0; i < (replayType.guideEntries.Count); i++) 
			{
				int offset = config.Offset1;
				Replay.ReplayGuideEntry replayGuideEntry = (Replay.ReplayGuideEntry)replayType.guideEntries[i];
				int sec_to_pad = replayGuideEntry.afterPadding * 60;

				// Here the idea is to see if the program is ok. only ok is makes it through
				bool bInclude = true;

				DateTime dts = MakeTime(replayGuideEntry.showTime);
				DateTime showTime = dts.ToLocalTime(); //Convert to local time for comparison to DailyShowTime.
				//This computes the hour of the day that we want to record along with minutes.

				// this section builds the where clause for the appropriate record type - zone, single or theme
				string where = "";
				string whereManual = "";
				string from ="SELECT distinct c.channel, a.unixtime, a.unixduration, b.title, b.subtitle, b.description, b.id, c.name, c.station, a.repeat, b.originalAirDate, b.mpaarating, a.partNumber, a.partTotal, 0 FROM schedules as a, programs as b, lineupmaps as c, lineups as e ";
				string fromManual ="SELECT distinct '65535', a.unixtime, a.unixduration, b.title, b.subtitle, b.description, b.id, '', '0', a.repeat, b.originalAirDate, b.mpaarating, a.partNumber, a.partTotal, 0 FROM schedules as a, programs as b ";
				switch(replayGuideEntry.channelType) 
				{
					case 4: // zone recording
					{ 
						// Zone rules run only when zones are turned on and the rule has a positive
						// number of minutes.
						if(!bToDoZones || replayGuideEntry.minutes <= 0)
							continue; //break out of loop and process next program
						where = " WHERE a.program=b.id AND a.station=c.station AND e.name = c.name AND e.included = 'true' AND c.Included = 'true' AND ','||a.suzuki||',' LIKE '%,"+replayGuideEntry.suzuki+",%'";
						AddThemeShows("Zone Recording",_cmd,from,where,
							" ORDER BY a.unixtime, c.channel",
							i,replayType,scheduleToDo);
						break;
					}
					case 3: //single recording
					{
						tmsid = replayGuideEntry.tmsid;
						// A single recording is looked for only while its padded end is still in
						// the future.
						if(MakeTime(replayGuideEntry.showTime+(replayGuideEntry.showDuration*60)+sec_to_pad).ToLocalTime() >timeNow) 
						{
							//This computes the hour of the day that we want to record along with minutes.
							DateTime adjustedTime = new DateTime(showTime.Year,showTime.Month,showTime.Day,showTime.Hour,showTime.Minute,0,0);
							DateTime dtUTC= adjustedTime.ToUniversalTime();
							if(((replayGuideEntry.daysOfWeek >> (int)dtUTC.ToLocalTime().DayOfWeek) & 1) == 1) 
							{
								bool bAddShow = true;
								if(replayGuideEntry.autorecord == 0) 
								{
									where = "WHERE a.program LIKE 'MR%'";
									// A manual single with the 65535 tuning and station 0 has no
									// lineup channel, so it is read through fromManual with no
									// provider and no offset.
									if (replayGuideEntry.channelTuning == 65535 && tmsid == 0)
										bAddShow = false;

								}
								else
									where = "WHERE a.program LIKE 'SR%'";
								if (bAddShow) 
								{
									where += " AND a.unixduration = "+(replayGuideEntry.showDuration*60)+
										" AND b.advisories = ?"+
										" AND a.unixtime = "+ UnixTime(dtUTC)+
										" AND a.program=b.id AND c.station='"+tmsid+
										"' AND a.station=c.station AND e.name = c.name AND e.included = 'true' AND c.Included = 'true' "+
										whereManual+
										"AND c.channel="+replayGuideEntry.realTuning;
								}
								else
								{
									from = fromManual;
									where += " AND a.unixduration = "+(replayGuideEntry.showDuration*60)+
										" AND b.advisories = ?"+
										" AND a.unixtime = "+ UnixTime(dtUTC)+
										" AND a.program=b.id AND a.station='"+tmsid+
										"'";
								}
								SQLLogger.Log("Single:");
								_cmd.CommandText = (from+where);
								// This binds the serial to the b.advisories placeholder, which
								// matches the advisories value AddManualShows stores for this
								// DVR's MR rows.
								SetSqlParameters(_cmd, Convert.ToString(replayType.serial));
								IDataReader reader = _cmd.ExecuteReader();
								while(reader.Read()) 
								{
									bInclude = true;
									if (bAddShow) 
									{
										strProviderID = reader.GetString(7);
										// A row whose provider is not one of the DVR's inputs is
										// skipped and not counted.
										if (replayType.input1 == strProviderID)
											offset = config.Offset1;
										else if (replayType.input2 == strProviderID)
											offset = config.Offset2;
										else if (replayType.input3 == strProviderID)
											offset = config.Offset3;
										else
											bInclude = false;
									}
									else 
									{
										strProviderID = "";
										offset = 0;
									}

									if (bInclude) 
									{
										try 
										{
											scheduleToDo.Add( new object[]{
																			  reader.GetInt32(1),														//0 unixtime
																			  reader.GetInt32(0)+offset,												//1 channel
																			  sqlUnEscape(reader.GetString(3)),										//2 title
																			  MakeTime(reader.GetInt32(1)).ToLocalTime(),								//3 showtime
																			  MakeTime(reader.GetInt32(1)).ToLocalTime().Month.ToString(),			//4 showmonth
																			  MakeTime(reader.GetInt32(1)).ToLocalTime().Day, 							//5 showday
																			  replayGuideEntry.showDuration,											//6 showlength
																			  0,																		//7 status
																			  replayGuideEntry.createTime,											//8 capturetime
																			  reader.GetString(5),													//9 description
																			  reader.GetString(4),													//10 subtitle
																			  replayGuideEntry.Priority,												//11 priority
																			  reader.GetString(6),													//12 program id
																			  i,																		//13 replay index
																			  tmsid,																	//14 tms Id
																			  replayGuideEntry.beforePadding,											//15 num pad beginning
																			  replayGuideEntry.afterPadding,											//16 num to pad
																			  replayGuideEntry.channelType,											//17 record type
																			  replayGuideEntry.autorecord,											//18 autorecord
																			  replayGuideEntry.showDuration,											//19 chosen runtime of show
																			  strProviderID,															//20 provider id
																			  reader.GetInt32(2)/60,													//21 Duration + Padding - this is used for scheduling *DO NOT* discard this
																			  reader.GetInt32(1),														//22 grouping element that identifies this specific showing = unixtime
																			  replayGuideEntry.channelID,												//23 mms Id
																			  replayGuideEntry.daysOfWeek,											//24 days of week of record entry -used for autorecords
																			  replayGuideEntry.category,												//25 category - what kind of record is this (the int value)
																			  replayGuideEntry.keep,													//26 keep
																			  reader.GetInt32(12),													//27 part number
																			  reader.GetInt32(13),													//28 total parts
																			  makeShowPriority(replayGuideEntry.showPriority),						//29 show Priority
																			  replayGuideEntry.spaceAllocated,										//30 space allocated
																			  replayGuideEntry.Quality,												//31 quality setting
																			  replayGuideEntry.repeat,												//32 repeat setting
																			  false,																	//33 setup for autorecord delete in commit todo
																			  reader.GetInt32(14)													//34 suggest we hide if we already have a recording for this program id
																		  } );
											SQLLogger.Log("Add Single Recording: " + replayGuideEntry.showTitle );
										}   
										catch(Exception e) 
										{
										}
										((Replay.ReplayGuideEntry)replayType.guideEntries[i]).numScheduled ++;
									}
								}
								reader.Close();
								SetSqlParameters(_cmd);
							}
						}
						break;
					}
					case 2: //theme recording
					{
						if (replayGuideEntry.minutes <= 0)
							continue; //break out of loop and process next program

						string tmpTitle = sqlEscape(replayGuideEntry.showTitle.Trim());

						// The low five bits of channelTuning choose the search kinds: bit 4
						// description, bit 3 exact title, bit 2 title pattern, bit 1 director, bit
						// 0 actor. Each set bit runs its own query.
						if(((replayGuideEntry.channelTuning >> 4) & 1) == 1) 
						{ //check for description search
							where = "WHERE a.program=b.id AND a.station=c.station AND (REPLAYLIKE('"+tmpTitle+"',b.subtitle) OR REPLAYLIKE('"+tmpTitle+"',b.description)) AND e.name = c.name AND e.included = 'true' AND c.Included = 'true'";
							AddThemeShows("Theme Description Search",_cmd,from,where,"",i,replayType,scheduleToDo);
						}
						if(((replayGuideEntry.channelTuning >> 3) & 1) == 1) 
						{ // check for title match
							where = "WHERE substr(b.title,1,37) = '"+sqlEscapeToDo(replayGuideEntry.showTitle)+"' AND a.program=b.id AND a.station=c.station AND e.name = c.name AND e.included = 'true' AND c.Included = 'true'";
							AddThemeShows("Theme Title Match",_cmd,from,where,"",i,replayType,scheduleToDo);
						}
						if(((replayGuideEntry.channelTuning >> 2) & 1) == 1) 
						{ //check for title search
							where = "WHERE a.program=b.id AND a.station=c.station AND REPLAYLIKE('"+tmpTitle+"',b.title) AND e.name = c.name AND e.included = 'true' AND c.Included = 'true'";
							AddThemeShows("Theme Title Search",_cmd,from,where,"",i,replayType,scheduleToDo);
						}
						if(((replayGuideEntry.channelTuning >> 1) & 1) == 1) 
						{ //check for director search
							string append = "AND REPLAYLIKE('"+tmpTitle+"',f.fullname) AND f.role='Director'";
							where = ", productionCrew as f WHERE a.program=b.id AND f.id=b.id AND a.station=c.station "+append+
								" AND e.name = c.name AND c.included = 'true' AND e.included = 'true'";
							AddThemeShows("Theme Director",_cmd,from,where,"",i,replayType,scheduleToDo);
						}
						if((replayGuideEntry.channelTuning & 1) == 1) 
						{
							string append = "AND REPLAYLIKE('"+tmpTitle+"',f.fullname) AND (f.role='Actor' OR f.role='Judge' OR f.role LIKE '%Guest%')";
							where = ", productionCrew as f WHERE a.program=b.id AND f.id=b.id AND a.station=c.station AND e.name = c.name AND e.included = 'true' AND c.Included = 'true' "+append;
							AddThemeShows("Theme Actor",_cmd,from,where,"",i,replayType,scheduleToDo);
						}
						break;
					}
					case 1: //auto-record
					{
						tmsid = replayGuideEntry.tmsid;
						from = "SELECT distinct c.channel, a_unixtime, a_unixduration, b_title, b_subtitle, b_description, b_id, c.name, c.station, a_repeat, b_originalAirDate, b_mpaarating, a_partNumber, a_partTotal, weight FROM ";
						string fromAuto = "(SELECT distinct a.unixtime as a_unixtime, a.unixduration as a_unixduration, b.title as b_title, b.subtitle as b_subtitle, b.description as b_description, b.id as b_id, a.repeat as a_repeat, b.originalAirDate as b_originalAirDate, b.mpaarating as b_mpaarating, a.partNumber as a_partNumber, a.partTotal as a_partTotal, ";
						string fromCommon = "FROM schedules as a, programs as b ";
						where = "WHERE substr(b.title,1,37) LIKE '"+sqlEscapeToDo(replayGuideEntry.showTitle)+"' AND a.program=b.id AND a.station='"+tmsid+"' AND ";
						whereManual = "";
						string fromAutoEnd = "), lineupmaps as c, lineups as e WHERE c.station='" + tmsid + "' AND e.name = c.name AND e.included = 'true' AND c.Included = 'true' AND c.channel="+replayGuideEntry.realTuning;
						// An autorecord entry is checked over 14 local days from today, each at
						// the hour and minute of the stored show time.
						for(int iForDays = 0 ; iForDays < 14; iForDays++) 
						{
							//DailyShowTime
							DateTime localDay = dtToday.AddDays((double)iForDays);
							localDay = localDay.AddHours((double)showTime.Hour);
							localDay = localDay.AddMinutes((double)showTime.Minute);
							DateTime dtUTC = localDay.ToUniversalTime();
							//this is the UTC date in the entire previous statement
							if(((replayGuideEntry.daysOfWeek>>(int)dtUTC.ToLocalTime().DayOfWeek)&1) == 1) //dtUTC is the date
							// of the broadcast in UTC including the hour and min from the rule
							{
								long unixSeconds = UnixTime(dtUTC);
								string strSQLInnerWhere = "";
								bool bAddShow = true;
								if(replayGuideEntry.autorecord == 0) 
								{
									whereManual = "a.program LIKE 'MR%' AND a.unixtime = "+unixSeconds+" AND a.unixduration = "+(replayGuideEntry.showDuration*60)+" AND b.advisories = ?";
									//test to see if this is a repeating manual recording
									if (replayGuideEntry.channelTuning == 65535 && tmsid == 0)
									{
										whereManual = "WHERE "+whereManual+" AND a.program=b.id AND a.station='"+tmsid+"'";
										bAddShow = false;
									}
									else
										strSQLInnerWhere="0 as weight ";
								}
								else 
								{ //autorecord
									// The weight column ranks candidate slots. 3 means the slot
									// covers the rule time, 2 means it started after it, and 1
									// means it ended at or before it. With ORDER BY weight DESC
									// LIMIT 1, a slot that covers the rule time wins over its
									// neighbours.
									strSQLInnerWhere = "(a.unixtime <= "+unixSeconds+")*1"+
                                        "+(a.unixtime+a.unixduration > "+unixSeconds+")*2"+
										" as weight ";
									string strNotManual = " AND a.program NOT LIKE 'MR%' AND a.program NOT LIKE 'SR%'";
									if(replayGuideEntry.repeat == 0)
										strNotManual+=" AND (a.repeat != 'true' OR a.repeat IS NULL)";
									// A candidate is the slot on the station that covers the rule
									// time, the slot that starts when that one ends, or the slot
									// that ends when it starts. This lets a rule still catch a
									// show that has moved by one slot.
									whereManual = "((a.unixtime <= "+unixSeconds+" AND a.unixtime+a.unixduration > "+unixSeconds+strNotManual+") OR ("+
										"(a.unixtime=(SELECT unixtime+unixduration FROM schedules WHERE station='"+tmsid+"' AND unixtime <= "+unixSeconds+" AND unixtime+unixduration > "+unixSeconds+")"+strNotManual+")) OR ("+
										"(a.unixtime+a.unixduration=(SELECT unixtime FROM schedules WHERE station='"+tmsid+"' AND unixtime <= "+unixSeconds+" AND unixtime+unixduration > "+unixSeconds+")"+strNotManual+")))";
									// The ORDER BY and LIMIT must come last in the inner SELECT,
									// which fromAutoEnd then closes with ')', so this text must
									// stay at the end of whereManual.
									whereManual +=" ORDER BY weight DESC LIMIT 1";

								} // end of autorecord

								if (bAddShow) 
								{
									// The statement is put together in a fixed order: outer select
									// list, inner select list, the weight column, the inner FROM,
									// the title and station filter, the slot filter, then the
									// lineup join with the channel check.
									_cmd.CommandText = (from+fromAuto+strSQLInnerWhere+fromCommon+where+whereManual+fromAutoEnd);
								}
								else
								{
									// A repeating manual entry with the 65535 tuning and no
									// station is looked up only by its MR schedule row, without
									// the lineup join. In that case the provider stays empty and
									// the offset stays zero.
									_cmd.CommandText = (fromManual+whereManual);
								}
								// Only the manual branches put a '?' for b.advisories in the text,
								// so only they bind the serial. The autorecord text has no
								// placeholder.
								if (replayGuideEntry.autorecord == 0)
									SetSqlParameters(_cmd, Convert.ToString(replayType.serial));
								else
									SetSqlParameters(_cmd);
								IDataReader reader= _cmd.ExecuteReader();
								while(reader.Read()) 
								{ //Main read. all SQL results are listed here
									bInclude = true;
									if (bAddShow)
									{
										if(replayGuideEntry.repeat == 0) //ignore repeats
										{
											// Rows the guide marks as repeats are always dropped
											// when repeats are off. The other rows are judged by
											// how old their original air date is.
											if (reader.GetString(9) == "true") //repeat show
												bInclude = false;
											else if (userDays > 0 && reader.GetString(10).Length > 0) 
											{
												// yyyy-mm-dd where yyyy is the year, mm is the month, and dd is the day
												string strOAD = reader.IsDBNull(10)?"":reader.GetString(10);
												// The original air date is parsed only when it has
												// the 10 character yyyy-mm-dd form. Any other length
												// keeps the show.
												if (strOAD.Length==10) 
												{
													// The age test runs only when column 11, the
													// mpaarating column in the select list, is empty.
													if (reader.IsDBNull(11) || reader.GetString(11).Length < 1) 
													{
														DateTime dtShowTime = MakeTime(reader.GetInt32(1));
														string[] strOADArray = strOAD.Split('-');
														DateTime dtOAD = new DateTime(Convert.ToInt32(strOADArray[0]),Convert.ToInt32(strOADArray[1]),Convert.ToInt32(strOADArray[2]),0,0,0,0);

														// The show is an old repeat when it airs more than
														// userDays after its original air date. With
														// bRepeatHasEpTitle set, it is dropped only if it
														// also has a subtitle.
														if (dtShowTime > dtOAD.AddDays(userDays)) 
														{
															if ((!bRepeatHasEpTitle) || (!reader.IsDBNull(4) && reader.GetString(4).Length > 0))
																bInclude = false;
														}
													}
												}
											}
										}
										if (bInclude) 
										{ //test if shows come from allowed inputs
											strProviderID = reader.GetString(7);
											// Only listings whose lineup name matches one of the
											// DVR's three inputs are kept. The input found decides
											// which configured channel offset is added.
											if (replayType.input1 == strProviderID)
												offset = config.Offset1;
											else if (replayType.input2 == strProviderID)
												offset = config.Offset2;
											else if (replayType.input3 == strProviderID)
												offset = config.Offset3;
											else
												bInclude = false;										
										}

									}
									else 
									{
										strProviderID = "";
										offset = 0;
									}
									SQLLogger.Log("Provider: "+strProviderID+" Title: "+ reader.GetString(3));
									if (bInclude) 
									{ //add result
										scheduleToDo.Add(new object[]{			  reader.GetInt32(1),															//0 unixtime
																				  reader.GetInt32(0)+offset,													//1 channel
																				  sqlUnEscape(reader.GetString(3)),											//2 title
																				  MakeTime(reader.GetInt32(1)).ToLocalTime(),									//3 showtime
																				  MakeTime(reader.GetInt32(1)).ToLocalTime().Month.ToString(),				//4 showmonth
																				  MakeTime(reader.GetInt32(1)).ToLocalTime().Day, 								//5 showday
																				  replayGuideEntry.showDuration,												//6 showlength
																				  0,																			//7 status
																				  replayGuideEntry.createTime,												//8 capturetime
																				  reader.GetString(5),														//9 description
																				  reader.GetString(4),													//10 subtitle
																				  replayGuideEntry.Priority,												//11 priority
																				  reader.GetString(6),													//12 program id
																				  i,																		//13 replay index
																				  tmsid,																	//14 tms Id
																				  replayGuideEntry.beforePadding,											//15 num pad beginning
																				  replayGuideEntry.afterPadding,											//16 num to pad
																				  replayGuideEntry.channelType,											//17 record type
																				  replayGuideEntry.autorecord,											//18 autorecord
																				  replayGuideEntry.showDuration,											//19 chosen runtime of show
																				  strProviderID,															//20 provider id
																				  reader.GetInt32(2)/60,													//21 Duration + Padding - this is used for scheduling *DO NOT* discard this
																				  reader.GetInt32(1),														//22 unixtime. grouping element that identifies this specific showing
																				  replayGuideEntry.channelID,												//23 mms Id
																				  replayGuideEntry.daysOfWeek,											//24 days of week of record entry -used for autorecords
																				  replayGuideEntry.category,												//25 category - what kind of record is this (the int value)
																				  replayGuideEntry.keep,													//26 keep
																				  reader.GetInt32(12),													//27 part number
																				  reader.GetInt32(13),													//28 total parts
																				  makeShowPriority(replayGuideEntry.showPriority),						//29 show Priority
																				  replayGuideEntry.spaceAllocated,										//30 space allocated
																				  replayGuideEntry.Quality,												//31 quality setting
																				  replayGuideEntry.repeat,												//32 repeat setting
																				  false,																	//33 setup for autorecord delete in commit todo
																				  reader.GetInt32(14)													//34 suggest we hide if we already have a recording for this program id
																				} );
										SQLLogger.Log("Add Repeat Recording: " + replayGuideEntry.showTitle + "  Scheduled for: "+MakeTime(reader.GetInt32(1)).ToLocalTime());

										((Replay.ReplayGuideEntry)replayType.guideEntries[i]).numScheduled ++;
									}
								}
								reader.Close();
								SetSqlParameters(_cmd);
							}
						}// end of days loop
						break;
					}			
				}
			}
			IDbTransaction tr = _conn.BeginTransaction();
			for(int i = 0; i< scheduleToDo.Count; i++) 
			{
				int iPaBegin,iPaEnd,iSortDirection;
				object[] oValues = (object[])scheduleToDo[i];
				iPaBegin = MakeTime(((DateTime)oValues[3]).ToUniversalTime())+((int)oValues[19]*60)+((int)oValues[16]*60);
				// End of the padded window, measured from the listed start (slot 22) and the
				// listing's own length (slot 21), so it follows the guide's duration and not the
				// user's chosen run time.
				iPaEnd = (int)oValues[22]+((int)oValues[21]*60)+((int)oValues[16]*60);

				// A showing stays in the list while either end of its padded window is at or after
				// currentTime. Only showings that are wholly over are dropped here.
				if (iPaBegin >= currentTime || iPaEnd >= currentTime) 
				{
					iCount++;
					// Slot 33 is always false in the rows built above, so this gives 1 unless
					// another path sets that slot.
					iSortDirection = ((bool)oValues[33])?-1:1;
					//there are several things that could happen with this insert 
					//it might conflict with a primary key if the user already 
					//set up this show as a suggestion manually OR the wish has 
					//been set up with the exact same wish key, on the TiVo and it 
					//is listed as Repeating 
					_cmd.CommandText = "INSERT INTO todo VALUES (?"	   // dvr serial
						+",?"		// provider
						+",?"		// program id
						+",'"+((int)oValues[14])													+"',"		// station
						+MakeTime(((DateTime)oValues[3]).ToUniversalTime())															// capture time
						+","+((int)oValues[1])																// channel
						+","+iSortDirection																	// sort direction
						+","+((double)oValues[11])															// priority
						+","+((int)oValues[15])															// num pad beginning
						+","+((int)oValues[16])															// num pad ending
						+","+((int)oValues[17])																// record type
						+","+((int)oValues[18])																// recording type - autorecord=1 manual=0
						+","+(((int)oValues[19])*60)														// chosen show duration
						+","+(((int)oValues[21])*60)														// this specific showing's show duration (padded by pb and pa)
						+","+((int)oValues[22])																// orig unix time
						+","+(MakeTime(((DateTime)oValues[3]).ToUniversalTime())-((int)oValues[15]*60))		//this results in the actual grab time the same as..unixtime-pad before.
						+","+iPaBegin																		// we add the pad in the iPaBegin var.
						+","+((int)oValues[22]-((int)oValues[15]*60))										//this results in the actual grab time the same as..unixtime-pad before.
						+","+iPaEnd
						+","+((int)oValues[23])															// mms id
						+","+((int)oValues[24])															// days of week record is scheduled for sun=1;
						+","+((int)oValues[25])															// category recordings category
						+","+((int)oValues[26])															// keep setting
						+","+((int)oValues[27])															// part number
						+","+((int)oValues[28])															// total parts
						+",?"															// show priority
						+","+((long)oValues[30])															// Space Allocated
						+","+((int)oValues[31])															// quality setting
						+","+((int)oValues[32])															// repeat setting
						+","+((int)oValues[34])															// suppress
						+")";
					// The order must match the four '?' placeholders in the INSERT: serial,
					// provider, program id, then show priority. The other columns are spliced in
					// as text from the cast slots, so the slot types must stay int, double or long
					// as cast.
					SetSqlParameters(_cmd, Convert.ToString(replayType.serial), (string)oValues[20], (string)oValues[12], (string)oValues[29]);
					_cmd.ExecuteNonQuery();
				}
			}
			// The shared command is reused by later callers, so its parameters are cleared before
			// the commit.
			SetSqlParameters(_cmd);
			tr.Commit();
			scheduleToDo = new ArrayList();

			if(hasGuide(replayType)) 
			{
				long endCycle = DateTime.Now.Ticks; 
				WiRNSLogger.Log("Added "+iCount+" ToDo entries for "+replayType.name
					+" in "+((float)((endCycle-beginCycle)/10000000.0))+" seconds.");
			}
			else 
			{
				WiRNSLogger.Log("No ToDo entries for "+replayType.name);
			}
		}

		private static void AddManualShows() 
		{
			SQLiteConnection _conn = OpenDatabase();
			SQLiteCommand _cmd  = _conn.CreateCommand();

			IDbTransaction tr = _conn.BeginTransaction();
			//clear out current manual show programs and schedules
			try 
			{
				// Every MR program and schedule row is removed first and then rebuilt from the
				// current entries, so a deleted or changed manual rule leaves no old rows. If the
				// delete fails, the rebuild still goes ahead.
				_cmd.CommandText = "DELETE FROM programs WHERE substr(id,1,2) = 'MR'";
				_cmd.ExecuteNonQuery();
				_cmd.CommandText = "DELETE FROM schedules WHERE substr(program,1,2) = 'MR'";
				_cmd.ExecuteNonQuery();
			} 
			catch (Exception e)
			{
				//could not delete records
			}
			
			// now add in new manual shows
			int totalManuals = 0;
			WiRNSLogger.Log("Checking Manual Recordings."); 
			string titleManual = "";
			string timeManual;
			string durationManual;
			try 
			{
				for (int textIndex=0;textIndex<replays.Count;textIndex++) //DVR loop
				{
					Replay.ReplayType replayType = (Replay.ReplayType)replays.GetByIndex(textIndex);
					// DVR types 4998 and 4999, and DVRs without a guide, get no manual rows.
					if (replayType.rtvtype != 4998 && replayType.rtvtype != 4999 && hasGuide(replayType)) 
					{
						for (int entryIndex = 0; entryIndex < (replayType.guideEntries.Count); entryIndex++) 
						{ //replayguideentry loop
							Replay.ReplayGuideEntry replayGuideEntry = (Replay.ReplayGuideEntry)replayType.guideEntries[entryIndex];
							if (replayGuideEntry.autorecord == 0 ) 
							{ //manual recordings only
								if (replayGuideEntry.channelType == 1 || replayGuideEntry.channelType == 3) 
								{ // only import repeat or simple recordings
									//replayGuideEntry.tmsid is the station
                                    MakeTime(replayGuideEntry.showTime);
                                    DateTime checkedDuration = MakeTime(replayGuideEntry.showDuration*60);
									// The duration is turned into a PTnHnM string by formatting
									// seconds since the Unix epoch as a clock time. This only
									// holds for durations under 24 hours.
									durationManual = string.Format("PT{0:HH}H{0:mm}M",checkedDuration);

									DateTime dtLocalToday = DateTime.Today;
									DateTime dtUTD = DateTime.Today;
									if (replayGuideEntry.channelType==1) 
									{ //repeat manual recordings - add each occurance in the coming days
										// Repeating manual rows are written for 13 days, one day
										// fewer than the 14 that BuildToDo searches.
										for (int iForDays = 0 ; iForDays < 13; iForDays++) 
										{
											DateTime localDay = MakeTime(replayGuideEntry.showTime);
											localDay = localDay.ToLocalTime();

											dtLocalToday = DateTime.Today;
											dtLocalToday = dtLocalToday.AddDays((double)iForDays);
											dtUTD = dtLocalToday.ToUniversalTime();

											// The date comes from today's date converted to UTC,
											// and the hour and minute from the stored start in
											// local time. The result is then treated as local time
											// when it is converted to UTC again.
											DateTime adjustedTime = new DateTime(dtUTD.Year,dtUTD.Month,dtUTD.Day,localDay.Hour,localDay.Minute,0,0);
											DateTime dtUTC= adjustedTime.ToUniversalTime();
											if(((replayGuideEntry.daysOfWeek>>(int)dtUTC.ToLocalTime().DayOfWeek)&1) == 1) 
											{
												timeManual = String.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", dtUTC);
												// The id joins the station, the start time in unix
												// seconds and both loop indexes with no separator.
												// Two different sets of values can therefore produce
												// the same text.
												titleManual = "MR" + replayGuideEntry.tmsid + UnixTime(dtUTC) + textIndex + entryIndex;

												//Does this already exist in todo list?
												_cmd.CommandText = "SELECT id from programs where id = '"+titleManual+"'";
												IDataReader reader = _cmd.ExecuteReader();
												if (reader.Read()) 
												{ //this scheduled manual - already exists
													reader.Close();
												}
												else 
												{ //add new manual recording
													reader.Close();
													_cmd.CommandText = "INSERT INTO programs "
														+"(id, title, description, advisories) VALUES ('"
														+ titleManual + "',?,?,?)";
													// The serial goes in advisories so that BuildToDo
													// can tell which DVR each MR row belongs to.
													SetSqlParameters(_cmd, replayGuideEntry.showTitle, replayGuideEntry.showTitle, Convert.ToString(replayType.serial));
													_cmd.ExecuteNonQuery(); 
													SetSqlParameters(_cmd);
												}

												SQLLogger.Log("Added repeat manual recording: "+replayGuideEntry.showTitle
													+" scheduled for: "+dtUTC.ToLocalTime()
													+" Unix Start Time: "+UnixTime(dtUTC));
												_cmd.CommandText = "INSERT INTO schedules "
													+"(program, station, unixtime, time, unixduration, duration) VALUES ('"
													+ titleManual + "','"
													+ replayGuideEntry.tmsid + "','"
													+ UnixTime(dtUTC) + "','"
													+ timeManual + "','"
													+ (replayGuideEntry.showDuration*60) + "','"
													+ durationManual + "')";
												_cmd.ExecuteNonQuery(); 
												totalManuals++;
											}
										}
									}
									else 
									{
										DateTime dtDate = MakeTime(replayGuideEntry.showTime);
										DateTime dtLocal = dtDate.ToLocalTime();
										DateTime adjustedTime = new DateTime(dtLocal.Year,dtLocal.Month,dtLocal.Day,
											dtLocal.Hour,dtLocal.Minute,0,0);
										DateTime dtUTC= adjustedTime.ToUniversalTime();
										// A one-off manual recording is written only if its day
										// bit is set and its padded end is still ahead of now.
										if(((replayGuideEntry.daysOfWeek>>(int)dtUTC.ToLocalTime().DayOfWeek)&1) == 1
											&& dtLocal.AddMinutes((double)(replayGuideEntry.showDuration+replayGuideEntry.afterPadding))	> DateTime.Now) 
										{
											timeManual = String.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", dtUTC);
											titleManual = "MR" + replayGuideEntry.tmsid + UnixTime(dtUTC) + textIndex + entryIndex;

											//Does this already exist in todo list?
											_cmd.CommandText = "SELECT id from programs where id = '"+titleManual+"'";
											IDataReader reader = _cmd.ExecuteReader();
											if (reader.Read()) 
											{ //this scheduled manual - already exists
												reader.Close();
											}
											else 
											{ //add new manual recording
												reader.Close();
												_cmd.CommandText = "INSERT INTO programs "
													+"(id, title, description, advisories) VALUES ('"
													+ titleManual + "',?,?,?)";
												SetSqlParameters(_cmd, replayGuideEntry.showTitle, replayGuideEntry.showTitle, Convert.ToString(replayType.serial));
												_cmd.ExecuteNonQuery(); 
												SetSqlParameters(_cmd);
											}

											SQLLogger.Log("Added manual recording: "+replayGuideEntry.showTitle
												+" scheduled for: "+dtUTC.ToLocalTime()
												+" Unix Start Time: "+UnixTime(dtUTC));
											_cmd.CommandText = "INSERT INTO schedules "
												+"(program, station, unixtime, time, unixduration, duration) VALUES ('"
												+ titleManual + "','"
												+ replayGuideEntry.tmsid + "','"
												+ UnixTime(dtUTC) + "','"
												+ timeManual + "','"
												+ (replayGuideEntry.showDuration*60) + "','"
												+ durationManual + "')";
											_cmd.ExecuteNonQuery(); 
											totalManuals++;
										}
									}
								}
							}
						}
					}
				}
				tr.Commit();
				_conn.Close();
			} 
			catch (Exception e) 
			{
				// The transaction is committed even after an error, so the rows written before the
				// failure are kept.
				tr.Commit();
				_conn.Close();
			}
			if (totalManuals > 0)
				WiRNSLogger.Log("Added "+totalManuals+" Manual Recordings to the database.");
		}
    }
}
