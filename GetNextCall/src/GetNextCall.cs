/*
 * Builds the plain-text HTTP/1.1 reply to the one listed request path, telling a caller when to
 * call back and over what window. HandleMessage takes the serial from the request headers and the
 * caller's address, then SetVariables reads a start time and per-replay delays from the registry.
 * SetVariables shifts that start by the delay GetReplayTime sums for replays queued ahead of the
 * serial and formats "time" and "wtime" lines. The constructor runs CheckShellcmds to make sure
 * the shellcmds file holds the NetworkUpdateTime line, then logs how the window start is
 * configured. Config, the replay list, paths and loggers are static members of WiRNSMain.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using WiRNS.Replay;
using Microsoft.Win32;

namespace WiRNS {
	public class GetNextCall {
		private static int CAP_HANDLES_GET = 2;
		private static int VERSION_HANDLES_HTTP11 = 0xb;
		private static int wperc1 = 55;
		private static int wperc2 = 35;
		private static int wperc3 = 6;
		private static int wperc4 = 4;
		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_GET;
		}

		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_HTTP11;
		}

		public string[] GetHTTPRequests()
		{
			string[] list = new string[1];
			list[0] = "/cgi-bin/2.0/getnextcall.pl";

			return list;
		}

		public void SetRNSIP(string rnsip)
		{
		}

		public void SetRNSPort(int rnsport)
		{
		}

		public void SetDelimeter(string delimeter)
		{
		}

		public void SetDBDSN(string dsn)
		{
		}

		public byte[] HandleMessage(string message, byte[] data, Socket handler)
		{
			string ReplaySerial;
			string data1;
			string to;

			// Parse the serial from the query
			string[] headers = message.Split('\n');
			WiRNSMain.WiRNSLogger.Log("[PLUGIN] GetNextCall initialized.");

			// Create response
			string date = String.Format("{0:r}", DateTime.Now.ToUniversalTime());
			to = handler.RemoteEndPoint.ToString();
			if (to.IndexOf(":") >= 0) {
				to = to.Substring(0, to.IndexOf(":"));
			}
			ReplaySerial = WiRNSMain.GetSerialNumber(headers);
			to = ( to.Length > 0 ) ? " to " + to : "";
			data1 = SetVariables(ReplaySerial, to);
			// The body holds only digits, letters, commas, semicolons and CRLF, so its character
			// count serves as the Content-Length byte count.
			return Encoding.Default.GetBytes(
				"HTTP/1.1 200 OK\r\n" +
					"Date: " + date + "\r\n" +
					"Server: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\n" +
					"Content-Length: " + data1.Length + "\r\n" +
					"Content-Type: text/plain\r\n\r\n" +  data1);
		}

		private string SetVariables (string ReplaySerial, string to) {
			int NextCallStartTime = 7200; // window start time in seconds after midnight!!!
			int NextCallWindow = 720;     // window nominal width is 12 minutes (replay time)
			int networkUnitDelay = 480;   // delay for each replay requiring the network
			int dialupUnitDelay = 960;    // delay for each replay requiring a dial up

			RegistryKey sysrnsKey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");

			if ( WiRNSMain.config.forceGNC ) {
				// web server UTC+0 time for first NextCallUpdate
				string GNCTime = ( string )sysrnsKey.GetValue("GetNextCall", "02:00");
				string[] hms = GNCTime.Split(':');
				// The registry value is "HH:MM" in seconds from midnight, so the default "02:00"
				// gives 7200.
				NextCallStartTime = Convert.ToInt32(hms[0])*60*60 + Convert.ToInt32(hms[1])*60;
			} else {
				string GuideTimer = (string)sysrnsKey.GetValue("GuideTimer");
				int StartTimeMin = Convert.ToInt32((string)sysrnsKey.GetValue("NextCallStartTime", "45"));
				// Elements 1 and 2 are read as hours and minutes, so the value needs one leading
				// token before the time; "X 03:15" with the default 45 gives 10800+900+2700 =
				// 14400.
				string[] StartTimeArr = GuideTimer.Split(' ', ':');
				NextCallStartTime = Convert.ToInt32(StartTimeArr[1])*60*60
				                    + Convert.ToInt32(StartTimeArr[2])*60
				                    + StartTimeMin*60;
			}
			try {
				// The registry holds minutes; a non-numeric value falls back to 8 minutes (480 s).
				networkUnitDelay = Convert.ToInt32((string)sysrnsKey.GetValue("networkUnitDelay", "8"))*60; 
			} catch {
				networkUnitDelay = 480;
			}
			try {
				dialupUnitDelay = Convert.ToInt32((string)sysrnsKey.GetValue("dialupUnitDelay", "16"))*60;
			} catch {
				dialupUnitDelay = 960;
			}

			int cnt = WiRNSMain.replays.Count;
			// For "*NONE*", GetReplayTime returns the delay summed over the whole replay list,
			// which is the length of the full queue.
			int NoneLength = GetReplayTime("*NONE*",
			                               networkUnitDelay, dialupUnitDelay);
			// If the start plus the whole queue plus the window would pass midnight (86400 s), the
			// day's calls move to 600 s.
			if ((NextCallStartTime + NoneLength + NextCallWindow) > 86400)
				NextCallStartTime = 600; // start at 00:10:00 UTC+0
			int ReplayOffset = GetReplayTime(ReplaySerial,
			                                 networkUnitDelay, dialupUnitDelay);

			// An unknown serial goes after the whole queue plus one network delay. Example: start
			// 7200, NoneLength 1440, delay 480 gives 9120, and with 2 replays the window is 1200
			// s.
			if ( ReplayOffset < 0 ) {
				// a negative value means that ReplaySerial is not yet in the replays list
				NextCallWindow = 600 * cnt; // allow 10 minutes per replay
				NextCallStartTime = NextCallStartTime + NoneLength + networkUnitDelay;
				if ( NextCallStartTime > 86400 ) NextCallStartTime -= 86400;
			} else {
				NextCallWindow    = 720;
				NextCallStartTime = NextCallStartTime + ReplayOffset;
			}
			WiRNSMain.WiRNSLogger.Log("[PLUGIN] GetNextCall Time: "
			                                        + String.Format("{0:00}:{1:00}",
			                                                        NextCallStartTime/3600,
			                                                        ((NextCallStartTime-((NextCallStartTime/3600)*3600))/60))
			                                        + " for " + (NextCallWindow/60) + " min"
			                                        + to + ".");
			// The window is cut into four equal slices weighted 55/35/6/4, which sum to 100.
			int time1 = NextCallWindow/4;
			string _buffer = "time=" + NextCallStartTime + "," + NextCallWindow + "\r\n" +
				"wtime=" + time1 + ',' + wperc1 + ';'
				+time1 + ',' + wperc2 + ';'
				+time1 + ',' + wperc3 + ';'
				+time1 + ',' + wperc4 + "\r\n" ;
			return _buffer;
		}

		private void CheckShellcmds()
		{
			string Shellcmds = WiRNSMain.aPath+"\\shellcmds";
			string rNUTime = "regedit setval SysConfig/NetworkUpdateTime Anytime 0";
			try
			{
				if (!File.Exists(Shellcmds))
				{
					StreamWriter sw = new StreamWriter(File.Create(Shellcmds), Encoding.Default);
					sw.WriteLine(rNUTime);
					sw.Flush();
					sw.Close();
				}
				else
				{
					// The command is appended only if no line equals it exactly; each append first
					// replaces the .bak copy with the current file.
					bool changeshellcmds = true;
					string line;
					StreamReader sr = new StreamReader(Shellcmds, Encoding.Default);
					while( ( line = sr.ReadLine() ) != null )
					{
						if (line == rNUTime)
						{
							changeshellcmds = false;
							break;
						}
					}
					sr.Close();
					sr = null;
					
					if (changeshellcmds)
					{
						if ( File.Exists ( Shellcmds + ".bak" ) )
						{
							File.Delete ( Shellcmds + ".bak" );
						}
						File.Copy ( Shellcmds, Shellcmds +".bak" );
						StreamWriter sw = File.AppendText(Shellcmds);
						// The leading CRLF keeps the new command on its own line even if the
						// file's last line has no newline.
						sw.WriteLine("\r\n"+rNUTime);
						sw.Flush();
						sw.Close();
					}
				}
			}
			catch (Exception e)
			{
				WiRNSMain.DebugLogger.Log("Check shellcmds: "+e);
			}
		}

		private int GetReplayTime(string ReplaySerial,
		                          int networkUnitDelay, int dialupUnitDelay) {
			Int32 total = 0;

			for (int i = 0; i < WiRNSMain.replays.Count; i++)
			{
				// Index order of the replay list is the call order. Each earlier replay adds
				// networkUnitDelay if its rtvtype is at least 4000 and dialupUnitDelay otherwise.
				// Example: a dial-up entry then a network entry put the third replay at 960+480 =
				// 1440 s.
				ReplayType replayE = (ReplayType)WiRNSMain.replays.GetByIndex(i);
				if ( replayE.serial == ReplaySerial )
					return total;
				if ( replayE.rtvtype != 4998  &&  replayE.rtvtype != 4999 ) {
					// exclude mail.rtv (4998) and tippingpt.rtv (4999) for WMC
					total += ( replayE.rtvtype >= 4000 )
						? networkUnitDelay : dialupUnitDelay;
				}
			}
			// An unmatched "*NONE*" returns the full sum; any other unmatched serial returns -1.
			if ( ReplaySerial == "*NONE*" )
				return total;
			else return -1; // flags that ReplaySerial is not in WiRNSMain.replays
		}

		public GetNextCall()
		{
			// The registry values read here are only logged; SetVariables reads them again on each
			// request.
			CheckShellcmds(); // add "regedit setval SysConfig/NetworkUpdateTime Anytime 0" to shellcmds

			RegistryKey sysrnsKey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
			if ( WiRNSMain.config.forceGNC ) {
				// web server UTC+0 time for first NextCallUpdate
				string GNCTime = ( string )sysrnsKey.GetValue("GetNextCall", "02:00");
				WiRNSMain.WiRNSLogger.Log("[PLUGIN] GetNextCall window start is forced to start at " + GNCTime + " each day.");
			} else {
				int StartTimeMin = Convert.ToInt32((string)sysrnsKey.GetValue("NextCallStartTime", "45"));
				WiRNSMain.WiRNSLogger.Log("[PLUGIN] GetNextCall window start is " + StartTimeMin + " minutes after Guide Update Start Time");
			}

		}
	}
}
