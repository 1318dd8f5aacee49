/*
 * Models one recorder device entry. It works out whether the device can be reached, downloads its
 * recording guide over HTTP and caches it in a per-serial directory. It then parses the binary
 * guide into ReplayGuideEntry objects and disk-space totals. The full constructor assigns every
 * setting and then calls RefreshReplay, which probes the device's /Photo volume, resets the guide
 * path and entry list, and calls LoadGuide. LoadGuide either fetches the guide through GetGuide
 * or, when the device IP is the server's own, builds the guide locally; it then picks a
 * fixed-layout parser through CheckVersion. GetGuide sets guideFileTime, and SetGuideFileName
 * turns that value into the cache file name, so the timestamp must be read before the file is
 * named.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;


using WiRNS.EventProcessing;
using WiRNS.Logger;

namespace WiRNS.Replay
{
	public class ReplayType
	{
		public string name;
		public string ip;
		public string input1;
		public string input2;
		public string input3;
		public int rtvtype;
		public string color;
		public string serial;
		public string isn;
		public string port;
		/// <summary>
		/// Numeric form of port. It is 0 when port is empty, "N/A" or not an integer.
		/// </summary>
		public int portnum;
		public string ivsNickname;
		/// <summary>
		/// Holds ReplayGuideEntry objects. RefreshReplay replaces the list before each reload, so a
		/// refresh never appends to entries from an earlier parse.
		/// </summary>
		public ArrayList guideEntries;
		public string guideFile;
		string guideDir;
		public bool screenShot;
		public bool doPoopli;
		public bool doIVSBase;
		public string lastNetConnect;
		public bool includeReceived;
		public bool doJIT;
		public bool IVSIntercept;
		public bool RemoteReplay;
		public bool UpdateFailed;
		public int quality;
		public int keep;
		public long guaranteed;
		public string category;
		public bool doPhotoGuide;
		public bool hasGuide;
		/// <summary>
		/// Set only by Load4000FileGuide, from the 16 bytes that trail the disk-extent records. The
		/// 5000-format loader leaves both fields unchanged.
		/// </summary>
		public ulong totalSize;
		public ulong spaceAvailable;
		public bool enabled;
		public int unit;
		/// <summary>
		/// Timestamp used in the cache file name. A value of 0 means no stamp is known:
		/// SetGuideFileName then uses the current UTC time, and LoadGuide leaves the "as of" date
		/// out of its log.
		/// </summary>
		public int guideFileTime;
		/// <summary>
		/// RefreshReplay sets this true for models below 4000 or for remote devices. LoadGuide then
		/// skips the download and only parses a cached file if one exists. No shown code sets it
		/// back to false.
		/// </summary>
		bool parseOnly;


		/// <summary>
		/// Lightweight constructor for a device known only by IP, serial and name. It resolves the
		/// cached guide path from the serial, then loads the guide at once, using a live
		/// reachability check. rtvtype stays 0 and parseOnly stays false.
		/// </summary>
		public ReplayType(string ip, string serial, string name)
		{
			this.ip = ip;
			this.serial = serial;
			this.name = name;
			// The guide directory is keyed by serial, and guideFileTime must be known before
			// guideFile can be built from it.
			guideDir = WiRNSMain.GetGuideDirName(serial);
			guideFileTime = WiRNSMain.GetGuideFileTime(guideDir);
			guideFile = WiRNSMain.GetGuideFileName(guideDir, guideFileTime);
			guideEntries = new ArrayList();
			enabled = true;
			RemoteReplay = false;
			doPoopli = false;
			doIVSBase = false;
			LoadGuide();
		}

		/// <summary>
		/// Full constructor built from stored configuration. Every field that RefreshReplay reads
		/// (rtvtype, enabled, RemoteReplay, doPhotoGuide and others) is assigned before the final
		/// RefreshReplay call, so new assignments must go above that call.
		/// </summary>
		public ReplayType(string name, string ip, int type, string color, string input1, string input2,
			string input3, string serial, string isn, string port, string ivsNickname, string lastNetConnect,
			bool proxyGuide, bool doPoopli, bool doIVSBase, bool includeReceived, bool doJIT, bool IVSIntercept,
			bool RemoteReplay, int quality, int keep, long guaranteed, string category, bool doPhotoGuide, 
			bool enabled, int unit)
		{
			this.name = name;
			this.ip = ip;
			rtvtype = type;
			this.color = color;
			this.input3 = input3;
			this.input1 = input1;
			this.input2 = input2;
			this.serial = serial;
			this.isn = isn;
			this.port = port;
			try
			{
				// Convert.ToInt32 throws on non-numeric text. The catch falls back to 0 and logs
				// only when the text was meant to be a port.
				portnum = Convert.ToInt32(port);
			}
			catch
			{
				if (port.Length > 0 && port != "N/A")
				{
					WiRNSMain.DebugLogger.Log("Invalid Replay port: " + port + " for: " + name);
				}
				portnum = 0;
			}

			this.ivsNickname = ivsNickname;
			this.enabled = enabled;
			this.RemoteReplay = RemoteReplay;


			// Short-circuit evaluation means the network liveness check runs only for enabled,
			// local devices of model 4000 or higher. Any other device is treated as not alive
			// without contacting it.
			bool isReplayAlive = (enabled && type >= 4000 && !RemoteReplay && WiRNSMain.IsReplayAlive(this.ip));

			// Reads a machine-wide configuration key under HKLM. NeedRealReplay defaults to the
			// string "true" when the value is absent.
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			
			bool needRealReplay = Convert.ToBoolean((string)key.GetValue("NeedRealReplay", "true"));

			if (needRealReplay)
			{
				// Models 4998 and 4999 are excluded from the model probe. For every other model
				// that responds, the device is asked for its own model number.
				if (type < 4998 || type > 4999)
				{

					if (isReplayAlive)
					{
						//attempt to discriminate between factory default guide and virtual replay guide
						try
						{
							ReplayDevice tmpReplay = new ReplayDevice(this.ip, this.port);
							int tmpReplayModel = tmpReplay.GetModelNumber();
							// The flag is set only when the device reports a model outside
							// 4998–4999. Probe failures are swallowed, so an unreachable or
							// failing device simply leaves HaveRealReplay unchanged. Nothing shown
							// ever clears it.
							if (tmpReplayModel < 4998 || tmpReplayModel > 4999)
							{
								WiRNSMain.HaveRealReplay = true;
							}
						}
						catch (Exception)
						{

						}
					}
				}
			}
			else
			{
				// With NeedRealReplay set to false, the flag is set for every device constructed,
				// whatever its model or state.
				WiRNSMain.HaveRealReplay = true;
			}
		 
			
			this.doPoopli = doPoopli;
			this.doIVSBase = doIVSBase;
			this.includeReceived = includeReceived;
			this.lastNetConnect = lastNetConnect;
			this.doJIT = doJIT;
			this.IVSIntercept = IVSIntercept;
			this.quality = quality;
			this.keep = keep;
			this.guaranteed = guaranteed;
			this.category = category;
			this.doPhotoGuide = doPhotoGuide;
            this.unit = unit;
			// Passes the liveness value already computed, so the device is not pinged a second
			// time.
			RefreshReplay(isReplayAlive);
		}

		/// <summary>
		/// Public refresh entry point. It recomputes liveness with the same rule as the constructor
		/// and then re-runs the whole probe-and-load sequence.
		/// </summary>
		public void RefreshReplay()
		{
			RefreshReplay(enabled && rtvtype >= 4000 && !RemoteReplay && WiRNSMain.IsReplayAlive(ip));
		}
		/// <summary>
		/// Order: probe the photo listing, read the photo volume size, decide screenShot, reset the
		/// guide path and entries, load the guide, then optionally rebuild the photo list. The
		/// response string keeps its initial value unless a listing is actually fetched, and every
		/// later photo decision compares against that value.
		/// </summary>
		void RefreshReplay(bool isReplayAlive)
		{
			string response = "80820005";
			if (rtvtype < 4998 || rtvtype > 4999)
			{
				if (isReplayAlive)
				{
					try
					{
						response = HTTPClient.GetAsString("http://" + ip + "/httpfs-ls?name=\"/Photo\"");
					}
					catch (Exception)
					{

					}
				}
			}
			long screenShotSpace = 0;
			if (response != "80820005")
			{
				try
				{
					// The volume info is comma-separated, and only its first field is used as the
					// space figure. Any parse or request failure leaves screenShotSpace at 0,
					// which turns screenShot off below.
					string[] tmpSpaces = FileStuff.httpfsvolinfo("/Photo", ip).Split(',');
					screenShotSpace = Convert.ToInt64(tmpSpaces[0]);
				}
				catch
				{
				}
			}

			// screenShot needs a fetched listing, a model of 5000 or higher, and at least 1384448
			// in the first volume field. For example, a model-5000 device reporting 1000000 ends
			// with screenShot false.
			if (response != "80820005" && rtvtype >= 5000)
				screenShot = true;
			else
				screenShot = false;

			if (screenShotSpace < 1384448)
				screenShot = false;

			// The guide path is recomputed from disk each refresh, so a newer cached file written
			// since construction is picked up.
			guideDir = WiRNSMain.GetGuideDirName(serial);
			guideFileTime = WiRNSMain.GetGuideFileTime(guideDir);
			guideFile = WiRNSMain.GetGuideFileName(guideDir, guideFileTime);
			guideEntries = new ArrayList();

            // Low models and remote devices are never downloaded from; only their cached guide
            // file is parsed.
            if (rtvtype < 4000 || RemoteReplay)
            {
                parseOnly = true;
            }

			if (enabled)
			{

				// Given the parseOnly assignment above, this condition holds for every enabled
				// device, so a disabled device is the only case that skips LoadGuide.
				if ((rtvtype >= 4000 && !RemoteReplay) || parseOnly)
				{
					LoadGuide(isReplayAlive);
				}
			}
			// The photo list is rebuilt only when the listing was fetched, the volume is at least
			// photoPartitionSize, and both the global and the per-device photo-guide switches are
			// on.
			if (response != "80820005" && (screenShotSpace >= WiRNSMain.photoPartitionSize) && WiRNSMain.doPhotoGuide && doPhotoGuide)
			{
				ArrayList photos = new ArrayList();
				WiRNSMain.WiRNSLogger.Log(@"Refreshing PhotoGuide for: " + name);
				int numFiles = FileStuff.GetPhotos("/Photo", ip, ref photos);
				WiRNSMain.WiRNSLogger.Log(@"Found " + numFiles + @" files on " + name);
				// Sorted, so consumers of the shared ReplayPhotos map get a stable order.
				photos.Sort();
				try
				{
					// ReplayPhotos is keyed by device IP. If Add throws, for example because the
					// key is already present, the old entry is removed and the new list is added
					// in its place.
					WiRNSMain.ReplayPhotos.Add(ip, photos);
				}
				catch (Exception)
				{
					WiRNSMain.ReplayPhotos.Remove(ip);
					WiRNSMain.ReplayPhotos.Add(ip, photos);
				}
			}
		}
		/// <summary>
		/// Convenience overload that checks liveness by IP only. Unlike RefreshReplay, it ignores
		/// enabled, model and remote settings.
		/// </summary>
		void LoadGuide()
		{
			LoadGuide(WiRNSMain.IsReplayAlive(ip));
		}

		/// <summary>
		/// Fetches or builds the guide file unless parseOnly is set, then parses whatever file
		/// guideFile names. Download problems set UpdateFailed but do not stop the parse, so an
		/// older cached file at the same path can still be loaded.
		/// </summary>
		void LoadGuide(bool isReplayAlive)
		{
			// Cleared first, so the flag reflects only this attempt.
			UpdateFailed = false;
			if (parseOnly)
			{
				WiRNSMain.WiRNSLogger.Log(@"Parsing RecordingGuide for: " + name);
			}
			else
			{
				try
				{
					WiRNSMain.WiRNSLogger.Log(@"Refreshing RecordingGuide for: " + name + @"(" + ip + @")");

					// A live device that is not this server is downloaded from. A device whose IP
					// equals the server's own address gets a locally generated guide instead.
					if (isReplayAlive && ip != WiRNSMain.config.wirnsip)
					{
						byte[] gbuf = GetGuide(ip);
						// GetGuide returns either the bytes extracted from an attachment or a
						// short raw response. More than 296 bytes is treated as a real guide; the
						// "upToDate" text and an exact 296-byte body are handled in the branches
						// below.
						if (gbuf != null && gbuf.Length > 296)
						{
							// The old file is deleted before SetGuideFileName recomputes the path,
							// because the new name depends on the guideFileTime that GetGuide just
							// parsed.
							if (File.Exists(guideFile))
							{
								File.Delete(guideFile);
							}
							// The returned stamp is not stored here. If GetGuide parsed no time,
							// guideFileTime stays 0: the file is named with the current UTC time
							// but logged with no date.
							SetGuideFileName();
							if (!Directory.Exists(guideDir))
							{
								Directory.CreateDirectory(guideDir);
							}
							FileStream fs = File.Create(guideFile);
							fs.Write(gbuf, 0, gbuf.Length);
							fs.Close();
							Events.TriggerEvents("Refresh Replay", true);
						}
						else if (gbuf != null && Encoding.Default.GetString(gbuf).IndexOf("guide_file_name=upToDate") >= 0)
						{
							// The device reports no change, so the existing cached file is parsed
							// as is.
							WiRNSMain.WiRNSLogger.Log(@"Recording guide up to date.");
						}
						else if (gbuf != null && gbuf.Length == 296)
						{
							// Only a log entry is made; UpdateFailed stays false, and no new file
							// is written.
							WiRNSMain.WiRNSLogger.Log(@"***Default guide received from DVArchive at IP: " + ip);
							WiRNSMain.WiRNSLogger.Log(@"***Make sure that this WiRNS server is added to DVArchive, then rebuild ToDo.");
						}
						else
						{
							WiRNSMain.WiRNSLogger.Log(@"There was an error refreshing the recording guide for " + name);
							WiRNSMain.WiRNSLogger.Log(@"Attempting to use a cached version if one is available.");
							UpdateFailed = true;
							Events.TriggerEvents("Refresh Replay", false);
						}
					}
					else if (ip == WiRNSMain.config.wirnsip)
					{
						// Local-server path: guide information is generated first, then a fresh
						// file is written.
						WiRNSMain.GetGuideInfo(WiRNSMain.RTVVer(), serial);

						if (File.Exists(guideFile))
						{
							File.Delete(guideFile);
						}
						// Zeroing guideFileTime makes SetGuideFileName stamp the file with the
						// current time. That stamp is then kept as guideFileTime for the date
						// shown in the log.
						guideFileTime=0;
						guideFileTime = SetGuideFileName();

						if (!Directory.Exists(guideDir))
						{
							Directory.CreateDirectory(guideDir);
						}
						// A guide.dat under aPath\serial is preferred. Without it, the in-memory
						// ReplayGuide text is written out.
						string tmpGuideFile = WiRNSMain.aPath + @"\" + serial + @"\guide.dat";
						if (File.Exists(tmpGuideFile))
						{
							File.Copy(tmpGuideFile, guideFile, true);
						}
						else
						{
							FileStream fs = File.Create(guideFile);
							fs.Write(Encoding.Default.GetBytes(WiRNSMain.ReplayGuide), 0, WiRNSMain.ReplayGuide.Length);
							fs.Close();
							fs.Dispose();
						}
					}
					else
					{
						WiRNSMain.WiRNSLogger.Log(@"There was an error refreshing the recording guide for " + name);
						WiRNSMain.WiRNSLogger.Log(@"Attempting to use a cached version if one is available.");
						UpdateFailed = true;
						Events.TriggerEvents("Refresh Replay", false);
					}
				}
				catch (Exception e)
				{
					// For remote devices, a failure is only logged, with timeouts reported
					// separately, and the cached file is left untouched. For the local server, the
					// file is rebuilt only when no guide file exists.
					if (ip != WiRNSMain.config.wirnsip)
					{
						if (e is WebException && ((WebException)e).Status == WebExceptionStatus.Timeout)
						{
							WiRNSMain.DebugLogger.Log(@"LoadGuide: timed out");
						}
						else
						{
							WiRNSMain.DebugLogger.Log(@"LoadGuide: " + e);
						}
						WiRNSMain.WiRNSLogger.Log(@"There was an error refreshing the recording guide for " + name);
						WiRNSMain.WiRNSLogger.Log(@"Attempting to use a cached version if one is available.");
						UpdateFailed = true;
					}
					else if (!File.Exists(guideFile))
					{
						if (File.Exists(guideFile))
						{
							File.Delete(guideFile);
						}
						// Same rebuild steps as the local-server branch above, used when
						// generation threw and left no file.
						guideFileTime = 0;
						guideFileTime = SetGuideFileName();

						if (!Directory.Exists(guideDir))
						{
							Directory.CreateDirectory(guideDir);
						}
						string tmpGuideFile = WiRNSMain.aPath + @"\" + serial + @"\guide.dat";
						if (File.Exists(tmpGuideFile))
						{
							File.Copy(tmpGuideFile, guideFile, true);
						}
						else
						{
							FileStream fs = File.Create(guideFile);
							fs.Write(Encoding.Default.GetBytes(WiRNSMain.ReplayGuide), 0, WiRNSMain.ReplayGuide.Length);
							fs.Close();
							fs.Dispose();
						}
					}
				}
			}
			// The parse runs whether or not the download succeeded, as long as a file is present
			// at the current path.
			if (File.Exists(guideFile))
			{
				try
				{
					int[] result = null;
					// Versions 1 and 2 share the 624-byte entry layout, and version 3 uses the
					// 712-byte layout. Any other header value leaves result null, so no count is
					// logged.
					int version = CheckVersion(guideFile);
					String guideDate = "";
					switch (version)
					{
						case 1:
						case 2:
							result = Load4000FileGuide(guideFile);
							hasGuide = true;
							break;
						case 3:
							result = Load5000FileGuide(guideFile);
							hasGuide = true;
							break;
						default:
							WiRNSMain.WiRNSLogger.Log(@"Unsupported RecordingGuide version.");
							break;
					}
					if (result != null)
					{
						// The date suffix appears only when a file stamp is known.
						if (guideFileTime != 0)
						{
							DateTime d = WiRNSMain.MakeTime(guideFileTime);
							DateTime dLocal = d.ToLocalTime();
							guideDate = dLocal.ToString("g", WiRNSMain.dtf);
							// Removes the space before the AM/PM designator, so "3:04 PM" becomes
							// "3:04PM".
							guideDate = guideDate.Replace(" AM", "AM");
							guideDate = guideDate.Replace(" PM", "PM");
							guideDate = " as of " + guideDate;
						}
						// result[0] counts entries read from the file and result[1] counts those
						// that parsed. For example, "Parsed 98/100 entries" means two entries
						// threw and were skipped.
						WiRNSMain.WiRNSLogger.Log(@"Parsed " + result[1] + @"/" + result[0] + @" entries" + guideDate + @".");
					}
				}
				catch (Exception e)
				{
					WiRNSMain.DebugLogger.Log(@"LoadGuide: " + e);
					WiRNSMain.WiRNSLogger.Log(@"There was an error loading the recording guide for " + name);
					UpdateFailed = true;
				}
			}
			else
			{
				// A missing file is reported as a failure only in parse-only mode. In download
				// mode, the earlier branches have already logged and set the outcome.
				if(parseOnly){
					WiRNSMain.WiRNSLogger.Log(@"No RecordingGuide available for " + name);
					UpdateFailed = true;
				}
			}
		}

		/// <summary>
		/// Builds guideFile from guideDir and the current guideFileTime, or from the current UTC
		/// Unix time when that is 0. It returns the stamp used but does not store it in
		/// guideFileTime.
		/// </summary>
		int SetGuideFileName()
		{
			int tmpDT = guideFileTime;
			if (tmpDT == 0)
			{
				tmpDT = WiRNSMain.UnixTime(DateTime.UtcNow);
			}
			guideFile = WiRNSMain.GetGuideFileName(guideDir, tmpDT);
			return tmpDT;
		}
		/// <summary>
		/// Returns a copy enlarged by size bytes. The original contents occupy the front and the
		/// added tail is zero-filled.
		/// </summary>
		protected byte[] GrowArray(byte[] array, int size)
		{
			byte[] tmpArray = new byte[array.Length + size];
			Array.Copy(array, tmpArray, array.Length);
			return tmpArray;
		}
		/// <summary>
		/// Requests a guide snapshot and unwraps it. It also updates guideFileTime from the
		/// response, resetting it to 0 first when the body is large enough to parse.
		/// </summary>
		byte[] GetGuide(string replayip)
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			string running = (string)key.GetValue("running", "0");
			long gft = 0;
			// The known stamp is sent only when the registry value "running" is "1". Otherwise 0
			// is sent, which asks for a full snapshot rather than allowing an "upToDate" reply.
			if (running == "1")
			{
				gft = guideFileTime;
			}
			string serial = WiRNSMain.config.serialNumber;
			int timeout = 30000;
			// 30-second read/write timeout, shortened to 10 seconds in debug mode.
			if (WiRNSMain.debugMode) timeout = 10000;
			string data = String.Format("http://{0}/http_replay_guide-get_snapshot?guide_file_name={1}&serial_no=" + serial, replayip, gft);
			// XUserAgent may hold several headers separated by CRLF. Each non-empty line is added
			// as its own request header.
			string[] Headers = WiRNSMain.XUserAgent.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

			MyWebClient request = new MyWebClient(timeout);
			
			foreach (string ReqHeader in Headers)
				request.Headers.Add(ReqHeader);
			byte[] response = request.DownloadData(data);
			request.Dispose();
			
			if (response != null)
			{
				// Bodies of 56 bytes or fewer are returned unchanged; LoadGuide searches them for
				// "upToDate" or treats them as errors.
				if (response.Length > 24 + 32)
				{
					int tmpStart;
					guideFileTime = 0;
					// The key "guide_file_name=" is 16 characters long, so the value starts 16
					// bytes after the match.
					tmpStart = FindInByteArray(response, Encoding.Default.GetBytes("guide_file_name="));
					if (tmpStart > 0)
					{
						tmpStart = tmpStart + 16;
						int length = 0;
						// Scans up to the next newline byte. For "guide_file_name=12345\n", length
						// becomes 5 and guideFileTime becomes 12345.
						while (tmpStart + length < response.Length && response[tmpStart + length] != 0x0a)
						{
							length++;
						}
						// The value is used only if a newline was found before the end of the
						// body. A non-numeric value leaves guideFileTime at 0.
						if (tmpStart + length < response.Length)
						{
							try
							{
								guideFileTime = Convert.ToInt32(Encoding.Default.GetString(response, tmpStart, length));
							}
							catch (Exception)
							{
							}
						}
					}
					// 29 is the length of the start marker, so startLocation points at the first
					// attached byte.
					int startLocation = FindInByteArray(response, Encoding.Default.GetBytes("#####ATTACHED_FILE_START#####")) + 29;
					int endLocation = FindInByteArray(response, Encoding.Default.GetBytes("#####ATTACHED_FILE_END#####"));
					// The guide is the bytes between the start marker and the end marker. If the
					// markers are out of order, the problem is logged and null is returned.
					if (startLocation >= 0 && endLocation > startLocation)
					{
						int byteSize = endLocation - startLocation;
						byte[] guide = new byte[byteSize];
						Array.Copy(response, startLocation, guide, 0, byteSize);
						return guide;
					}
					else
					{
						WiRNSMain.DebugLogger.Log("Invalid recording guide received from: " + replayip);
					}
				}
				else
				{
					return response;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the index of the first byte of the first match found, or -1. It tracks how many
		/// needle bytes have matched so far and resets that count to zero on any mismatch.
		/// </summary>
		int FindInByteArray(byte[] Haystack, byte[] Needle)
		{
			int result = -1;
			int startPos = -1;
			int length = 0;

			for (int i = 0; i < Haystack.Length; i++)
			{
				if (Haystack[i] == Needle[length])
				{
					if (length == 0)
					{
						startPos = i;
					}

					if (length == Needle.Length - 1)
					{
						return startPos;
					}
					length++;
				}
				else
				{
					startPos = -1;
					length = 0;
				}
			}
			return result;
		}

        /// <summary>
        /// Reads length bytes big-endian into a long. Bytes 01 02 give 0x0102, which is 258.
        /// Reading past the array end throws, and the exception is rethrown to the caller.
        /// </summary>
        private long ReplayByteToLong(byte[] array, int offset, int length)
        {
            try
            {
                long value = 0;
                while (length-- > 0)
                {
                    value = (value << 8) | array[offset++];
                }
                return value;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

		/// <summary>
		/// Unsigned counterpart used for the two 8-byte space totals, so values with the top bit
		/// set stay positive.
		/// </summary>
		private ulong ReplayByteToULong(byte[] array, int offset, int length)
		{
			try
			{
				ulong value = 0;
				while (length-- > 0)
				{
					value = (value << 8) | array[offset++];
				}
				return value;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// Reads the whole file and maps its first four-byte header value to version 1, 2 or 3. It
		/// returns -1 for any other value.
		/// </summary>
		public static int CheckVersion(string guideFile)
		{
			FileStream fs = File.OpenRead(guideFile);
			byte[] data = new byte[fs.Length];
			fs.Read(data, 0, (int)fs.Length);
			fs.Close();
			fs.Dispose();

			int type = WiRNSMain.ReplayByteToInt(data, 0, 4);

			switch (type)
			{
				case 196609:
				    return 1;
				case 327681:
					return 2;
				case 2:
					return 3;
				default:
					return -1;
			}
		}

		int[] Load4000FileGuide(string guideFile)
		{
			int[] intArray = new int[2];
			intArray[0] = 0;
			intArray[1] = 0;
			FileStream fs = File.OpenRead(guideFile);
			byte[] data = new byte[fs.Length];
			fs.Read(data, 0, (int)fs.Length);
			fs.Close();
			fs.Dispose();
			// Header: entry count at offset 8 and the start of the entry table at offset 20.
			// Entries are fixed 624-byte records laid out back to back.
			int numGuideEntries = WiRNSMain.ReplayByteToInt(data, 8, 4);
			int offsetToGuide = WiRNSMain.ReplayByteToInt(data, 20, 4);
			for (int i = 0; i < numGuideEntries; i++)
			{
				byte[] GEData = new byte[624];
				// This copy is outside the per-entry try. A file shorter than its declared table
				// throws out to LoadGuide's handler, which discards the remaining entries and the
				// disk totals.
				Array.Copy(data, offsetToGuide + (i * 624), GEData, 0, 624);
				intArray[0]++;
				// A failure inside one entry is logged and skipped; it counts toward intArray[0]
				// but not intArray[1].
				try
				{
					bool policyPerShow = false;
					int gt = WiRNSMain.ReplayByteToInt(GEData, 0, 4);
					int flags = WiRNSMain.ReplayByteToInt(GEData, 4, 4);
					long startTime = ReplayByteToLong(GEData, 8, 8);
					int copyLen = WiRNSMain.ReplayByteToInt(GEData, 16, 4);
					int flags2 = WiRNSMain.ReplayByteToInt(GEData, 20, 4);
					int timesShown = WiRNSMain.ReplayByteToInt(GEData, 24, 1);
					int goodThru = WiRNSMain.ReplayByteToInt(GEData, 25, 1);
					int originalAirDay = WiRNSMain.ReplayByteToInt(GEData, 26, 1);
					int originalAirMonth = WiRNSMain.ReplayByteToInt(GEData, 27, 1);
					int vDuration = WiRNSMain.ReplayByteToInt(GEData, 28, 4);
					int vDurationSec = WiRNSMain.ReplayByteToInt(GEData, 32, 4);
					int firstExpTime = WiRNSMain.ReplayByteToInt(GEData, 64, 4);
					int l2;
					for (l2 = 0; l2 < 48; l2++)
					{
						if (GEData[68 + l2] == 0x00)
						{
							break;
						}
					}
					string webstring = Encoding.Default.GetString(GEData, 68, l2);
					int eDate = WiRNSMain.ReplayByteToInt(GEData,120,4);
                    int lTime = WiRNSMain.ReplayByteToInt(GEData,124,4);
                    long crid = ReplayByteToLong(GEData,132,4);
                    int ypos = WiRNSMain.ReplayByteToInt(GEData, 156, 2);
					for (l2 = 0; l2 < 8; l2++)
					{
						if (GEData[160 + l2] == 0x00)
						{
							break;
						}
					}
					string progID = Encoding.Default.GetString(GEData, 160, l2);

					for (l2 = 0; l2 < 8; l2++)
					{
						if (GEData[208 + l2] == 0x00)
						{
							break;
						}
					}
					string seriesID = Encoding.Default.GetString(GEData, 208, l2);
					int megaPlayOffset = WiRNSMain.ReplayByteToInt(GEData, 216, 4);
					int megaPlayDuration = WiRNSMain.ReplayByteToInt(GEData, 224, 4);
					int capFirstPlayTime = WiRNSMain.ReplayByteToInt(GEData, 228, 4);
					int capPlayHead = WiRNSMain.ReplayByteToInt(GEData, 232, 4);
					int xpos = WiRNSMain.ReplayByteToInt(GEData, 240, 4);
					int ddate = WiRNSMain.ReplayByteToInt(GEData, 244, 4);
					int filesize = WiRNSMain.ReplayByteToInt(GEData, 248, 2);
					// Each size byte includes a one-byte terminator, hence the minus 1. A stored 6
					// yields a 5-byte string, and the next string begins 6 bytes later.
					int titleSiz = WiRNSMain.ReplayByteToInt(GEData, 256, 1) - 1;
					int synSiz = WiRNSMain.ReplayByteToInt(GEData, 257, 1) - 1;
					int descSize = WiRNSMain.ReplayByteToInt(GEData, 258, 1) - 1;
					long textualNotifications = ReplayByteToLong(GEData, 236, 4);
					int recordedDuration2 = 0, trioAudioPID = 0;
					int extPos = 0;
					// Bits 0x40 and 0x20 insert optional 4-byte and 8-byte blocks before the text.
					// With both bits set, the text starts at 264 + 12 = 276.
					if ((textualNotifications & 0x40) > 0)
					{
						recordedDuration2 = WiRNSMain.ReplayByteToInt(GEData, 264 + extPos, 2);
						trioAudioPID = WiRNSMain.ReplayByteToInt(GEData, 264 + extPos + 2, 2);
						extPos = extPos + 4;
					}
					int unknownPID = 0, flags3 = 0, signalingPID = 0, signalingPIDType = 0;
					if ((textualNotifications & 0x20) > 0)
					{
						unknownPID = WiRNSMain.ReplayByteToInt(GEData, 264 + extPos, 2);
						flags3 = WiRNSMain.ReplayByteToInt(GEData, 264 + extPos + 2, 2);
						signalingPID = WiRNSMain.ReplayByteToInt(GEData, 264 + extPos + 4, 2);
						signalingPIDType = WiRNSMain.ReplayByteToInt(GEData, 264 + extPos + 6, 2);
						extPos = extPos + 8;
					}
					int startPos = 264 + extPos;
					string title = "", synop = "", desc = "";
					if (titleSiz > 0)
					{
						title = Encoding.Default.GetString(GEData, startPos, titleSiz);
					}
					startPos = startPos + titleSiz + 1;
					if (synSiz > 0)
					{
						synop = Encoding.Default.GetString(GEData, startPos, synSiz);
					}
					startPos = startPos + synSiz + 1;
					if (descSize > 0)
					{
						desc = Encoding.Default.GetString(GEData, startPos, descSize);
					}
					startPos = startPos + descSize + 1;
					int mnLen = WiRNSMain.ReplayByteToInt(GEData, 496, 4);
					int esrating = WiRNSMain.ReplayByteToInt(GEData, 564, 4);
					int fxruling = WiRNSMain.ReplayByteToInt(GEData, 568, 4);
					// Per-show policy is inferred only from this exact combination of duration,
					// flags2 and expiry values.
					if (vDuration == 65536 && flags2 == 0 && firstExpTime > 0)
					{
						policyPerShow = true;
					}
					// Entry types 2 and 4 take their titles from other places (a fixed field at
					// 572 or the web string), replacing the text title read above.
					if (gt == 2)
					{
						capPlayHead = WiRNSMain.ReplayByteToInt(GEData, 560, 4);
						l2 = 0;
						l2 = 0;
						for (; l2 < 64; l2++)
						{
							if (GEData[572 + l2] == 0x00)
							{
								break;
							}
						}
						title = Encoding.Default.GetString(GEData, 572, l2);
					}
					else if (gt == 4)
					{
						capPlayHead = WiRNSMain.ReplayByteToInt(GEData, 560, 4);
						title = webstring;
					}
					// Other types with a zero megaPlayDuration also fall back to the web string as
					// title.
					if ((megaPlayDuration == 0) && (gt != 2) && (gt != 4))
					{
						title = webstring;
					}
					// The arguments are positional, so their order must match the ReplayGuideEntry
					// constructor exactly. This call orders them differently from the 5000-format
					// call below.
					guideEntries.Add(new ReplayGuideEntry(ddate,
						title, synop, desc, vDurationSec, timesShown, gt,
						xpos, filesize, capPlayHead, capFirstPlayTime,
						crid, megaPlayDuration, ypos, progID,
						seriesID, originalAirDay, goodThru, originalAirMonth,
						startTime, firstExpTime,
						vDurationSec, vDuration, copyLen, 1, recordedDuration2,
						trioAudioPID, flags, policyPerShow, webstring, mnLen, eDate, esrating, fxruling,
						flags2, textualNotifications, unknownPID, flags3,
						signalingPID, signalingPIDType, lTime, megaPlayOffset));
					intArray[1]++;


				}
				catch (Exception e)
				{
					WiRNSMain.DebugLogger.Log(@"Load4kGuide: " + e);
				}
				GEData = new byte[0];
			}
			//Free space calc below uses actual info from RNPL3000.bin file
			//Dependant on only one item:
			int sizeDE = 444; //Total size of the DiskExtent structure ver 3
			//This is variable, but is currently always consistent... location of first DE structure
			int sizeDEOffset = WiRNSMain.ReplayByteToInt(data, 24, 4);
			//Length of the guideData - offset where DEs reside = remaining bytes for DE structures
			int guideDELength = 0;
			// Guards against a DiskExtent offset past the end of the file, which would otherwise
			// give a negative length.
			if (data.Length - sizeDEOffset >= 0)
			{
				guideDELength = data.Length - sizeDEOffset;
			}
			//Divide length by size of DE to determine number of DEs
			int numberOfDEs = guideDELength / sizeDE;
			//Total size of all DEs ... if data between here and the end of the file are 16 bytes, they should
			//be totalSize and spaceAvailable respectively.
			int totalLengthofAllDEs = numberOfDEs * sizeDE;
			// For example, 904 remaining bytes give 2 extents (888 bytes), leaving exactly 16.
			// totalSize is read at offset+888 and spaceAvailable at offset+896. Any other
			// remainder leaves both values unchanged.
			if (guideDELength == totalLengthofAllDEs + 16)
			{
				totalSize = ReplayByteToULong(data, sizeDEOffset + totalLengthofAllDEs, 8);
				spaceAvailable = ReplayByteToULong(data, sizeDEOffset + totalLengthofAllDEs + 8, 8);
			}
			data = new byte[0];
			return intArray;
		}

		/// <summary>
		/// Version-3 parser: record count at offset 16, list start at offset 32, and fixed 712-byte
		/// records. It returns the same read/parsed counts as the 4000-format parser.
		/// </summary>
		int[] Load5000FileGuide(string guideFile)
		{
			int[] result = new int[2];
			result[0] = 0;
			result[1] = 0;
			FileStream fs = File.OpenRead(guideFile);
			byte[] data = new byte[fs.Length];
			fs.Read(data, 0, (int)fs.Length);
			fs.Close();
			fs.Dispose();
			int recordCount = WiRNSMain.ReplayByteToInt(data, 16, 4);
			for (int i = 0; i < recordCount; i++)
			{
                byte[] record = new byte[712];
                // The list offset is re-read on each pass but is the same value every time; record
                // i starts at listOffset + i × 712.
                int listOffset = WiRNSMain.ReplayByteToInt(data, 32, 4);
				Array.Copy(data, listOffset + i * 712, record, 0, 712);
				result[0]++;
				try
				{
					int timesSeen = 0;
					bool policyPerShow = false;
					int gt = WiRNSMain.ReplayByteToInt(record, 4, 4);
					int flags = WiRNSMain.ReplayByteToInt(record, 8, 4);
					long startTime = ReplayByteToLong(record, 16, 4);
					int vDuration = WiRNSMain.ReplayByteToInt(record, 40, 2);
					int l2;
					for (l2 = 0; l2 < 8; l2++)
					{
						if (record[44 + l2] == 0x00)
						{
							break;
						}
					}
					string progID = Encoding.Default.GetString(record, 44, l2);
					for (l2 = 0; l2 < 8; l2++)
					{
						if (record[92 + l2] == 0x00)
						{
							break;
						}
					}
					string seriesID = Encoding.Default.GetString(record, 92, l2);
					int origAirD = WiRNSMain.ReplayByteToInt(record, 100, 4);
					int eDate = WiRNSMain.ReplayByteToInt(record, 108, 4);
					int firstExpTime = WiRNSMain.ReplayByteToInt(record, 112, 4);
					int vDurationSec = WiRNSMain.ReplayByteToInt(record, 116, 4);
					long textualNotifications = ReplayByteToLong(record, 120, 4);
					int recordedDuration2 = 0, trioAudioPID = 0;
					int extPos = 0;
					if ((textualNotifications & 0x40) > 0)
					{
						recordedDuration2 = WiRNSMain.ReplayByteToInt(record, 148 + extPos, 2);
						trioAudioPID = WiRNSMain.ReplayByteToInt(record, 148 + extPos + 2, 2);
						extPos = extPos + 4;
					}
					int unknownPID = 0, flags3 = 0, signalingPID = 0, signalingPIDType = 0;
					if ((textualNotifications & 0x20) > 0)
					{
						unknownPID = WiRNSMain.ReplayByteToInt(record, 148 + extPos, 2);
						flags3 = WiRNSMain.ReplayByteToInt(record, 148 + extPos + 2, 2);
						signalingPID = WiRNSMain.ReplayByteToInt(record, 148 + extPos + 4, 2);
						signalingPIDType = WiRNSMain.ReplayByteToInt(record, 148 + extPos + 6, 2);
						extPos = extPos + 8;
					}
					int unknown = WiRNSMain.ReplayByteToInt(record, 124, 4);
					int timesShown = WiRNSMain.ReplayByteToInt(record, 128, 4);
					int xpos = WiRNSMain.ReplayByteToInt(record, 132, 2);
					int titleSiz = WiRNSMain.ReplayByteToInt(record, 140, 1) - 1;
					int synSiz = WiRNSMain.ReplayByteToInt(record, 141, 1) - 1;
					int descSize = WiRNSMain.ReplayByteToInt(record, 142, 1) - 1;
					string title = "", synop = "", desc = "";
					int modTime = WiRNSMain.ReplayByteToInt(record, 380, 4);
					int megaPlayOffset = WiRNSMain.ReplayByteToInt(record, 516, 4);
					int megaPlayDuration = WiRNSMain.ReplayByteToInt(record, 520, 4);
					int capDuration = WiRNSMain.ReplayByteToInt(record, 572, 4);
					int capFirstPlayTime = WiRNSMain.ReplayByteToInt(record, 576, 4);
					int entryType = WiRNSMain.ReplayByteToInt(record, 580, 4);
					int expPolicy = WiRNSMain.ReplayByteToInt(record, 584, 4);
					int expFlags = WiRNSMain.ReplayByteToInt(record, 588, 4);
					int expTimeout = WiRNSMain.ReplayByteToInt(record, 592, 4);
					int flags18 = WiRNSMain.ReplayByteToInt(record, 596, 1);
					int flags19 = WiRNSMain.ReplayByteToInt(record, 597, 1);
					int flags20 = WiRNSMain.ReplayByteToInt(record, 598, 1);
					int flags21 = WiRNSMain.ReplayByteToInt(record, 599, 1);
					// Bit 5 of flags21 clears the persistent per-show value. For example, flags21
					// = 0x20 gives 0, and flags21 = 0x00 keeps 1.
					int persistentPerShow = 1;
					if (((flags21 >> 5) & 0x01) == 1)
					{
						persistentPerShow = 0;
					}
					int esrating = WiRNSMain.ReplayByteToInt(record, 600, 4);
					int fxruling = WiRNSMain.ReplayByteToInt(record, 604, 4);
					l2 = 0;
					for (; l2 < 48; l2++)
					{
						if (record[608 + l2] == 0x00)
						{
							break;
						}
					}
					string webString = Encoding.Default.GetString(record, 608, l2);
					long recordedSeriesId = ReplayByteToLong(record, 688, 8);
					// Per-show policy here depends on capFirstPlayTime, fxruling and expFlags, a
					// different rule from the 4000 format.
					if (capFirstPlayTime == 65536 && fxruling > 0 && expFlags == 0)
					{
						policyPerShow = true;
					}
					// Types 1 and 3 carry inline text after the optional blocks at 148 + extPos,
					// and timesSeen comes from offset 116.
					if (entryType == 1 || entryType == 3)
					{
						timesSeen = WiRNSMain.ReplayByteToInt(record, 116, 4);
						int startPos = 148 + extPos;
						// A size byte of 0 becomes -1 after the terminator adjustment. Clamping to
						// 0 yields an empty string, and the position still advances by one
						// terminator byte.
						if (titleSiz < 0) titleSiz = 0;
						title = Encoding.Default.GetString(record, startPos, titleSiz);
						startPos = startPos + titleSiz + 1;
						if (synSiz < 0) synSiz = 0;
						synop = Encoding.Default.GetString(record, startPos, synSiz);
						startPos = startPos + synSiz + 1;
						if (descSize < 0) descSize = 0;
						desc = Encoding.Default.GetString(record, startPos, descSize);
					}
					else if (entryType == 2)
					{
						// Type 2 reads timesSeen from offset 512 and a NUL-terminated title of up
						// to 48 bytes at 524.
						timesSeen = WiRNSMain.ReplayByteToInt(record, 512, 4);
						l2 = 0;
						for (; l2 < 48; l2++)
						{
							if (record[524 + l2] == 0x00)
							{
								break;
							}
						}
						title = Encoding.Default.GetString(record, 524, l2);
					}
					else if (entryType == 4)
					{
						timesSeen = WiRNSMain.ReplayByteToInt(record, 512, 4);
						title = webString;
					}
					// Non-type-2/4 entries with no eDate use the web string as their title,
					// replacing any inline title.
					if ((eDate == 0) && (entryType != 2) && (entryType != 4))
					{
						title = webString;
					}
					// Positional argument order must match the ReplayGuideEntry constructor for
					// this format; any added field needs the matching slot.
					guideEntries.Add(new ReplayGuideEntry(timesShown,
						title, synop, desc, capDuration, flags18, entryType,
						unknown, xpos, timesSeen, firstExpTime, startTime, fxruling, eDate, vDuration, progID, seriesID,
						flags20, flags19, flags21,
						recordedSeriesId,
						capDuration, capFirstPlayTime, expTimeout, persistentPerShow, recordedDuration2, trioAudioPID, expPolicy,
						policyPerShow, webString, modTime, gt, megaPlayOffset, megaPlayDuration, esrating, expFlags, textualNotifications,
						unknownPID, flags3, signalingPID, signalingPIDType, flags, origAirD));
					result[1]++;
				}
				catch (Exception e)
				{
					WiRNSMain.DebugLogger.Log(@"Load5kGuide: " + e);
				}
				record = new byte[0];
			}
			data = new byte[0];
			return result;
		}
		/// <summary>
		/// WebClient with a read/write timeout. No keep-alive: no idle connection is kept for reuse
		/// between guide requests.
		/// </summary>
		class MyWebClient : WebClient
		{
			/// <summary>
			/// Applied as ReadWriteTimeout in milliseconds to each request this client creates.
			/// </summary>
			private int timeout;
			public MyWebClient(int timeout)
			{
				this.timeout = timeout;
			}

			protected override WebRequest GetWebRequest(Uri address)
			{
				HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
				// ReadWriteTimeout limits each read or write on the response stream, which bounds
				// a stalled guide download.
				request.ReadWriteTimeout = this.timeout;
				request.KeepAlive = false;

				return request;
			}
		}
	}
}
