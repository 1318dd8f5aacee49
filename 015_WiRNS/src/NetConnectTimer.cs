using System;
using System.Threading;
using Microsoft.Win32;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// Runs the scheduled Net Connect: with configuration\NetConnect "true", every unit connects
	/// at configuration\NetConnectTime, "days|HH:MM" (days: 1 Sunday, 2 Monday, ... 64
	/// Saturday, added up). The settings are read afresh at every check, every ten seconds.
	/// </summary>
	public class NetConnectTimer
	{
		public Thread NCThread;
		private ManualResetEvent stopped = new ManualResetEvent(false);

		public void Start()
		{
			stopped.Reset();
			NCThread = new Thread(new ThreadStart(Run));
			NCThread.IsBackground = true;
			NCThread.Start();
		}

		public void Stop()
		{
			stopped.Set();
			NCThread.Join();
		}

		private void Run()
		{
			string lastRun = "";
			while (!stopped.WaitOne(10000))
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
				bool enabled = Convert.ToBoolean((string)key.GetValue("NetConnect", "false"));
				string[] time = ((string)key.GetValue("NetConnectTime", "1|11:11")).Split('|');
				key.Close();
				DateTime now = DateTime.Now;
				string minute = now.ToString("yyyyMMddHHmm");
				if (enabled && ((Convert.ToInt32(time[0]) >> (int)now.DayOfWeek) & 1) == 1 && time[1].PadLeft(5, '0') == now.ToString("HH:mm") && minute != lastRun)
				{
					lastRun = minute;
					WiRNSMain.WiRNSLogger.Log("Scheduled Net Connect.");
					new NetConnect().ConnectAll();
				}
			}
		}
	}
}
