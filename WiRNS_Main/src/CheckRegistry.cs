using System;
using Microsoft.Win32;

namespace WiRNS {
	/// <summary>
	/// The check of the registry at the monitor's and the server's start.
	/// </summary>
	public class CheckRegistry {
		/// <summary>
		/// The keys under Software\WiRNS that the server and its plugins open without creating them.
		/// </summary>
		private static string[] keys = { "configuration", @"configuration\pageformat", @"configuration\splash", "email", "plugins", "ppv", "updates", "Photos", "VLC", "WebProxy" };
		
		/// <summary>
		/// Creates those keys where they are missing, and the programs-run-at-logon key that the
		/// admin page reads and that Windows always has. The monitor calls it with false; what
		/// true asked for is not known, so it changes nothing here.
		/// </summary>
		public static void CheckReg(bool check) {
			foreach (string key in keys) {
				Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\" + key).Close();
			}
			Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Close();
		}
	}
}
