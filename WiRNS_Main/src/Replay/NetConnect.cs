using System;
using System.Threading;
using Finisar.SQLite;
using Microsoft.Win32;
using WiRNS.EventProcessing;

namespace WiRNS.Replay
{
	/// <summary>
	/// Makes a unit connect to its service now, as its user would from the unit's menu: the
	/// keys go to the unit as remote-control codes (/httputils-sendciomessage). With
	/// configuration\netPowerDown on, the unit is then switched off.
	/// </summary>
	public class NetConnect
	{
		/// <summary>
		/// Menu, Setup (4), Connect now (1), Select; then Power.
		/// </summary>
		private static string[] connectKeys = { "20", "184", "181", "26" };
		private const string PowerKey = "0";
		private string ip;

		public NetConnect()
		{
		}

		public NetConnect(string ip)
		{
			this.ip = ip;
		}

		/// <summary>
		/// Connects the unit at ip in the background.
		/// </summary>
		public void Start()
		{
			Thread thread = new Thread(new ThreadStart(Connect));
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Connects every enabled unit on the network (4000 and up, not a server, not remote).
		/// </summary>
		public void ConnectAll()
		{
			WiRNSMain.Replays list = WiRNSMain.replays;
			for (int i = 0; i < list.Count; i++)
			{
				ReplayType replay = (ReplayType)list.GetByIndex(i);
				if (replay.enabled && replay.rtvtype >= 4000 && replay.rtvtype != 4998 && replay.rtvtype != 4999 && !replay.RemoteReplay)
					new NetConnect(replay.ip).Start();
			}
		}

		private void Connect()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");
			bool powerDown = Convert.ToBoolean((string)key.GetValue("netPowerDown", "true"));
			key.Close();
			bool ok = true;
			try
			{
				foreach (string code in connectKeys)
					SendKey(code);
				if (powerDown)
					SendKey(PowerKey);
				ReplayType replay = WiRNSMain.FindReplay(ip);
				if (replay != null)
				{
					replay.lastNetConnect = DateTime.Now.ToString("G", WiRNSMain.dtf);
					SQLiteConnection conn = WiRNSMain.OpenDatabase();
					SQLiteCommand cmd = conn.CreateCommand();
					cmd.CommandText = "UPDATE replays SET lastNetConnect = ? WHERE name = ?";
					WiRNSMain.SetSqlParameters(cmd, replay.lastNetConnect, replay.name);
					cmd.ExecuteNonQuery();
					conn.Close();
				}
				WiRNSMain.WiRNSLogger.Log("Net Connect initiated for " + ip + ".");
			}
			catch (Exception e)
			{
				ok = false;
				WiRNSMain.WiRNSLogger.Log("Net Connect failed for " + ip + ".");
				WiRNSMain.DebugLogger.Log("NetConnect: " + e);
			}
			Events.TriggerEvents("Net Connect", ok);
		}

		private void SendKey(string code)
		{
			HTTPClient.GetAsString("http://" + ip + "/httputils-sendciomessage?cioc=" + code, 10000);
			Thread.Sleep(500);
		}
	}
}
