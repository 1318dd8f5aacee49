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
		private DateTime next;

		/// <summary>
		/// Reads GuideTimer here, on the caller's thread: under Mono a key read on one thread
		/// while another thread opens it can come back without its values.
		/// </summary>
		public GuideTimer()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			next = Convert.ToDateTime((string)key.GetValue("GuideTimer"));
			key.Close();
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
				TimeSpan wait;
				while ((wait = next - DateTime.Now) > TimeSpan.Zero)
				{
					// A day at a time: WaitOne takes no more than about 24 days.
					if (stopped.WaitOne((wait > TimeSpan.FromDays(1)) ? TimeSpan.FromDays(1) : wait))
						return;
				}
				next = WiRNSMain.AdjustGuideTime(next);
				WiRNSMain.UpdateGuideManual();
			}
		}
	}
}
