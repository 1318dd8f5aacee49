/*
 * Serves a plugin's management web pages by listing the paths it answers, and keeps the server
 * address, port and delimiter it is handed in static fields that every instance shares.
 * UpdateGuide starts a manual guide update on a background thread only if the server is not busy,
 * no registry block time lies ahead and no earlier update thread is still alive. DoGuideUpdate
 * waits for that update to finish and then sets the status back to idle. StartTimer runs Update
 * once and then every hour, and Update sends the encrypted ISN and port to an RDDNS host, falling
 * back once to the production host.
 */
using System;
using WiRNS;
using WiRNS.Replay;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using Microsoft.Win32;

namespace WiRNS
{
	public partial class ServerManagementPlugin
	{
		private static String rnsip;

		private static int rnsport;
		/// <summary>
		/// Default value, used until SetDelimeter replaces it.
		/// </summary>
		private static String delimeter = "%3a";
		private static NetConnect myNetConnect;
		private System.Threading.Thread updateThread = null;


		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_BOTH;
		}

		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_BOTH;
		}

		public bool GetSecondaryWeb()
		{
			return secondaryWeb;
		}

		public string[] GetHTTPRequests()
		{
			// The array length must match the number of entries set below, so adding a path means
			// growing the array or the next index throws IndexOutOfRangeException.
			String[] HTTP_Requests = new string[38];
			HTTP_Requests[0] = "/manage/ConfigureWirns";
			HTTP_Requests[1] = "/manage/ConfigureReplays";
			HTTP_Requests[2] = "/manage/ConfigureDataDirect";
			HTTP_Requests[3] = "/manage/ConfigureProxy";
			HTTP_Requests[4] = "/manage/RestartServers";
			HTTP_Requests[5] = "/manage/ConfigurePPV";
			HTTP_Requests[6] = "/manage/GuideUpdate";
			HTTP_Requests[7] = "/manage/index";
			HTTP_Requests[8] = "/manage/RestartWirns";
			HTTP_Requests[9] = "/manage/RestartWirnsServer";
			HTTP_Requests[10] = "/manage/RestartConfigServer";
			HTTP_Requests[11] = "/manage/ViewLogFile";
			HTTP_Requests[12] = "/Device_Descr.xml";
			HTTP_Requests[13] = "/http_replay_guide-";
			HTTP_Requests[14] = "/httpfs-";
			HTTP_Requests[15] = "/httputils-sendciomessage";
			HTTP_Requests[16] = "/manage/CancelDownload";
			HTTP_Requests[17] = "/manage/CheckForUpdates";
			HTTP_Requests[18] = "/manage/Downgrade";
			HTTP_Requests[19] = "/manage/ConfigureUpdater";
			HTTP_Requests[20] = "/manage/RotateLogs";
			HTTP_Requests[21] = "/manage/ForceNetConnects";
			HTTP_Requests[22] = "/manage/BackupRegistry";
			HTTP_Requests[23] = "/manage/BackupDatabase";
			HTTP_Requests[24] = "/manage/RestoreDatabase";
			HTTP_Requests[25] = "/manage/Favorites";
			HTTP_Requests[26] = "/manage/ConfigureEmail";
			HTTP_Requests[27] = "/manage/ConfigureIVS";
			HTTP_Requests[28] = "/manage/ConfigureEvents";
			HTTP_Requests[29] = "/manage/Recordings";
			HTTP_Requests[30] = "/manage/ConfigVLC";
			HTTP_Requests[31] = "/manage/DeleteDNRA";
			HTTP_Requests[32] = "/manage/ConfigurePage";
			HTTP_Requests[33] = "/manage/ConfigurePaths";
			HTTP_Requests[34] = "/manage/ViewBackupLogFiles";
			HTTP_Requests[35] = "/manage/PickerPopup";
			HTTP_Requests[36] = "/manage/wirnsxml/";
			HTTP_Requests[37] = "/images/";
			return HTTP_Requests;
		}

		public void SetRNSIP(String l_rnsIp)
		{
			rnsip = l_rnsIp;
		}


		public void SetRNSPort(int l_rnsPort)
		{
			rnsport = l_rnsPort;
		}

		public void SetDelimeter(String l_delimeter)
		{
			delimeter = l_delimeter;
		}

		private void DoGuideUpdate()
		{
			try
			{
				// Starts the update, then checks every 5 seconds until WiRNSMain reports it has
				// finished.
				WiRNSMain.UpdateGuideManual();
				while (WiRNSMain.IsGuideUpdating())
				{
					Thread.Sleep(5000);
				}
				// Clearing the field lets the next UpdateGuide call create a new thread.
				if (updateThread != null)
				{
					updateThread = null;
				}
			}
			catch (System.Exception)
			{
			}
			// Placed after the try block, so the status goes back to idle even if the update
			// threw.
			WiRNSMain.SetStatus("IDLE", false);
		}

		private String UpdateGuide()
		{
			// A busy server skips everything below and gets the "Another update" reply.
			if (!WiRNSMain.wirnsBusy)
			{
				//DataDirect RevokeDate check
				try
				{
					RegistryKey regkey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
					// When the value is missing, the 1970 default gives a block time in the past,
					// so no block applies.
					String blockedTime = (String)regkey.GetValue("DDblockedTime", "1970-01-01 00:00:00");
					DateTime expires = Convert.ToDateTime(blockedTime);
					// Both times are compared as Unix time, and the update is refused while the
					// current time is still before the block time.
					if (WiRNSMain.UnixTime(DateTime.Now) < WiRNSMain.UnixTime(expires))
					{
						return String.Format("<SCRIPT language=JavaScript>contentTop();</SCRIPT></DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">DataDirect blockedTime constraint of \"{0:g}\" in effect.  Refusing to start Manual Guide update.</FONT>", expires);
					}
					// A thread that is still alive falls through to the "Another update" reply, as
					// does any exception caught below.
					if (updateThread == null || !updateThread.IsAlive)
					{
						System.Threading.ThreadStart tStart = new System.Threading.ThreadStart(DoGuideUpdate);
						updateThread = new System.Threading.Thread(tStart);
						// As a background thread, it does not keep the process running at
						// shutdown.
						updateThread.IsBackground = true;
						updateThread.Start();
						return "<SCRIPT language=JavaScript>contentTop();</SCRIPT><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Manual Guide update initiated.</FONT>";
					}
				}
				catch (System.Exception)
				{
				}
			}
			return "<SCRIPT language=JavaScript>contentTop();</SCRIPT><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Another update is currently running.  Refusing to start another.</FONT>";
		}

		private void StartTimer()
		{
			if (WiRNSMain.doIVS)
			{
				Update();
				isnTimer = new System.Timers.Timer();
				// 60 × 60 × 1000 = 3,600,000 ms, which is one hour.
				isnTimer.Interval = 60 * 60 * 1000;
				isnTimer.Enabled = true;
				isnTimer.Elapsed += new System.Timers.ElapsedEventHandler(TriggerUpdate);
				isnTimer.Start();
			}
		}

		/// <summary>
		/// Service the IVS validation by using the RDDNSServlet
		/// </summary>
		private void Update()
		{
			String post = "";
			byte[] resp = null;
			RegistryKey regkey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
			if (WiRNSMain.doIVS && Convert.ToBoolean((String)regkey.GetValue("ur", "false".ToLower())))
			{
				ReplayType replay = WiRNSMain.FindReplay(WiRNSMain.config.wirnsip);
				if (replay != null)
				{
					// If no replay matches the server IP, the post stays empty and is still sent.
					post = "isn=" + replay.isn + "&port=" + replay.port;
				}
				// Try to send to local RDDNS
				String sendHost = WiRNSMain.config.rddns_production;
				bool hasLoaded = false;
				// When the local server has IVS loaded, the request goes to the server's own IP,
				// and a failure there is not retried.
				if (WiRNSMain.wirnsServer != null && WiRNSMain.IsIVSLoaded)
				{
					sendHost = WiRNSMain.config.wirnsip;
					hasLoaded = true;
				}
				else
				{
					try
					{
						// Looks up a host for the IVSProvider plugin, and uses the production host
						// if the lookup throws.
						sendHost = DNSProxy.getPluginHost(sendHost, "IVSProvider");
					}
					catch (System.Exception)
					{
						sendHost = WiRNSMain.config.rddns_production;
					}
				}
				bool tryAgain;
				do
				{
					tryAgain = false;
					try
					{
						// The post is encrypted and hex-encoded into the q parameter, and any
						// exception is treated as no response.
						resp = HTTPClient.Get("http://" + sendHost + "/rd/servlet/ul?q=" + ReplayCrypt.ByteArrayToHexString(ReplayCrypt.RDDNSEncrypt(post)));
					}
					catch (System.Exception)
					{
						resp = null;
					}
					// The loop runs at most twice. For example, if the backup host fails, sendHost
					// becomes the production host and the request is tried once more; if that also
					// fails, sendHost now equals production, so the failure is logged and the loop
					// ends.
					if (resp == null && !hasLoaded)
					{
						if (sendHost != WiRNSMain.config.rddns_production)
						{
							WiRNSMain.WiRNSLogger.Log("[PLUGIN] ServerManagement failed to contact backup RDDNS.  Perhaps it is down.  Trying main...");
							sendHost = WiRNSMain.config.rddns_production;
							tryAgain = true;
						}
						else
						{
							WiRNSMain.WiRNSLogger.Log("[PLUGIN] ServerManagement failed to update ISN via RDDNS.  Perhaps it is down...");
						}
					}
				} while (tryAgain);
			}
		}

		/// <summary>
		/// Method for triggering the update process.
		/// </summary>
		private void TriggerUpdate(Object sender, ElapsedEventArgs eArgs)
		{
			// Runs on each hourly timer tick.
			Update();
		}
	}
}
