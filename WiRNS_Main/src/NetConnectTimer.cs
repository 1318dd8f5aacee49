using System;
using System.Threading;
using Microsoft.Win32;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// Runs the scheduled Net Connect: with configuration\NetConnect "true", every unit connects
	/// at configuration\NetConnectTime, "days|HH:MM" (days: 1 Sunday, 2 Monday, ... 64
	/// Saturday, added up), checked every ten seconds. The settings are read when the timer
	/// starts; a change of them starts a new timer.
	/// </summary>
	public class NetConnectTimer
	{
		public Thread NCThread;
		private ManualResetEvent stopped = new ManualResetEvent(false);
		private bool enabled;
		private string[] time;

		public void Start()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			enabled = Convert.ToBoolean((string)key.GetValue("NetConnect", "false"));
			time = ((string)key.GetValue("NetConnectTime", "1|11:11")).Split('|');
			key.Close();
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
