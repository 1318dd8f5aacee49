using System;
using System.IO;
using System.Globalization;
using System.Net;
using Microsoft.Win32;
using WiRNS.Logger;
using WiRNS.Server;
using WiRNS.EventProcessing;

namespace WiRNS
{
	/// <summary>
	/// The start and stop of the server: the data folder, the logs, the configuration, the
	/// databases and the servers that WiRNS.exe sets going.
	/// </summary>
	public partial class WiRNSMain
	{
		public static Configuration config;
		public static FileLogger WiRNSLogger;
		public static FileLogger DebugLogger;
		public static FileLogger SQLLogger;
		public static string aPath;
		public static DateTimeFormatInfo dtf;
		public static CultureInfo ci;
		public static bool debugMode = false;
		public static ReplayNetworkServer wirnsServer = null;
		private static ReplayNetworkServer configServer = null;
		private static ReplayNetworkServer ispServer = null;

		/// <summary>
		/// dataPath is the folder of the databases and logs (aPath); the plugins are always read
		/// from the Plugins folder beside WiRNS_Main.dll.
		/// </summary>
		public static void Start(string dataPath)
		{
			aPath = dataPath;
			StartWiRNSLog();
			CheckRegistry.CheckReg(false);
			RegistryKey configKey = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration");
			debugMode = (string)configKey.GetValue("debugMode", "false") == "true";

			ci = new CultureInfo(CultureInfo.CurrentCulture.Name);
			dtf = (DateTimeFormatInfo)ci.DateTimeFormat.Clone();
			string format = (string)configKey.GetValue("DateFormat", "");
			if (format != "")
				dtf.ShortDatePattern = format;
			format = (string)configKey.GetValue("TimeFormat", "");
			if (format != "")
			{
				dtf.LongTimePattern = format;
				dtf.ShortTimePattern = format.Replace(":ss", "");
			}
			configKey.Close();

			WiRNSLogger = new FileLogger();
			DebugLogger = new FileLogger(aPath + @"\wirns.debug.log", false, true, debugMode);
			SQLLogger = new FileLogger(aPath + @"\wirns.sql.log", false, debugMode);
			WiRNSLogger.Log("WiRNS starting in " + aPath);
			SetWebProxy();

			config = new Configuration();
			DBCreate.CreateDatabase(false);
			LoadDeviceNames();
			BuildPathList();
			Events.LoadEvents();
			RefreshReplays();
			FindPlugins();
			SetSecurity();
			JITCount = config.JITFactor;
			SetPageColors();
			BuildToDoBitmaps();
			LoadRealTodo();
			StartTodoTimer();
			ReStartUpdateTimer();
			myNetConnectTimer = new NetConnectTimer();
			myNetConnectTimer.Start();

			string delimeter = Path.DirectorySeparatorChar.ToString();
			configServer = new ReplayNetworkServer("127.0.0.1", 8923, false, delimeter);
			configServer.Start();
			if (config.configured)
			{
				wirnsServer = new ReplayNetworkServer(config.wirnsip, config.wirnsportnum, true, delimeter);
				wirnsServer.Start();
				if (config.ispportnum > 0)
				{
					ispServer = new ReplayNetworkServer(config.wirnsip, config.ispportnum, false, delimeter);
					ispServer.Start();
				}
			}
			configKey = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration");
			configKey.SetValue("WiRNSStartTime", DateTime.Now.ToString());
			configKey.SetValue("running", "1");
			configKey.Close();
			StartGuideTimer();
			StartEmail();
			Events.StartTimer();
		}

		/// <summary>
		/// The proxy of the program's own web requests (WebRequest, WebClient), from the values
		/// under Software\WiRNS\WebProxy that /manage/ConfigureProxy saves: UseProxy "true" goes
		/// through ProxyHost:ProxyPort (with ProxyUser, ProxyPassword and ProxyDomain when a user
		/// is given; a host or port that is not valid is logged and not used), winProxy "true"
		/// (the page's "Don't check/use Windows proxy settings") direct, else through the
		/// system's proxy.
		/// </summary>
		public static void SetWebProxy()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\WebProxy");
			IWebProxy proxy = WebRequest.GetSystemWebProxy();
			if ((string)key.GetValue("UseProxy", "false") == "true")
			{
				try
				{
					WebProxy webProxy = new WebProxy((string)key.GetValue("ProxyHost", ""), Convert.ToInt32((string)key.GetValue("ProxyPort", "8080")));
					if ((string)key.GetValue("ProxyUser", "") != "")
						webProxy.Credentials = new NetworkCredential((string)key.GetValue("ProxyUser"), (string)key.GetValue("ProxyPassword", ""), (string)key.GetValue("ProxyDomain", ""));
					proxy = webProxy;
				}
				catch (FormatException)
				{
					WiRNSLogger.Log("The proxy " + key.GetValue("ProxyHost", "") + ":" + key.GetValue("ProxyPort", "") + " is not valid; it is not used.");
				}
			}
			else if ((string)key.GetValue("winProxy", "false") == "true")
				proxy = null;
			key.Close();
			WebRequest.DefaultWebProxy = proxy;
		}

		public static void Stop()
		{
			ReplayNetworkServer[] servers = { wirnsServer, ispServer, configServer };
			foreach (ReplayNetworkServer server in servers)
			{
				if (server != null)
					server.Stop();
			}
			wirnsServer = ispServer = configServer = null;
			myGuideTimer.Stop();
			myNetConnectTimer.Stop();
			StopTodoTimer();
			Email.StopEmailTimer();
			Events.StopTimer();
			RegistryKey configKey = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration");
			configKey.SetValue("running", "0");
			configKey.Close();
			WiRNSLogger.Log("WiRNS stopped.");
			WiRNSLogger.Close();
			DebugLogger.Close();
			SQLLogger.Close();
		}
	}
}
