using System;
using System.Threading;
using Microsoft.Win32;

namespace WiRNS
{
	/// <summary>
	/// Runs the guide update at the time in registry value configuration\GuideTimer
	/// ("yyyy-MM-dd HH:mm:ss"), then a day later, and so on.
	/// </summary>
	public class GuideTimer
	{
		public Thread GTUThread;
		private ManualResetEvent stopped = new ManualResetEvent(false);

		public GuideTimer()
		{
			GTUThread = new Thread(new ThreadStart(Run));
			GTUThread.IsBackground = true;
		}

		public void Start()
		{
			GTUThread.Start();
		}

		public void Stop()
		{
			stopped.Set();
			GTUThread.Join();
		}

		private void Run()
		{
			while (true)
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
				DateTime next = Convert.ToDateTime((string)key.GetValue("GuideTimer"));
				key.Close();
				TimeSpan wait;
				while ((wait = next - DateTime.Now) > TimeSpan.Zero)
				{
					if (stopped.WaitOne(wait))
						return;
				}
				WiRNSMain.AdjustGuideTime();
				WiRNSMain.UpdateGuideManual();
			}
		}
	}
}
