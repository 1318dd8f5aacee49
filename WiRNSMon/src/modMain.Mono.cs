using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Mono.Unix;

namespace WiRNS
{
	/// <summary>
	/// What the monitor needs to find WiRNS.exe and share the registry with it under Mono.
	/// </summary>
	public partial class modMain
	{
		/// <summary>
		/// The WiRNS processes: those named WiRNS, as Process.GetProcessesByName("WiRNS") finds
		/// them, and, since Mono names a program started as "mono WiRNS.exe" after mono, the
		/// processes whose command line runs the WiRNS.exe in WiRNSPath (read from /proc, a relative
		/// path against the process's own working folder). One pass over the processes, as the
		/// running check asks every second.
		/// </summary>
		private static Process[] GetWiRNSProcesses()
		{
			ArrayList found = new ArrayList();
			bool proc = Directory.Exists("/proc/self");
			string exe = Path.GetFullPath(Path.Combine(WiRNSPath, "WiRNS.exe"));
			foreach (Process p in Process.GetProcesses())
			{
				try
				{
					if (string.Compare(p.ProcessName, "WiRNS", true) == 0)
						found.Add(p);
					else if (proc)
					{
						foreach (string arg in File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0'))
						{
							if (arg.EndsWith("WiRNS.exe", StringComparison.OrdinalIgnoreCase)
								&& string.Compare(Path.GetFullPath(Path.Combine(UnixPath.ReadLink("/proc/" + p.Id + "/cwd"), arg)), exe, true) == 0)
							{
								found.Add(p);
								break;
							}
						}
					}
				}
				catch { }
			}
			return (Process[])found.ToArray(typeof(Process));
		}

		/// <summary>
		/// A registry key the monitor keeps for its whole run, as regKey and regKeyUpdates. Mono
		/// reads a key from its file once and keeps that view while any RegistryKey of it is open,
		/// writing changes out only when it is flushed or closed; a key held open would never show
		/// the "running" value WiRNS.exe writes, nor WiRNS.exe the monitor's. So each read and write
		/// opens the key, uses it and closes it, as one process sees another's writes on Windows.
		/// A RegistryKey assigned to it gives its name and is closed.
		/// </summary>
		private class RegistryValues
		{
			private string name;

			public static implicit operator RegistryValues(RegistryKey key)
			{
				if (key == null)
					return null;
				RegistryValues values = new RegistryValues();
				values.name = key.Name.Substring(key.Name.IndexOf('\\') + 1);
				key.Close();
				return values;
			}

			public object GetValue(string valueName, object defaultValue)
			{
				// Writable where it may be, as the key it stands in for was: a read-only key of the
				// same name, as the timer's, would share Mono's entry, and closing one ends the other.
				RegistryKey key = Registry.LocalMachine.OpenSubKey(name, CanWriteReg);
				object value = key.GetValue(valueName, defaultValue);
				key.Close();
				return value;
			}

			public void SetValue(string valueName, object value)
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(name, true);
				key.SetValue(valueName, value);
				key.Close();
			}
		}
	}
}
