/*
 * Answers HTTP requests whose paths start with "/ivs-IVS" for a WiRNS host. HandleMessage parses
 * the raw request text, picks a replay entry by the local port it arrived on, and then either
 * forwards the request to that replay's address or answers it locally. File-chunk requests go
 * straight to the client socket: SendIVSChunkFile reads local files and GetIVSFile relays from
 * another unit, both wrap the data in REPLAY_CHUNK_START/END markers, and both pace sends through
 * enforceIVSRate. Send notifications add entries to WiRNSMain.currentReceives, which
 * ReceiveControlThread hands to ReceiveThread workers up to the MaxReceives limit. Shared state
 * lives in static WiRNSMain fields, the registry and SQLite databases.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using System.Xml;
using System.Diagnostics;
using Finisar.SQLite;
using System.Data;
using System.Reflection;
using WiRNS;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// Provides capability and version getters, the URI list and the HandleMessage entry point; the
	/// three setters accept values but store nothing.
	/// </summary>
	public class IVS
	{
		/// <summary>
		/// Returned as-is by GetHTTPCapabilities and GetHTTPVersion; nothing in this class reads
		/// them otherwise.
		/// </summary>
		static int CAP_HANDLES_BOTH = 0;
		static int VERSION_HANDLES_BOTH = 12;


		public int	GetHTTPCapabilities()
		{
			return CAP_HANDLES_BOTH;
		}

		public int	GetHTTPVersion()
		{
			return VERSION_HANDLES_BOTH;
		}

		/// <summary>
		/// One prefix only; every path that HandleMessage's switch recognises begins with it.
		/// </summary>
		public string[] GetHTTPRequests()
		{
			string[] uris = new string[1];

			uris[0] = "/ivs-IVS";

			return uris;
		}

		/// <summary>
		/// SetRNSIP, SetRNSPort and SetDelimeter ignore their arguments, so calling them has no
		/// effect on request handling.
		/// </summary>
		public void	SetRNSIP(string rnsip)
		{
		}

		public void	SetRNSPort(int rnsport)
		{
		}

		public void	SetDelimeter(string delimeter)
		{
		}

		/// <summary>
		/// Returns the complete response to write, or the bytes "DO_NOT_SEND" when a file chunk was
		/// already written to handler and the socket closed here. Any exception, including a
		/// malformed request line, yields a bare 500 status line.
		/// </summary>
		public byte[] HandleMessage(string message, byte[] data, Socket handler)
		{
			byte[] messageBytes;

			try
			{
				// The request line is split on spaces and then on '?': "GET
				// /ivs-IVSGetFileChunk?start=0&chunksize=100 HTTP/1.1" gives the path
				// "/ivs-IVSGetFileChunk" in messageParams[0] and the query "start=0&chunksize=100"
				// in messageParams[1]. A line without a space throws into the outer catch.
				string[] messageLines = message.Split('\n');
				string[] messageCommands = messageLines[0].Split(' ');
				string[] messageParams = messageCommands[1].Split('?');
				// IVSAutoReceive, "false" when absent, decides whether a show announced by
				// IVSSendNotification starts receiving at once or is queued paused.
				RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
				bool autoReceive=Convert.ToBoolean(rk.GetValue("IVSAutoReceive","false"));
				bool gzip = false;
				// The test searches the whole message, not only the request line. http11 later
				// picks the response framing and is handed to the file senders.
				bool http11 = true;
				if(message.IndexOf("HTTP/1.0") >= 0)
					http11 = false;
				string wirnsip = WiRNSMain.config.wirnsip;

				for(int i=0;i<messageLines.Length;++i)
				{
					if(messageLines[i].ToLower().IndexOf("accept-encoding:") >= 0)
					{
						string encoding = messageLines[i];
					}

					if(messageLines[i].ToLower().IndexOf("accept:") >= 0)
					{
						string accept = messageLines[i];
					}
					if(messageLines[i].ToLower().IndexOf("host:") >= 0)
					{
						string host = messageLines[i].Substring(5).Trim();
					}
				}

				string localaddress=handler.LocalEndPoint.ToString();
				string publicPort="80";

				if (localaddress.IndexOf(":") >= 0)
				{
					publicPort = localaddress.Substring(localaddress.IndexOf(":")+1,localaddress.Length-1-localaddress.IndexOf(":"));
				}
					
				string remoteaddress=handler.RemoteEndPoint.ToString();
				string fromAddr="";

				if (remoteaddress.IndexOf(":") >= 0)						
				{
					fromAddr = remoteaddress.Substring(remoteaddress.IndexOf(":")+1);
					remoteaddress = remoteaddress.Substring(0,remoteaddress.IndexOf(":"));
				}
							
				ReplayType r = WiRNSMain.FindReplay(WiRNSMain.config.wirnsip);
				string wirnsProxyAddr = WiRNSMain.config.wirnsip;
				bool doProxy = false;

				for(int i=0;i<WiRNSMain.replays.Count;++i)
				{
					ReplayType rp = (ReplayType)WiRNSMain.replays.GetByIndex(i);
					if(rp.port == publicPort)
					{
						r = rp;
						wirnsProxyAddr = r.ip;
						if(r.ip != WiRNSMain.config.wirnsip)
							doProxy = true;
						break;
					}

				}
				
				string response="";
				string content="";
				bool ok=false;
				bool proxy=false;
				string port = publicPort;
				bool chunked=true;
				// IPhdr and UAhdr are spliced into the chunked reply headers; trailer ends the
				// single content chunk with CRLF, then a zero-length last chunk and a blank line.
				string IPhdr = "X-Dest-Addr: " + WiRNSMain.config.wirnsip + "\r\n";
				string UAhdr = "Content-Type: text/plain\r\n";
				string trailer = "\r\n0\r\n\r\n";

				if(message.ToLower().IndexOf("x-user-agent: ivsmagic") >= 0)
				{
					for(int i=0;i<messageLines.Length;++i)
					{
						if(messageLines[i].ToLower().IndexOf("x-dest-addr") >= 0)
						{
							String[] split = messageLines[i].Split(':');
							split[1].Trim();
							port = split[2].Trim();
							publicPort = port;
						}
						if(messageLines[i].ToLower().IndexOf("x-dest-serial") >= 0)
						{
							String[] split = messageLines[i].Split(':');
							split[1].Trim();
						}
					}

					doProxy = true;
					proxy = true;
				}

				string proxyRequest = "http://";
				// In proxy mode the X-Dest-Addr reply header names the forwarding address instead
				// of this host's address.
				if(proxy || doProxy)
				{
					IPhdr = "X-Dest-Addr: " + wirnsProxyAddr + "\r\n";
					doProxy = true;
					if(proxy)
						http11 = false;
					proxyRequest += wirnsProxyAddr + messageParams[0] + (messageParams.Length>1?"?"+messageParams[1]:"");
				}

				// A port equal to ispport or wirnsport turns proxying off again, even when a
				// replay matched it or the special user agent set it.
				if((port == WiRNSMain.config.ispport) || (port == WiRNSMain.config.wirnsport))
					doProxy = false;
			

				// Dispatch on the path alone; the query string is parsed inside each case.
				switch(messageParams[0])
				{
					// Streaming only happens when IVSTracker is on and a replay was resolved.
					// Otherwise control falls out of the inner block and a small fixed chunked
					// body is returned instead.
					case "/ivs-IVSGetFileChunk":
					{
						string filePath="";
						long start=0;
						// Default chunk limit is 4194304 bytes (4 MiB); the chunksize parameter
						// overrides it for local files only.
						int chunkSize=4194304;
						string replayIP="";

						if(WiRNSMain.config.IVSTracker || WiRNSMain.config.ispport != "0")
						{
							// If the URL has no '?', indexing messageParams[1] throws and the
							// request gets the 500 reply. Values are not URL-decoded, and a
							// malformed start or chunksize also throws.
							if(messageParams[1] != null)
							{
								string[] IVSparams = messageParams[1].Split('&');
								for(int i=0;i<IVSparams.Length;++i)
								{
									string[] IVSparts = IVSparams[i].Split('=');

									switch(IVSparts[0])
									{
										case "isn":
											replayIP = IVSparts[1];
											break;
										case "start":
											start = long.Parse(IVSparts[1]);
											break;
										case "filepath":
											filePath = IVSparts[1];
											break;
										case "chunksize":
											chunkSize = int.Parse(IVSparts[1]);
											break;
										default:
											break;
									}
								}
							}

							// The isn parameter is passed to FindReplay, which then replaces the
							// port-matched replay.
							if(replayIP != "")
							{
								r = WiRNSMain.FindReplay(replayIP);
							}

							// The first 11 characters of filepath are dropped to get the file
							// name; later the same 11 characters are replaced with "/Video/" when
							// asking FileStuff for the size.
							filePath = filePath.Replace("\"","");
				
							string realFileName = filePath.Remove(0,11);
							bool isMPG = false;

							if(realFileName.EndsWith("mpg"))
							{
								isMPG = true;
							}
							// The last four characters (e.g. ".mpg") are cut to get the show id,
							// so "1234.mpg" gives "1234". Convert.ToInt32 below throws if the rest
							// is not numeric.
							string showid = realFileName.Remove(realFileName.Length - 4,4);
							DateTime utcTime = DateTime.Now;
							int unixUTCts = WiRNSMain.UnixTime(utcTime.ToUniversalTime());
							int unixLTtime = WiRNSMain.UnixTime(DateTime.Now);
							string unixLTts = unixLTtime.ToString();
							string tmpName = WiRNSMain.aPath +WiRNSMain.sep+"tmpIVS." + unixLTts + "." + realFileName;
						
							// The transfer record is keyed by show id, action "Send", replay
							// address and requester address; its stored offset and size carry over
							// between chunk requests.
							if(r != null && WiRNSMain.config.IVSTracker)
							{
								IVSxfer xfer = new IVSxfer();
								xfer.showid = Convert.ToInt32(showid);
								xfer.Action = "Send";
								xfer.ReplayIP = r.ip;
								xfer.RecipientIP = remoteaddress;

								// An existing record can block the request: Denied answers with a
								// "2001 File Not Found" body, and Paused returns "DO_NOT_SEND"
								// without writing anything to the socket.
								if(xfer.GetIVSxfer())
								{
									if(xfer.Denied)
									{
										messageBytes = Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nDate: Sat, 03 Jan 1970 07:25:36 GMT\r\nServer: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\nConnection: close\r\nContent-Type: text/plain\r\nExpires: Sat, 03 Jan 1970 07:25:36 GMT\r\nLast-Modified: Sat, 03 Jan 1970 07:25:36 GMT\r\nCache-Control: no-cache\r\nPragma: no-cache\r\n\r\n2001 File Not Found");
										return messageBytes;
									}

									if(xfer.Paused)
									{
										messageBytes = Encoding.Default.GetBytes("DO_NOT_SEND");
										return messageBytes;
									}
								}
								else
								{
									// No record matched this requester's address, so other records
									// for the same replay are tried. First, a record whose
									// RecipientISN RDDNS.GetRemoteIpPort resolves to "ip:port"
									// with the same ip as the requester takes over that address
									// and port.
									ArrayList list = xfer.GetAllIVSxfer();
									Replay.IVSxfer item=null;
									string updated=null;
									for(int i=0;i<list.Count;++i)
									{
										item = (IVSxfer)list[i];
										if(item.ReplayIP == r.ip)
										{
											if(item.RecipientISN != null && item.RecipientISN != "")
											{
												string ip = RDDNS.GetRemoteIpPort(item.RecipientISN);
												if(ip.Contains(":"))
												{
													string IPaddr = ip.Substring(0,ip.IndexOf(":"));
													string Port = ip.Substring(ip.IndexOf(":")+1);
													if(IPaddr == remoteaddress)
													{
														item.RecipientIP = IPaddr;
														item.RecipientPort = Port;
														updated = "lookup";
														break;
													}
												}
											}
										}	
									}

									// Second attempt: for records that already know a port, the
									// requester itself is asked for /ivs-IVSGetUnitInfo on that
									// port with 5 s timeouts. If its isn attribute equals the
									// record's RecipientISN, the record is adopted. Network or XML
									// failures are swallowed and the next record is tried.
									if(updated == null)
									{
										for(int i=0;i<list.Count;++i)
										{
											item = (IVSxfer)list[i];
											if(item.ReplayIP == r.ip && item.RecipientISN != null && item.RecipientISN != "" && item.RecipientPort != null && item.RecipientPort != "")
											{
												string recipientISN = "";
												try
												{
													// try to match the recipient ISN
													string[] split = {"http://",remoteaddress,":",item.RecipientPort,"/ivs-IVSGetUnitInfo"};
													HttpWebRequest request = (HttpWebRequest) WebRequest.Create(String.Concat(split));
													request.Timeout = 5000;
													request.ReadWriteTimeout = 5000;

													HttpWebResponse httpWebResponse = (HttpWebResponse) request.GetResponse();
													Stream responseStream = httpWebResponse.GetResponseStream();
													BinaryReader rdr = new BinaryReader(responseStream);
													byte[]  responsebytes = new byte[0];
							
													// Read the response into a byte array
													int bytes = 0;
													// Reads 8 KB at a time; GrowArray lengthens the
													// buffer and the new bytes are copied into its tail.
													byte[] cache = new byte[8192];
							
													while ((bytes = rdr.Read(cache, 0, cache.Length)) > 0)
													{
														responsebytes = this.GrowArray(responsebytes, bytes);
														Array.Copy(cache, 0, responsebytes, responsebytes.Length - bytes, bytes);
													}

												
													rdr.Close();
													responseStream.Close();
													httpWebResponse.Close();

													XmlDocument xml = new XmlDocument();
													xml.LoadXml(Encoding.Default.GetString(responsebytes));

													// "/UnitInfo" matches only a root element, the same
													// shape the /ivs-IVSGetUnitInfo case below produces.
													foreach(XmlNode mNode in xml.SelectNodes("/UnitInfo"))
													{
														XmlElement mElement = mNode as XmlElement;

														if(mElement != null)
														{
															recipientISN = mElement.GetAttribute("isn");															
														}
													}
													if (recipientISN != "" && recipientISN == item.RecipientISN)
													{
														item.RecipientIP = remoteaddress;
														updated = "query";
														break;
													}
												}
												catch
												{
												}
											}
										}
									}

									// item is the record the search loop stopped on. Without a
									// match, the fresh record is filled from the replay entry and
									// the show guide.
									if(updated != null)
									{
										xfer = item;
										WiRNSMain.WiRNSLogger.Log("Updating IVS info for ISN: " + item.RecipientISN + " from " + updated);
									}
									else
									{
										xfer.Denied = false;
										xfer.Paused = false;
										xfer.RecipientNickName = remoteaddress;
										xfer.ReplayISN = r.isn;
										xfer.ReplayNickName = r.ivsNickname;
										xfer.ReplayPort = r.port;
										xfer.showTitle = showid;

										SQLiteConnection showDB = WiRNSMain.OpenDatabase();
										SQLiteCommand cmd = showDB.CreateCommand();
										try
										{
											// Single quotes are doubled by escapeSqlString. With
											// no matching row, showTitle keeps the show id; query
											// errors are logged and the defaults remain.
											cmd.CommandText = "SELECT program, episode,description,duration from replayguide where serialnumber = '" + escapeSqlString(r.serial) + "' and showid = '" + escapeSqlString(showid) + "'";
											IDataReader ivss = cmd.ExecuteReader();
											if(ivss.Read())
											{
												xfer.showTitle = WiRNSMain.sqlUnEscape(ivss.GetString(0));
												xfer.showEpisode = WiRNSMain.sqlUnEscape(ivss.GetString(1));
												xfer.showDescription = WiRNSMain.sqlUnEscape(ivss.GetString(2));
												xfer.showDuration = ivss.GetInt32(3);
											}
											ivss.Close();
										}
										catch(Exception e)
										{
											WiRNSMain.DebugLogger.Log("Get IVS Show data: "+ e);	
										}
										showDB.Close();
									}
								}

								// The size is looked up once per record and only for .mpg files;
								// for other files it stays 0 and is passed to GetIVSFile as such.
								if(xfer.MPGSize == 0)
								{
									if(isMPG)
									{
										xfer.MPGSize = FileStuff.GetFileSize("/Video/" + filePath.Remove(0,11),r.ip);
									}
								}
							

								long newMPGBytes = start;
						
								// A replay at another address is streamed by relaying; a local one
								// is read from disk with fileSize 0, so SendIVSChunkFile uses the
								// file's real length.
								if(r.ip != WiRNSMain.config.wirnsip)
								{
									string requestUri = message.Substring(message.IndexOf(" ")+1,message.IndexOf(" ",message.IndexOf(" ")+1) - 1 - message.IndexOf(" "));

									if(requestUri.IndexOf("http://") < 0)
										requestUri = "http://" + wirnsProxyAddr + ":" + port + requestUri;

									newMPGBytes = GetIVSFile(requestUri,start,xfer.MPGSize,handler,http11);
								}
								else
								{		
									newMPGBytes = SendIVSChunkFile(filePath,start,handler,chunkSize,http11,0);
								}

								// Only .mpg transfers record the returned end offset; Update then
								// saves the record whether or not it changed.
								if(isMPG)
								{
									xfer.newMPGBytes = newMPGBytes;
								}

								xfer.Update();
								
								// The socket was already written and closed by the sender, so the
								// caller gets the marker instead of a reply to send.
								messageBytes = Encoding.Default.GetBytes("DO_NOT_SEND");
								return messageBytes;
							}
						}
					
						// response is still empty at this point, so this path always returns the
						// fixed code string.
						if(response.IndexOf("REPLAY_CHUNK_START") < 0)
							response = "80820024\n";

						// The chunk-size line is the body length as eight hex digits, e.g. 9
						// characters give "00000009\r\n".
						content = getPaddedHex(response.Length)+"\r\n";
						ok = true;
						break;
					}
					// Answers locally with the isn and nickname of the replay at this host's
					// address, or with empty attributes when there is none. Values are inserted
					// into the XML text without escaping.
					case "/ivs-IVSGetUnitInfo":
					{
						if(doProxy)
						{
							response = Encoding.Default.GetString(Replay.HTTPClient.ProxyRequest(message,false,wirnsProxyAddr,false));
						}
						else
						{
							string isn = "";
							string nickname = "";

							if(WiRNSMain.doIVS)
							{
								r = WiRNSMain.FindReplay(WiRNSMain.config.wirnsip);

								if(r != null)
								{
									isn = r.isn;
									nickname = r.ivsNickname;
								}

								response = "<?xml version='1.0' encoding='UTF-8'?>\n";
								response += "<UnitInfo isn=\"" + isn + "\" nickname=\"" + nickname + "\" />\n";
							}
							else
								response = "80820024\n";
						}
						content = getPaddedHex(response.Length)+"\r\n";
						// ok false with http11 false sends this reply through the Content-Length
						// branch below.
						ok=false;
						chunked=false;
						http11=false;
						break;
					}
					// Starts with the failure code and switches to "0x00000000" only when tracking
					// is on and no exception occurs.
					case "/ivs-IVSSendNotification":
					{
						response = "0x9478001e";
						if(WiRNSMain.config.IVSTracker)
						{
							try
							{
								response = "0x00000000";
								string replayIP = "";
								string size = "";
								string showData = "";

								if(messageParams[1] != null)
								{
									string[] IVSparams = messageParams[1].Split('&');
									for(int i=0;i<IVSparams.Length;++i)
									{
										string[] IVSparts = IVSparams[i].Split('=');

										switch(IVSparts[0])
										{
											case "isn":
												replayIP = IVSparts[1];
												break;
											case "size":
												size = IVSparts[1];
												break;
											case "data":
												showData = IVSparts[1];
												break;
											default:
												break;
										}
									}
								}


								ReplayGuide rg = new ReplayGuide();
								ShowReceive sr = new ShowReceive();

								// size must parse to a positive even number and trims data to that
								// many characters, e.g. size=10 keeps the first 10. An odd, zero
								// or non-numeric size is logged and the data is kept whole; a size
								// longer than the data throws into the catch below.
								if(size != "")
								{
									int tmpsize=0;
									try
									{
										tmpsize = Convert.ToInt32(size);
									}
									catch
									{}
									if(tmpsize>0 && (tmpsize&1)==0)
										showData = showData.Substring(0,tmpsize);
									else
										WiRNSMain.DebugLogger.Log("Bad size parameter: '"+ size + "'");
								}

								// Without a real replay, or when forwarding to another address
								// whose replay does not intercept, the notification is forwarded
								// and its reply returned, but the show is still recorded through
								// DoIVSShow.
								if(!WiRNSMain.HaveRealReplay || (wirnsProxyAddr.IndexOf(WiRNSMain.config.wirnsip) < 0 && !r.IVSIntercept))
								{
									response = Encoding.Default.GetString(ProxyIVSRequest(message,data,false,wirnsProxyAddr,http11));
									rg.DoIVSShow(showData,remoteaddress,fromAddr,ref sr,r != null && r.IVSIntercept,autoReceive);
								}
								else if(WiRNSMain.HaveRealReplay)
								{
									// Locally handled shows are queued under sr.showSent. They are
									// paused unless auto-receive is on, in which case the control
									// thread is started to pick them up.
									bool started = rg.DoIVSShow(showData,remoteaddress,fromAddr,ref sr,r != null && r.IVSIntercept,autoReceive);

									if(started)
									{
										if(!autoReceive)
											sr.paused = true;

										WiRNSMain.currentReceives.Add(sr.showSent,sr);
										if(autoReceive)
											StartReceiveControlThread();
									}
									else
										response = "0x9478001e";
								}
							}
							catch(Exception ex)
							{
								WiRNSMain.DebugLogger.Log("IVS IVSSendNotification: " + ex);
								response = "0x9478001e";
							}
						}

						// Sent through the "ok && !chunked" branch, which still frames the body as
						// one chunk but omits the X-Dest-Addr and user-agent headers.
						content = getPaddedHex(response.Length)+"\r\n";
						ok = true;
						chunked = false;
						break;
					}
					// Starts the queue runner only when a real replay is present; the empty
					// response goes out with Content-Length 0.
					case "/ivs-IVSStartReceiveQueue":
					{
						if(WiRNSMain.HaveRealReplay)
						{
							StartReceiveControlThread();
						}
						response = "";
						break;
					}
					// Unknown paths are logged and still get an empty 200 reply.
					default:
					{
						WiRNSMain.DebugLogger.Log("IVS: Unknown request: " + messageParams[0]);
						break;
					}
				}
				
				string r2;
				// "{0:r}" gives the RFC 1123 form that is used in the Last-Modified header of the
				// final reply branch.
				r2 = string.Format("{0:r}", DateTime.Now.ToUniversalTime());

				if(gzip)
				{
					byte[] zipped = WiRNSMain.GZip(response);

					//make reponse 
					string header = "HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" + WiRNSMain.XUserAgent +
						"Cache-control: no-cache, no-store\r\nPragma: no-cache\r\nExpires: 0\r\nContent-Type: text/html\r\nContent-Encoding: gzip\r\nLast-Modified: " + r2 + 
						"\r\nConnection: close\r\n\r\n";

					byte[] headerBytes = Encoding.Default.GetBytes(header);

					// resize array to accomidate data
					headerBytes = this.GrowArray(headerBytes,zipped.Length);

					// copy new bytes to end of array
					Array.Copy(zipped,0,headerBytes,headerBytes.Length - zipped.Length,zipped.Length);

					messageBytes = headerBytes;
					return messageBytes;
				}

				if(ok)
				{
					// The body is one chunk: "00000009\r\n" + "80820024\n" + "\r\n0\r\n\r\n" for
					// the fixed code string.
					if(chunked)
					{
						messageBytes=Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nDate: Thu, 01 Jan 1970 04:36:49 GMT\r\n"+WiRNSMain.XUserAgent+"" + IPhdr + "Server: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\nTransfer-Encoding: chunked\r\n" + UAhdr + "Connection: close\r\nExpires: Thu, 01 Jan 1970 04:36:49 GMT\r\nLast-Modified: Thu, 01 Jan 1970 04:36:49 GMT\r\nCache-Control: no-cache\r\nPragma: no-cache\r\n\r\n" + content + response + trailer);
						return messageBytes;
					}
				}

				if(ok && !chunked)
				{
					messageBytes=Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nDate: Thu, 01 Jan 1970 04:36:49 GMT\r\nServer: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\nTransfer-Encoding: chunked\r\n" + UAhdr + "Connection: close\r\nExpires: Thu, 01 Jan 1970 04:36:49 GMT\r\nLast-Modified: Thu, 01 Jan 1970 04:36:49 GMT\r\nCache-Control: no-cache\r\nPragma: no-cache\r\n\r\n" + content + response + trailer);
					return messageBytes;
				}

				// Content-Length counts string characters, which equals the byte count only when
				// Encoding.Default writes one byte per character.
				if(!http11)
				{
					messageBytes=Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nDate: Thu, 01 Jan 1970 04:36:49 GMT\r\nServer: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\nContent-Length: " + response.Length + "\r\n" + UAhdr + "Connection: close\r\nExpires: Thu, 01 Jan 1970 04:36:49 GMT\r\nLast-Modified: Thu, 01 Jan 1970 04:36:49 GMT\r\nCache-Control: no-cache\r\nPragma: no-cache\r\n\r\n" + response);
					return messageBytes;
				}

				messageBytes=Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\n"+WiRNSMain.XUserAgent+"Cache-control: no-cache, no-store\r\nPragma: no-cache\r\nExpires: 0\r\nContent-Length: " + response.Length + "\r\n" + UAhdr + "Last-Modified: " + r2 + "\r\nConnection: close\r\n\r\n"  + response);

				return messageBytes;
			}
			catch(Exception ex)
			{
				// The whole request text is logged next to the stack trace before the 500 reply.
				WiRNSMain.DebugLogger.Log("EX: " + ex.Message + "\n" + ex.StackTrace);
				WiRNSMain.DebugLogger.Log("URI: " + message);
				messageBytes=Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
				return messageBytes;
			}
		}

		/// <summary>
		/// Relays one chunk of a file from another unit to the client socket, rewrapping it with
		/// this host's chunk markers and HTTP framing. Returns Offset plus the payload bytes
		/// relayed, and closes the socket itself.
		/// </summary>
		private long GetIVSFile(string requestUri, long Offset, long fileSize, Socket l_handler, bool http11)
		{
			Process currentProcess = Process.GetCurrentProcess();
			ProcessPriorityClass currentPriority = currentProcess.PriorityClass;

			// On platforms other than Win32NT the whole process runs at Idle priority during the
			// relay and is restored before returning.
			if(!WiRNSMain.isWin32NT)
				currentProcess.PriorityClass = ProcessPriorityClass.Idle;

			bool eof=false;

			// An offset past the known size skips reading and sends only the start marker, so a
			// fileSize of 0 with any positive offset takes this path.
			if(Offset > fileSize)
				eof = true;

			long bytesServed=0;

			byte[] firstBytes = new byte[0];
			byte[] headerBytes = new byte[0];
			HttpWebResponse httpWebResponse = null;

			try
			{
				HttpWebRequest req = (HttpWebRequest) WebRequest.Create(requestUri);
	
				if(!http11)
					req.ProtocolVersion = HttpVersion.Version10;

				// Only Accept-Encoding is sent; the name checks route headers that HttpWebRequest
				// refuses in its Headers collection to the matching properties, and Host and Range
				// are never copied.
				string[] headers = { "Accept-Encoding: text/plain" };
				foreach(string s in headers)
				{
					int i = s.IndexOf(":");
					if(i > 0)
					{
						string name = s.Substring(0,i).Trim();
						string val = s.Substring(i+1).Trim();
						if(name == "Accept")
							req.Accept = val;
						else if(name == "Connection")
							req.Connection = val;
						else if(name == "Content-Length")
							req.ContentLength = long.Parse(val);
						else if(name == "Content-Type")
							req.ContentType = val;
						else if(name == "Expect")
							req.Expect = val;
						else if(name == "If-Modified-Since")
							req.IfModifiedSince = Convert.ToDateTime(val);
						else if(name == "Referer")
							req.Referer = val;
						else if(name == "Transfer-Encoding")
							req.TransferEncoding = val;
						else if(name == "User-Agent")
							req.UserAgent = val;
						else if(name != "Host" && name != "Range")
							req.Headers.Add(s);
					}
				}


				// Get the response.
				httpWebResponse = (HttpWebResponse) req.GetResponse();
				Stream responseStream = httpWebResponse.GetResponseStream();
	
				// connect is 43 bytes and disconnect 28 bytes; their lengths are subtracted from
				// or added to the chunk lengths below.
				byte[] connect = Encoding.Default.GetBytes("#####REPLAY_CHUNK_START#####4194304#####0\r\n");
				byte[] disconnect = Encoding.Default.GetBytes("#####REPLAY_CHUNK_END#####\r\n");
				byte[] trailer = Encoding.Default.GetBytes("\r\n0\r\n\r\n");
				byte[] clrf = Encoding.Default.GetBytes("\r\n");
				byte[] headers11 = Encoding.Default.GetBytes(WiRNSMain.HTTP11Header);
				if(!http11)
					headers11 = Encoding.Default.GetBytes(WiRNSMain.HTTP10Header);
				byte[] hexLength = new byte[0];

				bool eos=false;
				bool first=true;
				bool hasEnd=false;
				// A single call relays at most 4194304 payload bytes, matching the size written in
				// the start marker.
				long maxChunk=4194304;
				long usedLen=0;

				// this ought to cause the response overhead to be included in the execution window
				DateTime byteWindowDateTime=DateTime.Now;

				// The first read is 32467 bytes and later reads are 32756 bytes; each read becomes
				// one HTTP chunk.
				byte[] cache1 = new byte[32467];
				byte[] cache2 = new byte[0];

				headerBytes = new byte[headers11.Length];
				Array.Copy(headers11,headerBytes,headers11.Length);

				l_handler.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.SendTimeout,30000);

				if(!eof)
				{
					
					while(true)
					{
						long readSize=32467;
						if(!first)
							readSize = 32756;
						cache1 = new byte[readSize];

						cache2 = new byte[0];

						// read data, adjusting did we are at end of current chunk
						int cacheLen = responseStream.Read(cache1,0,cache1.Length);

						// The remote stream ending stops the loop; any buffered data is then
						// finished by the tail code after the loop.
						if(cacheLen <= 0)
							break;

						bytesServed+=cacheLen;
						usedLen += cacheLen;

						// eos marks that this read reaches the known file end or the per-call
						// limit, which decides whether an end marker is sent.
						if(bytesServed + Offset >= fileSize || bytesServed >= maxChunk)
							eos=true;

						byte[] capCache = new byte[0];

						// The first chunk starts with this host's start marker after the HTTP
						// headers; later chunks start with the CRLF that closes the previous
						// chunk.
						if(first && http11)
						{
							cache2 = new byte[connect.Length];
							Array.Copy(connect,cache2,connect.Length);
						}
						else if(http11)
						{
							headerBytes = new byte[clrf.Length];
							Array.Copy(clrf,headerBytes,clrf.Length);
						}


						if(first)
						{
							if(http11)
							{
								string tmpstr;
								tmpstr = Encoding.Default.GetString(cache1);
								// If the remote already sent its own start marker, its length is
								// removed from the counts and the first connect.Length bytes are
								// dropped. This expects the marker at the very start of the read.
								if(tmpstr.IndexOf("#####REPLAY_CHUNK_START#####4194304#####0") >= 0)
								{
									cacheLen -= connect.Length;
									bytesServed -= connect.Length;

									capCache = new byte[cacheLen];
									Array.Copy(cache1,connect.Length,capCache,capCache.Length-cacheLen,cacheLen);
									cache1 = new byte[cacheLen];
									Array.Copy(capCache,cache1,cacheLen);
								}
								tmpstr = Encoding.Default.GetString(cache1);
								// A remote end marker is removed by cutting disconnect.Length
								// bytes from the end of the read, which expects the marker to be
								// the last data read.
								if(tmpstr.IndexOf("#####REPLAY_CHUNK_END#####") >= 0)
								{
									cacheLen -= disconnect.Length;
									bytesServed -= disconnect.Length;
									
									capCache = new byte[cacheLen];
									Array.Copy(cache1,capCache,cacheLen);
									cache1 = new byte[cacheLen];
									Array.Copy(capCache,cache1,cacheLen);
								}
							}
						}

						if(eos)
						{
							if(http11)
							{
								string tmpstr;
								tmpstr = Encoding.Default.GetString(cache1);
								if(tmpstr.IndexOf("#####REPLAY_CHUNK_END#####") >= 0)
								{
									cacheLen -= disconnect.Length;
									bytesServed -= disconnect.Length;

									capCache = new byte[cacheLen];
									Array.Copy(cache1,capCache,cacheLen);
									cache1 = new byte[cacheLen];
									Array.Copy(capCache,cache1,cacheLen);
								}	
							}
						}

						// The chunk data is the optional start marker plus the payload; its length
						// in lowercase eight-digit hex forms the chunk-size line.
						cache2 = GrowArray(cache2,cacheLen);
						Array.Copy(cache1,0,cache2,cache2.Length-cacheLen,cacheLen);

						if(http11)
						{
							long totLen=cache2.Length;
							if(hasEnd)
								totLen+=disconnect.Length;
							hexLength = Encoding.Default.GetBytes(getPaddedHex(totLen).ToLower() + "\r\n");

							headerBytes = GrowArray(headerBytes,hexLength.Length);
							Array.Copy(hexLength,0,headerBytes,headerBytes.Length-hexLength.Length,hexLength.Length);
						}

						headerBytes = GrowArray(headerBytes,cache2.Length);
						Array.Copy(cache2,0,headerBytes,headerBytes.Length-cache2.Length,cache2.Length);

						first = false;

						//throttle						
						byteWindowDateTime=enforceIVSRate(usedLen,byteWindowDateTime);
						usedLen=0;

						// Reaching 4 MiB stops before sending, so the last chunk goes out together
						// with the end marker and trailer below.
						if(bytesServed >= maxChunk)
							break;

						l_handler.Send(headerBytes,headerBytes.Length,SocketFlags.None);
						headerBytes = new byte[0];
					}
				}
				
				if(eof)
				{
					headerBytes = new byte[headers11.Length];

					Array.Copy(headers11,headerBytes,headers11.Length);

					if(http11)
					{
						hexLength = Encoding.Default.GetBytes(getPaddedHex(connect.Length).ToLower() + "\r\n");

						headerBytes = GrowArray(headerBytes,hexLength.Length);
						Array.Copy(hexLength,0,headerBytes,headerBytes.Length-hexLength.Length,hexLength.Length);
					}

					headerBytes = GrowArray(headerBytes,connect.Length);
					Array.Copy(connect,0,headerBytes,headerBytes.Length-connect.Length,connect.Length);

					if(http11)
					{
						headerBytes = GrowArray(headerBytes,trailer.Length);
						Array.Copy(trailer,0,headerBytes,headerBytes.Length-trailer.Length,trailer.Length);
					}
				}
				else if(!hasEnd)
				{
					// Closes the pending chunk with CRLF, then adds a chunk holding only the end
					// marker ("0000001c" for its 28 bytes) when eos was reached, or an empty
					// length line otherwise, then the terminating chunk.
					cache1 = new byte[0];

					if(eos)
					{
						if(http11)
						{
							cache1 = new byte[disconnect.Length];
							Array.Copy(disconnect,cache1,disconnect.Length);
						}
					}

					if(http11)
					{
						hexLength = Encoding.Default.GetBytes("\r\n" + getPaddedHex(cache1.Length).ToLower() + "\r\n");

						headerBytes = GrowArray(headerBytes,hexLength.Length);
						Array.Copy(hexLength,0,headerBytes,headerBytes.Length-hexLength.Length,hexLength.Length);
					}

					headerBytes = GrowArray(headerBytes,cache1.Length);
					Array.Copy(cache1,0,headerBytes,headerBytes.Length-cache1.Length,cache1.Length);

					if(http11)
					{
						headerBytes = GrowArray(headerBytes,trailer.Length);
						Array.Copy(trailer,0,headerBytes,headerBytes.Length-trailer.Length,trailer.Length);
					}
				}
				else
				{
					// Here the end marker is appended straight after the data, because its length
					// was already counted in totLen.
					if(eos)
					{
						if(http11)
						{
							headerBytes = GrowArray(headerBytes,disconnect.Length);
							Array.Copy(disconnect,0,headerBytes,headerBytes.Length-disconnect.Length,disconnect.Length);
						}

					}

					if(http11)
					{
						headerBytes = GrowArray(headerBytes,trailer.Length);
						Array.Copy(trailer,0,headerBytes,headerBytes.Length-trailer.Length,trailer.Length);
					}
				}

				// The socket is shut down and closed here, which is why HandleMessage returns
				// "DO_NOT_SEND" afterwards.
				l_handler.Send(headerBytes,headerBytes.Length,SocketFlags.None);

				l_handler.Shutdown(SocketShutdown.Both);
				l_handler.Close();

				responseStream.Close();
				responseStream.Dispose();
			}
			catch(WebException)
			{ }
			catch(System.Net.Sockets.SocketException)
			{ }
			catch(Exception ex)
			{
				// Web and socket errors are dropped silently; other errors log the request and
				// offsets. In every case bytesServed still counts what was read.
				WiRNSMain.DebugLogger.Log("GetIVSFile(): requestUri: " + requestUri + " Offset: " + Offset + " fileSize: " + fileSize);
				WiRNSMain.DebugLogger.Log("GetIVSFile(): " + ex);
			}
			finally
			{
				if(httpWebResponse != null)
					httpWebResponse.Close();
			}
		
			if(!WiRNSMain.isWin32NT)
				currentProcess.PriorityClass = currentPriority;

			firstBytes = new byte[0];
			headerBytes = new byte[0];

			// E.g. a start of 8388608 with a full 4194304 bytes relayed returns 12582912, which
			// becomes the record's newMPGBytes.
			return (Offset + bytesServed);
		}

		/// <summary>
		/// Looks up the size of "/Video/" + showID + suffix on replayIP and streams with it; on an
		/// exception the log entry is written and Offset is returned unchanged.
		/// </summary>
		private long SendIVSChunkFile(string name, long Offset, Socket l_handler, 
						int chunkSize, bool http11, string replayIP, string showID, string suffix)
		{
			long retval = Offset;
			long fileSize = FileStuff.GetFileSize("/Video/" + showID + suffix,replayIP);

			try
			{
				retval = SendIVSChunkFile(name,Offset,l_handler,chunkSize,http11,fileSize);
			}
			catch(Exception ex)
			{
				WiRNSMain.DebugLogger.Log("IVS SendIVSChunkFile1: " + ex);
			}

			return retval;
		}

		/// <summary>
		/// Streams one chunk of a local file to the socket in the same marker and chunked format as
		/// GetIVSFile, then closes the socket. Returns Offset plus the bytes read, or fileSize when
		/// the offset was at or past the end.
		/// </summary>
		private long SendIVSChunkFile(string name, long Offset, Socket l_handler, 
										int chunkSize, bool http11, long fileSize)
		{
			byte[] firstBytes = new byte[0];
			byte[] headerBytes = new byte[0];
			byte[] hexLength = new byte[0];
			bool eos=false;
			long packetBytes=0;
		
			bool first=true;
			bool lastChunk=false;

			name = name.Replace("\"","");

			string filePath="";
			string showid="";
			string extention="";
			string realPath="";
			
			bool tmpcopy = false;

			// A name containing "tmpIVS" is used directly only if IsTempIVSFile accepts it; such a
			// file is deleted after sending. Otherwise realPath stays empty and the not-found
			// reply is sent.
			if(name.IndexOf("tmpIVS") >= 0)
			{
				if(IsTempIVSFile(name))
				{
					realPath = name;
					extention = name.Substring(name.Length-3,3);
					tmpcopy=true;
				}
			}
			else
			{
				// Other names drop their first 11 characters and their last four to get the show
				// id, and keep the last three as the extension. GetRealFileName maps the show id
				// to a base path, e.g. show "1234" with extension "ndx".
				filePath = name.Remove(0,11);
				showid = filePath.Remove(filePath.Length - 4,4);
				
				string filename = name.Substring(11,name.Length-4-10);

				extention = name.Substring(name.Length-3,3);
				realPath = WiRNSMain.GetRealFileName(showid) + "." + extention;

				// A missing file leads to the "2001 File Not Found" reply below instead of an
				// exception.
				if(!File.Exists(realPath)) realPath="";
			}

			if(realPath != "")
			{
				byte[] connect = Encoding.Default.GetBytes("#####REPLAY_CHUNK_START#####4194304#####0\r\n");
				byte[] disconnect = Encoding.Default.GetBytes("#####REPLAY_CHUNK_END#####\r\n");
				byte[] trailer = Encoding.Default.GetBytes("\r\n0\r\n\r\n");
				byte[] clrf = Encoding.Default.GetBytes("\r\n");
				byte[] headers11 = Encoding.Default.GetBytes(WiRNSMain.HTTP11Header);
				if(!http11)
					headers11 = Encoding.Default.GetBytes(WiRNSMain.HTTP10Header);


				// this ought to cause the response overhead to be included in the execution window
				DateTime byteWindowDateTime=DateTime.Now;

				long byteCount=0;

				FileStream reader = new FileStream(realPath,FileMode.Open,FileAccess.Read);
				try
				{
					// For temp copies fileSize keeps the passed value and the stream is not
					// positioned, so reading starts at byte 0.
					if(fileSize == 0 && !tmpcopy)
						fileSize = reader.Length;

					if(Offset < fileSize && !tmpcopy)
					{
						reader.Position = Offset;
					}

					byte[] buf = new byte[32467];

					firstBytes = new byte[headers11.Length];
					Array.Copy(headers11,firstBytes,headers11.Length);

					l_handler.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.SendTimeout,30000);


					if(Offset < fileSize)
					{
						while(true)
						{
							// With HTTP/1.1 the first read is 32467 - 43 = 32424 bytes, so marker
							// plus data make 32467, and later reads are 32756 bytes. With HTTP/1.0
							// one read of up to chunkSize is done. Every read is capped at what is
							// left of chunkSize.
							long readSize=chunkSize;

							if(!first && http11 != false)
								readSize = 32756;
							else if (http11 != false)
								readSize = 32467 - connect.Length;

							if(readSize > chunkSize - packetBytes)
								readSize = chunkSize - packetBytes;

							buf = new byte[readSize];

							headerBytes = new byte[0];

							// read data, adjusting did we are at end of current chunk
							int cacheSize=buf.Length;
							int markerLen=connect.Length+disconnect.Length;

							int readLen = reader.Read(buf,0,cacheSize);
							packetBytes+=readLen;
							byteCount+=readLen;


							// eos is set once Offset plus the bytes read reach the file size; it
							// is forced true after the loop in any case.
							if(packetBytes + Offset >= fileSize)
								eos=true;

							if(readLen <= 0)
								break;

							// A read shorter than the buffer minus both marker lengths (71 bytes)
							// is treated as the last one. E.g. 32000 bytes read into a 32756-byte
							// buffer is below 32685, so it is the last.
							if(readLen < buf.Length - markerLen)
								lastChunk=true;

							// The first chunk carries the start marker; each later chunk begins
							// with the CRLF that closes the chunk sent before it.
							if(first)
							{
								headerBytes = GrowArray(headerBytes,connect.Length);
								Array.Copy(connect,headerBytes,connect.Length);
							}
							else
							{
								firstBytes = new byte[clrf.Length];
								Array.Copy(clrf,firstBytes,clrf.Length);
							}

							headerBytes = GrowArray(headerBytes,readLen);
							Array.Copy(buf,0,headerBytes,headerBytes.Length-readLen,readLen);

							// On the last chunk the length includes the 28-byte end marker
							// appended after the loop. E.g. the first chunk is 43 + 32424 = 32467
							// bytes, written as "00007ed3".
							long encLen=headerBytes.Length;
							if (lastChunk)
								encLen += disconnect.Length;
							if(http11)
							{
								hexLength = Encoding.Default.GetBytes(getPaddedHex(encLen).ToLower() + "\r\n");
								firstBytes = GrowArray(firstBytes,hexLength.Length);
								Array.Copy(hexLength,0,firstBytes,firstBytes.Length-hexLength.Length,hexLength.Length);
							}

							firstBytes = GrowArray(firstBytes,headerBytes.Length);
							Array.Copy(headerBytes,0,firstBytes,firstBytes.Length-headerBytes.Length,headerBytes.Length);

							first = false;

							// Hitting chunkSize leaves this chunk unsent; it goes out with the
							// tail below.
							if(packetBytes >= chunkSize)
								break;

							byteWindowDateTime=enforceIVSRate(byteCount,byteWindowDateTime);
							byteCount=0;

							// HTTP/1.0 always stops after one read, so the whole body is sent in
							// one piece after the loop.
							if(lastChunk || !http11)
								break;

							l_handler.Send(firstBytes,firstBytes.Length,SocketFlags.None);
						}

					}

					reader.Flush();
					reader.Close();
					reader.Dispose();
					reader = null;

					// Forcing eos makes both tail branches below always append the end marker.
					eos=true;

					// assume we got to the clip offset
					if(Offset >= fileSize)
					{
						// At or past the end, the reply is only the HTTP header and a chunk
						// holding the start marker. Offset is set to fileSize so the return value
						// is the file size.
						firstBytes = new byte[headers11.Length];
						Array.Copy(headers11,firstBytes,headers11.Length);

						if(http11)
						{
							hexLength = Encoding.Default.GetBytes(getPaddedHex(connect.Length).ToLower() + "\r\n");

							firstBytes = GrowArray(firstBytes,hexLength.Length);
							Array.Copy(hexLength,0,firstBytes,firstBytes.Length-hexLength.Length,hexLength.Length);
						}

						firstBytes = GrowArray(firstBytes,connect.Length);
						Array.Copy(connect,0,firstBytes,firstBytes.Length-connect.Length,connect.Length);

						if(http11)
						{
							firstBytes = GrowArray(firstBytes,trailer.Length);
							Array.Copy(trailer,0,firstBytes,firstBytes.Length-trailer.Length,trailer.Length);
						}
						Offset = fileSize;
					}
					else if(!lastChunk)
					{
						// When the loop stopped at chunkSize, the data chunk in firstBytes is
						// closed with CRLF and followed by a separate 28-byte chunk ("0000001c")
						// holding only the end marker, then the terminating chunk.
						headerBytes = new byte[0];

						if(eos)
						{
							headerBytes = new byte[disconnect.Length];
							Array.Copy(disconnect,headerBytes,disconnect.Length);
						}
						if(http11)
						{
							hexLength = Encoding.Default.GetBytes("\r\n" + getPaddedHex(headerBytes.Length).ToLower() + "\r\n");

							firstBytes = GrowArray(firstBytes,hexLength.Length);
							Array.Copy(hexLength,0,firstBytes,firstBytes.Length-hexLength.Length,hexLength.Length);
						}

						firstBytes = GrowArray(firstBytes,headerBytes.Length);
						Array.Copy(headerBytes,0,firstBytes,firstBytes.Length-headerBytes.Length,headerBytes.Length);

						if(http11)
						{
							firstBytes = GrowArray(firstBytes,trailer.Length);
							Array.Copy(trailer,0,firstBytes,firstBytes.Length-trailer.Length,trailer.Length);
						}
					}
					else
					{
						// The end marker's length was already counted in the last chunk's size
						// line, so it is appended right after the data.
						if(eos)
						{
							firstBytes = GrowArray(firstBytes,disconnect.Length);
							Array.Copy(disconnect,0,firstBytes,firstBytes.Length-disconnect.Length,disconnect.Length);
						}

						if(http11)
						{
							firstBytes = GrowArray(firstBytes,trailer.Length);
							Array.Copy(trailer,0,firstBytes,firstBytes.Length-trailer.Length,trailer.Length);
						}
					}

					l_handler.Send(firstBytes,firstBytes.Length,SocketFlags.None);

					l_handler.Shutdown(SocketShutdown.Both);
					l_handler.Close();
				}
				catch(SocketException)
				{
					// A socket failure closes the file quietly; reader is null here if the failure
					// came after the normal close.
					if(reader != null)
					{
						reader.Flush();
						reader.Close();
						reader.Dispose();
					}
				}
				catch(Exception ex)
				{
					WiRNSMain.DebugLogger.Log("IVS SendIVSChunkFile2: " + ex.Message);
					if(reader != null)
					{
						reader.Flush();
						reader.Close();
						reader.Dispose();
					}
				}
				// WiRNSMain.CheckFileInUse is called on the temp copy before it is deleted,
				// whether or not the send succeeded.
				if(tmpcopy)
				{
					WiRNSMain.CheckFileInUse(name);
					File.Delete(name);
				}
			}
			else
			{
				firstBytes=Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nDate: Sat, 03 Jan 1970 07:25:36 GMT\r\nServer: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\nConnection: close\r\nContent-Type: text/plain\r\nExpires: Sat, 03 Jan 1970 07:25:36 GMT\r\nLast-Modified: Sat, 03 Jan 1970 07:25:36 GMT\r\nCache-Control: no-cache\r\nPragma: no-cache\r\n\r\n2001 File Not Found");

				try
				{
					l_handler.Send(firstBytes,firstBytes.Length,SocketFlags.None);

					l_handler.Shutdown(SocketShutdown.Both);
					l_handler.Close();
				}
				catch(Exception ex)
				{
					WiRNSMain.DebugLogger.Log("IVS Send File error: " + ex);
				}
			}

			headerBytes = new byte[0];
			firstBytes = new byte[0];

			// E.g. Offset 0 with a full 4194304-byte chunk read returns 4194304.
			return (Offset+packetBytes);
		}


		/// <summary>
		/// Sends the raw request to requestHost with the same method, target and most headers.
		/// Returns the response body, prefixed with a status line and headers when returnHeaders is
		/// set. Error statuses are relayed rather than thrown.
		/// </summary>
		private byte[] ProxyIVSRequest(string message, byte[] content, bool returnHeaders, string requestHost, bool http11)
		{
			//Extract Headers from HTTP Request
			//Parse for Host, User-Agent, Referer, Accept, Connection, Content-Type, Accept-Encoding
			string[] msgLines = message.Split('\n');

			System.Net.WebHeaderCollection requestHeaders = new System.Net.WebHeaderCollection();

			// Header lines run until the first line that is exactly "\r", the blank line of a CRLF
			// request. Lines with no colon, or with a colon first, are skipped.
			for (int i = 1; i < msgLines.Length;++i)
			{
				if(msgLines[i].Equals("\r"))
					break;

				if(msgLines[i].IndexOf(":") <= 0)
				{
					continue;
				}

				string name = msgLines[i].Substring(0,msgLines[i].IndexOf(":"));
				string value;
				

				value = msgLines[i].Substring(msgLines[i].IndexOf(":")+2,msgLines[i].Length-msgLines[i].IndexOf(":")-3);

				value = value.Replace("\0","");
		
				try
				{
					requestHeaders.Add(name,value);

				}
				catch(Exception )
				{
					WiRNSMain.WiRNSLogger.Log("Error proxying header: " + name + ":" + value);
				}
			}

			string requestUri = message.Substring(message.IndexOf(" ")+1,message.IndexOf(" ",message.IndexOf(" ")+1) - 1 - message.IndexOf(" "));

			if(requestUri.IndexOf("http://") < 0)
				requestUri = "http://" + requestHost + requestUri;


			//Create proxy request
			HttpWebRequest req = (HttpWebRequest) WebRequest.Create(requestUri);
	
			if(!http11)
				req.ProtocolVersion = HttpVersion.Version10;

			req.Method = message.Substring(0,message.IndexOf(" "));

			// These headers are set through properties or dropped because HttpWebRequest does not
			// allow them in its Headers collection.
			req.Accept = requestHeaders.Get("Accept");
			req.Referer = requestHeaders.Get("Referer");
			req.UserAgent = requestHeaders.Get("User-Agent");
			req.ContentType = requestHeaders.Get("Content-Type");

			requestHeaders.Remove("Host");
			requestHeaders.Remove("Content-Type");
			requestHeaders.Remove("Content-Length");
			requestHeaders.Remove("Accept");
			requestHeaders.Remove("Accept-Encoding");
			requestHeaders.Remove("User-Agent");
			requestHeaders.Remove("Referer");
			requestHeaders.Remove("Proxy-Connection");
			requestHeaders.Remove("If-Modified-Since");
			requestHeaders.Remove("TE");
			requestHeaders.Remove("Connection");

			try
			{
				// A rejected header set is logged header by header and rethrown as a plain
				// exception, which HandleMessage turns into the 500 reply.
				req.Headers = requestHeaders;
			}
			catch(Exception)
			{
				//This will generate an InvalidOperationException in Server GC
				//Looks like a bug in the .NET HttpWebRequest implementation
				WiRNSMain.DebugLogger.Log("DEBUG: URI:" + requestUri);
				WiRNSMain.DebugLogger.Log("DEBUG: HeaderException (dump to follow):");
				for(int i=0;i<requestHeaders.Count;++i)
				{
					WiRNSMain.DebugLogger.Log("DEBUG: " + requestHeaders.GetKey(i) + ":" + requestHeaders.Get(i));
				}
				throw new Exception("WiRNSProxyHeaderException");
			}

			//Write new content and headers to HttpWebResponse content stream
			//content is passed in param
			if(getContentLength(message)>0 && gotContent(getContentLength(message),message))
			{
				// A body in the message text is sent only when exactly Content-Length characters
				// follow the blank line; otherwise content is used if its length matches; with
				// neither, no body is sent.
				req.ContentLength  = getContentLength(message);

				Stream stream = req.GetRequestStream();
				stream.Write(Encoding.ASCII.GetBytes(message.Substring(message.IndexOf("\r\n\r\n") + 4)),0,getContentLength(message));
				stream.Close();
			}
			else if(getContentLength(message)>0 && content != null && content.Length == getContentLength(message))
			{
				req.ContentLength = content.Length;

				Stream stream = req.GetRequestStream();
				stream.Write(content,0,content.Length);
				stream.Close();
			}
			
			//Write HttpWebResponse to byte array
			HttpWebResponse res;
			try
			{
				res = (HttpWebResponse) req.GetResponse();
			}
			catch(WebException e)
			{
				// A WebException carrying an error reply, e.g. 404, is read like a normal response
				// so its status and body are relayed.
				res = (HttpWebResponse)e.Response;
			}

			WebHeaderCollection responseHeaders = res.Headers;
				
			//Get remote response content (after headers) to byte array
			byte[] bytes = new byte[0];
			// Produces e.g. "HTTP/1.1 200 OK\r\n", then every response header with "Connection:
			// close" added after the first, then the blank line.
			if(returnHeaders)
			{
				bytes = Encoding.ASCII.GetBytes(string.Format("HTTP/{0}.{1} {2} {3}\r\n", res.ProtocolVersion.Major, res.ProtocolVersion.Minor, (int) res.StatusCode, res.StatusDescription));

				for(int i=0;i<responseHeaders.Count;++i)
				{
					string header = string.Format("{0}: {1}\r\n", responseHeaders.GetKey(i), responseHeaders.Get(i));
			
					// Appending "Connection: close" after the first header means it is always
					// present in relayed replies.
					if (i == 0)
						header+= "Connection: close\r\n";
			
					bytes = GrowArray(bytes,header.Length);
					Array.Copy(Encoding.ASCII.GetBytes(header),0,bytes,bytes.Length-header.Length,header.Length);

				}
				
				bytes = GrowArray(bytes,2);
				Array.Copy(Encoding.ASCII.GetBytes("\r\n"),0,bytes,bytes.Length-2,2);

				//CRLF signifys END of HTTP Headers

			}

			// With a known length the body is read raw into recvBytes, and each read's bytes are
			// appended to the output.
			if(res.ContentLength > 0)
			{
				Stream recvStream = res.GetResponseStream();

				byte[] recvBytes = new byte[res.ContentLength];

				int readBytes = 0;
				int recvd = 0;
				while(readBytes != res.ContentLength)
				{
					recvd = recvStream.Read(recvBytes,0,(int)res.ContentLength);
					readBytes = readBytes + recvd;

					bytes = GrowArray(bytes,recvd);
					Array.Copy(recvBytes,0,bytes,bytes.Length - recvd,recvd);
				}				
			}
			else
			{
				// Without a length the body is read as text and ASCII-encoded, so characters
				// outside ASCII are not kept as-is.
				StreamReader recvStream = new StreamReader(res.GetResponseStream());

				string recvd = recvStream.ReadToEnd();

				bytes = GrowArray(bytes,recvd.Length);
				Array.Copy(Encoding.ASCII.GetBytes(recvd),0,bytes,bytes.Length - recvd.Length,recvd.Length);
			}
			res.Close();

			return bytes;
		}

		//throttle
		private DateTime enforceIVSRate(long byteCount, DateTime byteWindowDateTime)
		{
			// Paces sends: sleeps so that byteCount bytes take at least the time the
			// IVSThrottleRate registry value allows, then returns the start of the next window. A
			// rate of 0 or none set means no pause.
			TimeSpan ivswait = TimeSpan.FromTicks(1000000);

			RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
			long IVSThrottleRate = 0;
			IVSThrottleRate=Convert.ToInt64(rk.GetValue("IVSThrottleRate","0"));

			// Target time in ticks is 1e7 × byteCount / rate. E.g. 32467 bytes at 1000000 bytes/s
			// gives 324670 ticks (32.5 ms); if 10 ms have passed, it sleeps about 22.5 ms plus the
			// fixed 15 ms. A byteCount of 0 gives a target of 0, so only the 15 ms pause applies.
			if(IVSThrottleRate > 0)
			{
				// calc wait time to match contracted throughput (bytes/bitrate_bytesec = secs, *1e7 = tickSpan)
				double tickSpan = 10000000.0 / ((double)IVSThrottleRate / (double)byteCount);

				// time execution
				DateTime endTime=DateTime.Now;
				TimeSpan exeTime = endTime.Subtract(byteWindowDateTime);
				if(exeTime.Ticks == 0) exeTime = TimeSpan.FromTicks(1);

				// calc wait time
				ivswait = TimeSpan.FromTicks((long)(tickSpan - exeTime.Ticks));

				try
				{
					if (ivswait.Ticks>0)
					{
						Thread.Sleep(ivswait);
					}
				}
				catch(Exception)
				{
				}

				// wait another 15ms to not overly load processor
				Thread.Sleep(TimeSpan.FromTicks(150000));
			}

			// The returned time becomes byteWindowDateTime for the next call, so the time spent
			// sending counts toward the next window.
			return DateTime.Now;
		}

		/// <summary>
		/// Returns the value of the first line that starts exactly with "Content-Length:",
		/// case-sensitive, e.g. "Content-Length: 120" gives 120. It returns 0 when the header is
		/// missing or sits at position 0, and throws on a non-numeric value.
		/// </summary>
		protected int getContentLength(string message)
		{
			if(message.IndexOf("Content-Length:")>0)
			{
				StringReader r= new StringReader(message);
				String line = r.ReadLine();
				while(line!=null && !line.StartsWith("Content-Length:"))
				{
					line = r.ReadLine();
				}
				if(line==null)
				{
					WiRNSMain.WiRNSLogger.Log("Missing Content Length!");
					return 0;
				}
			
				int contentLength= Int32.Parse(line.Substring(15, line.Length - 15).Trim());
				
				return contentLength;
			}
			return 0;
		}

		/// <summary>
		/// True only when the text after the first blank line is exactly contentLength characters.
		/// E.g. a body starting at index 204 in a 324-character message matches a length of 120.
		/// </summary>
		protected bool gotContent(int contentLength, string message)
		{
			if(message.IndexOf("\r\n\r\n") > 0)
			{
				int start= message.IndexOf("\r\n\r\n") + 4;
				if(message.Length-contentLength == start)
					return true;
				else 
					return false;
			}
			else 
				return false;
		}

		/// <summary>
		/// The old bytes keep their positions and the new tail is zero-filled; every caller copies
		/// its new bytes into that tail.
		/// </summary>
		protected byte[] GrowArray(byte[] array, int size)
		{
			byte[] newArray = new byte[array.Length + size];
			Array.Copy(array, newArray, array.Length);
			return newArray;
		}

		private static string getPaddedHex(int l)
		{
			return getPaddedHex((long)l);
		}

		/// <summary>
		/// Uppercase hex padded to at least eight digits, e.g. 9 gives "00000009" and 32467 gives
		/// "00007ED3". Longer values are not cut, and chunk callers lowercase the result.
		/// </summary>
		private static string getPaddedHex(long l)
		{
			string s= l.ToString("X");
			for(int i=8-s.Length; i>0; i--)
				s="0" + s;
			return s;
		}

		/// <summary>
		/// Accepts a name only if its full path's directory equals the full aPath directory,
		/// compared ordinally without trailing separators, and its file name starts with "tmpIVS".
		/// Relative names resolve against the current directory, and any path error gives false.
		/// </summary>
		private static bool IsTempIVSFile(string name)
		{
			try
			{
				string baseDir = Path.GetFullPath(WiRNSMain.aPath + WiRNSMain.sep).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				string fullName = Path.GetFullPath(name);
				string dir = Path.GetDirectoryName(fullName);
				if(dir == null)
					return false;
				dir = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				return string.Equals(dir, baseDir, StringComparison.Ordinal) && Path.GetFileName(fullName).StartsWith("tmpIVS", StringComparison.Ordinal);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Doubles single quotes for use inside quoted SQL literals, e.g. "O'Brien" becomes
		/// "O''Brien"; null is returned as null.
		/// </summary>
		private static string escapeSqlString(string value)
		{
			if(value == null)
				return value;
			return value.Replace("'","''");
		}

		/// <summary>
		/// Does nothing without a real replay or while the previous control thread is still alive;
		/// otherwise it waits 2 s before starting a new one.
		/// </summary>
		public static void StartReceiveControlThread()
		{
			if(WiRNSMain.HaveRealReplay)
			{
				if(WiRNSMain.receiveControlThread != null)
				{
					if(WiRNSMain.receiveControlThread.IsAlive)
						return;
				}

				WiRNSMain.receiveControlThread = new Thread(new ThreadStart(ReceiveControlThread));
				Thread.Sleep(2000);
				WiRNSMain.receiveControlThread.Start();
			}
		}
	
		/// <summary>
		/// Runs while receives remain, checking at once and then every 60 s. It counts running
		/// entries, starts workers for unclaimed entries up to MaxReceives, and removes cancelled
		/// ones. It ends after a pass finds nothing running or started.
		/// </summary>
		private static void ReceiveControlThread()
		{
			bool firstTime = true;

			int activeReceives = WiRNSMain.currentReceives.Count;

			while(activeReceives > 0)
			{
				// The first pass runs immediately so newly queued shows start without a minute's
				// delay.
				if(!firstTime)
					Thread.Sleep(60000);
				firstTime=false;
				activeReceives = 0;
				// Only entries with a worker thread that are neither paused nor cancelled count
				// toward the MaxReceives limit.
				for(int i=0;i<WiRNSMain.currentReceives.Count;++i)
				{
					ShowReceive list = (ShowReceive) WiRNSMain.currentReceives.GetByIndex(i);

					if(list.thread != null && !list.paused && !list.cancel)
					{
						++activeReceives;
					}
				}

				for(int i=0;i<WiRNSMain.currentReceives.Count;++i)
				{
					ShowReceive qList = (ShowReceive) WiRNSMain.currentReceives.GetByIndex(i);

					if(qList.thread == null)
					{
						RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration",true);
						// MaxReceives defaults to 3 and is reread for each unclaimed entry, so a
						// registry change applies on the next pass.
						int MaxReceives = Convert.ToInt32(rk.GetValue("MaxReceives",3));
						rk.Close();

						if(!qList.paused && !qList.cancel)
						{
							if(activeReceives < MaxReceives)
							{
								// ReceiveThread claims the first unclaimed, unpaused entry by
								// itself, so the worker may not take qList; the 2 s pause spaces
								// out worker starts.
								Thread thread = new Thread(new ThreadStart(ReceiveThread));
								thread.Priority = ThreadPriority.Lowest;
								thread.IsBackground=false;
								thread.Start();

								activeReceives++;
								Thread.Sleep(2000);
							}
							else if(!qList.queued)
							{
								// queued makes the "waiting" message appear once per entry;
								// ReceiveThread clears it when it claims the entry.
								WiRNSMain.WiRNSLogger.Log("Already at Maximum Active Receive count.  Waiting to receive " + qList.title);
								qList.queued=true;
								try
								{
									WiRNSMain.currentReceives.SetByIndex(i,qList);
								}
								catch
								{
									break;
								}
							}
						}
						else if(qList.cancel)
						{
							// A cancelled entry counts as active so the loop runs another pass.
							// Its IVSShow row is deleted, the entry is removed, and the files in
							// its temp folder are deleted; each file or folder that fails to
							// delete is skipped.
							activeReceives++;
							string recv_queue_path=WiRNSMain.aPath +WiRNSMain.sep+"ivsxfer.db";
							WiRNSMain.waitForQueue(600);
						
							SQLiteConnection bgDB = WiRNSMain.OpenDatabase(recv_queue_path,DatabaseType.DatabaseTypeIVSXfer);
							SQLiteCommand qry = bgDB.CreateCommand();

							try
							{
								qry.CommandText = "DELETE FROM IVSShow WHERE showid = '" + qList.showid + "' AND ISN = '" + escapeSqlString(qList.isn) + "'";
								qry.ExecuteNonQuery();
							}
							catch(Exception ex)
							{
								WiRNSMain.DebugLogger.Log("Error Deleting cancelled show: " + ex);
							}
							bgDB.Close(recv_queue_path);
							WiRNSMain.deQueue();

							WiRNSMain.currentReceives.RemoveAt(i);

							DirectoryInfo tmpDir = new DirectoryInfo(qList.path + qList.showid);

							if(tmpDir.Exists)
							{
								foreach(FileInfo fi in tmpDir.GetFiles("*"))
								{
									try
									{
										fi.Delete();
									}
									catch
									{
									}
								}

								try
								{
									tmpDir.Delete();
								}
								catch
								{
								}
							}
						}
					}
				}

				// No running or newly started receives means the thread ends, and
				// StartReceiveControlThread will start a new one next time.
				if(activeReceives == 0)
					return;
			}
		}

		/// <summary>
		/// Claims one queued show, downloads its files into a per-show folder, writes the show XML,
		/// moves the files into the download path and removes the show from the queue and database.
		/// Pause or cancel flags set by other code are checked between files.
		/// </summary>
		private static void ReceiveThread()
		{
			ShowReceive list = new ShowReceive();
			int key=-1;
			string recv_queue_path=WiRNSMain.aPath +WiRNSMain.sep+"ivsxfer.db";

			// mark as not queued
			for(int i=0;i<WiRNSMain.currentReceives.Count;++i)
			{
				// The first entry with no thread that is neither paused nor cancelled is marked
				// with this thread and taken off the waiting list; its key is kept to find it
				// again later.
				list = (ShowReceive) WiRNSMain.currentReceives.GetByIndex(i);
				if(list.thread == null && !list.paused && !list.cancel)
				{
					key = (int)WiRNSMain.currentReceives.GetKey(i);
					list.queued=false;
					list.thread = Thread.CurrentThread;
					try
					{
						WiRNSMain.currentReceives.SetByIndex(i,list);
					}
					catch{}
					break;
				}
			}

			if(list != null)
			{
				String path = list.path;
				// A missing path, or one holding the "NOT_ENUF_SPACE" marker, is replaced by
				// GetAvailPath for the index plus MPEG size. The new path is saved to both the
				// IVSShow row and the entry; a path that still holds the marker fails the receive.
				if(path == null || path == "" || (path.IndexOf("NOT_ENUF_SPACE")>=0))
				{
					path = WiRNSMain.GetAvailPath((UInt64)(list.indexSize+list.mpegSize),WiRNSMain.config.wirnsip)+ WiRNSMain.sep;

					WiRNSMain.waitForQueue(600);
					SQLiteConnection pathDB = WiRNSMain.OpenDatabase(recv_queue_path,DatabaseType.DatabaseTypeIVSXfer);
					SQLiteCommand pathCmd = pathDB.CreateCommand();
					pathCmd.CommandText = "UPDATE IVSShow SET downloadPath = '" + escapeSqlString(path) + "' WHERE showid = '" + list.showid + "' AND ISN = '" + escapeSqlString(list.isn) + "'";
					pathCmd.ExecuteNonQuery();
					pathDB.Close(recv_queue_path);
					WiRNSMain.deQueue();

					list.path = path;
					int pathKey = WiRNSMain.currentReceives.IndexOfKey(list.showSent);
					WiRNSMain.currentReceives.SetByIndex(pathKey,list);
				}

				bool success = true;
				if(path.IndexOf("NOT_ENUF_SPACE")>=0)
					success = false;
				
				// E.g. path "D:\Shows\", isn "A1B2C" and showid "123" give "D:\Shows\A1B2C_123".
				string receiveFolder = path + list.isn + "_" + list.showid;
			
				string showName=list.title;
				string mpegType="MPEG_RTV43";
				string fileUri = "";

				if(success)
				{
					if(!Directory.Exists(receiveFolder))
					{
						Directory.CreateDirectory(receiveFolder);
					}
					if(list.episode != null && list.episode != "")
						showName += " - " + list.episode;

					showName = receiveFolder +WiRNSMain.sep+ WiRNSMain.FixupFilename(showName);
				
					// The first five characters of isn pick the MPEG type; "00004" selects
					// MPEG_RTV50, which also adds the .evt download. The isn must be at least five
					// characters long.
					string msn = list.isn.Substring(0,5);
					switch(msn)
					{
						case "00004":
							mpegType = "MPEG_RTV50";
							break;
						default:
							break;
					}

					// Files are fetched in order .ndx, .evt for MPEG_RTV50 only, then .mpg. Each
					// step needs the previous one to succeed and the entry to be neither paused
					// nor cancelled.
					fileUri = showName + ".ndx";
				
					try
					{
						success = list.GetFile(fileUri);
					}
					catch(Exception ex)
					{
						WiRNSMain.DebugLogger.Log("ReceiveThread(): " + ex);
					}
				}
				if(success && mpegType == "MPEG_RTV50" && !list.paused && !list.cancel)
				{
					fileUri = showName + ".evt";
					success = list.GetFile(fileUri);
				}
				if(success && !list.paused && !list.cancel)
				{
					fileUri = showName + ".mpg";
					success = list.GetFile(fileUri);
				}
				
				string newFileName="";
				string moveCount = "";
				
				if(!list.paused && !list.cancel)
				{
					if(success)
					{
						DateTime dlCompleteTime;

						DirectoryInfo di = new DirectoryInfo(receiveFolder);
						if(di.Exists)
						{
							foreach(FileInfo fi in di.GetFiles("*.mpg"))
							{
								// The target base is path plus the .mpg name without its
								// extension, plus moveCount; e.g. "Show.mpg" becomes
								// "D:\Shows\Show.mpg".
								newFileName = path + 
									//watch out for dots in file names.  Eg. Battlestar Galactica 1.0
									fi.Name.Substring(0,fi.Name.Length-4) +
									moveCount +
									fi.Extension;

								//if there is already a file by the same name, append a counter
								int existsCounter = 0;
								while(File.Exists(newFileName))
								{
									existsCounter++;
									moveCount = "_" + existsCounter;

									newFileName = path + 
										//watch out for dots in file names.  Eg. Battlestar Galactica 1.0
										fi.Name.Substring(0,fi.Name.Length-4) +
										moveCount +
										fi.Extension;
								}
								// The extension is cut so every file in the folder can be moved to
								// this base name plus its own extension; moveCount also tags the
								// title written into the XML.
								newFileName = newFileName.Substring(0,newFileName.Length-4);
								
							}
						}
					
						//Get download-complete timestamp, and make XML file

						if(!File.Exists(newFileName + ".xml"))
						{
							// An XML file that already exists under the new name is left as it is.
							WiRNSMain.waitForQueue(600);

							WiRNSMain.deQueue();
							SQLiteConnection showDB = WiRNSMain.OpenDatabase(recv_queue_path,DatabaseType.DatabaseTypeIVSXfer);
							SQLiteCommand cmd2 = showDB.CreateCommand();
							try
							{
								// duration is multiplied by 60 in the query. recordtime (column 9)
								// is parsed into "yyyy/MM/dd" and "HH:mm" strings. A missing row
								// or any error fails the receive.
								cmd2.CommandText = "SELECT Category, program, description, actors, gueststars, producers, director, channelID, episode, recordtime, tvRating, MovieRecord, showid, ProgramFlag, quality, duration * 60, GOPcount, tuning, callSign, stationName, tmsID, Flags, Suzuki, channel FROM IVSShow WHERE showid = '" + list.showid + "' AND ISN = '" + escapeSqlString(list.isn) + "'";
							
								IDataReader ivss = cmd2.ExecuteReader();
								if(ivss.Read())
								{
									dlCompleteTime= DateTime.Parse(ivss.GetString(9));
									string exportDate = dlCompleteTime.ToString("yyyy/MM/dd");
									string exportTime = dlCompleteTime.ToString("HH:mm");

									WiRNSMain.WriteShowXML(
										newFileName + ".xml",
										ivss.GetString(0),
										ivss.GetString(1),
										ivss.GetString(2),
										ivss.GetString(3),
										ivss.GetString(4),
										ivss.GetString(5),
										ivss.GetString(6),
										ivss.GetString(7),
										ivss.GetString(8),
										exportDate,
										ivss.GetString(10),
										ivss.GetString(11),									
										list.title + moveCount,
										ivss.GetString(12),
										exportTime,
										ivss.GetString(13),
										mpegType,
										ivss.GetString(14),
										ivss.GetInt32(15),
										ivss.GetString(16),
										ivss.GetString(17),
										ivss.GetString(18),
										ivss.GetString(19),
										ivss.GetString(20),
										ivss.GetString(21),
										ivss.GetString(22),
										ivss.GetString(23)
									);
								}
								else
								{
									WiRNSMain.DebugLogger.Log("Unable to get XML info for Received Show " + list.title);
									success=false;
								}
								ivss.Close();
							}
							catch(Exception ex)
							{
								WiRNSMain.DebugLogger.Log("Error creating XML for Received Show " + list.title + " : " + ex);
								success=false;
							}
							showDB.Close(recv_queue_path);
						}
					}

					// Every file in the receive folder moves to newFileName plus its extension,
					// e.g. "Show_1.ndx" and "Show_1.mpg", and then the folder is deleted. The
					// queue entry and IVSShow row are removed even if the move failed.
					if(success)
					{
						try
						{
							DirectoryInfo di = new DirectoryInfo(receiveFolder);
							if(di.Exists)
							{
								foreach(FileInfo fi in di.GetFiles("*"))
								{
									string nfn = newFileName + fi.Extension;

									File.Move(fi.FullName,nfn);
								}
								di.Delete();
							}
						}
						catch(Exception ex)
						{
							WiRNSMain.DebugLogger.Log("Error moving downloaded files: " + ex);
							success=false;
						}

						int currActiveKey = WiRNSMain.currentReceives.IndexOfKey(key);

						WiRNSMain.currentReceives.RemoveAt(currActiveKey);

						WiRNSMain.waitForQueue(600);

						SQLiteConnection cmdDB = WiRNSMain.OpenDatabase(recv_queue_path,DatabaseType.DatabaseTypeIVSXfer);
						SQLiteCommand cmd = cmdDB.CreateCommand();

						try
						{
							cmd.CommandText = "DELETE FROM IVSShow WHERE showid = '" + list.showid + "' AND ISN = '" + escapeSqlString(list.isn) + "'";
							cmd.ExecuteNonQuery();
						}
						catch(Exception ex)
						{
							WiRNSMain.DebugLogger.Log("Error Deleting completed show: " + ex);
						}
						cmdDB.Close(recv_queue_path);
						WiRNSMain.deQueue();

						WiRNSMain.WiRNSLogger.Log("Finished Receiving show " + list.title);

						// RefreshWiRNS runs only when WiRNSMain's file watcher has not been
						// started.
						if(!WiRNSMain.FileWatcherStarted)
							WiRNSMain.RefreshWiRNS();
					}
					else
					{
						WiRNSMain.DebugLogger.Log("Show Receive Error receiving " + fileUri);
						WiRNSMain.WiRNSLogger.Log("Failed Receiving show " + list.title);
					}
				}

				// Clearing thread makes the entry unclaimed again: a paused one waits to be
				// resumed, and a cancelled one is cleaned up by ReceiveControlThread on its next
				// pass.
				if(list.paused)
				{
					WiRNSMain.WiRNSLogger.Log("Pausing Receive of " + list.title);
					list.thread=null;
					int currActiveKey = WiRNSMain.currentReceives.IndexOfKey(key);
					WiRNSMain.currentReceives.SetByIndex(currActiveKey,list);
				}
				if(list.cancel)
				{
					WiRNSMain.WiRNSLogger.Log("Cancelling Receive of " + list.title);
					list.thread=null;
					int currActiveKey = WiRNSMain.currentReceives.IndexOfKey(key);
					WiRNSMain.currentReceives.SetByIndex(currActiveKey,list);
				}
			}

		}

		public IVS()
		{

		}
	}
}
