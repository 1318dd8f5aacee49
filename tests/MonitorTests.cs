using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using WiRNS.Stubs;
using Xunit;

namespace WiRNS.Tests
{
	/// <summary>
	/// The monitor as its users run it: WiRNSMon.exe with a verb under Xvfb, from an install folder
	/// of its own (copies of the program's files) and with a registry of its own, which the
	/// WiRNS.exe it starts shares.
	/// </summary>
	public class MonitorTests : IDisposable
	{
		private string root = Path.Combine(Path.GetTempPath(), "wirns-monitor-" + Guid.NewGuid().ToString("N"));
		private string app;
		private string registry;

		public MonitorTests()
		{
			app = Path.Combine(root, "app");
			registry = Path.Combine(root, "registry");
			Directory.CreateDirectory(Path.Combine(app, "Plugins"));
			string bin = Path.Combine(Path.GetDirectoryName(typeof(MonitorTests).Assembly.Location), "..");
			foreach (string file in new string[] { "WiRNSMon.exe", "StartWirnsMinimized.bat", "WiRNS.exe", "WiRNS_Main.dll", "Finisar.SQLite.dll" })
				File.Copy(Path.Combine(bin, file), Path.Combine(app, file));
		}

		public void Dispose()
		{
			foreach (int pid in ServerPids())
			{
				try
				{
					Process.GetProcessById(pid).Kill();
				}
				catch (Exception) { }
			}
			Thread.Sleep(500);
			Directory.Delete(root, true);
		}

		private void Monitor(string verb)
		{
			Process monitor = new Process();
			monitor.StartInfo.FileName = "xvfb-run";
			monitor.StartInfo.Arguments = "-a -n " + new Random().Next(100, 900) + " mono " + Path.Combine(app, "WiRNSMon.exe") + " " + verb;
			monitor.StartInfo.UseShellExecute = false;
			monitor.StartInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			monitor.Start();
			Assert.True(monitor.WaitForExit(60000), "WiRNSMon " + verb + " did not end");
		}

		/// <summary>
		/// The WiRNS.exe processes of the install folder, as the start script runs them.
		/// </summary>
		private ArrayList ServerPids()
		{
			ArrayList pids = new ArrayList();
			foreach (string dir in Directory.GetDirectories("/proc"))
			{
				try
				{
					if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("WiRNS.exe\0" + app + "\0"))
						pids.Add(Convert.ToInt32(Path.GetFileName(dir)));
				}
				catch (Exception) { }
			}
			return pids;
		}

		private string RegistryFile(string key)
		{
			return Path.Combine(registry, "LocalMachine/software/wirns/" + key + "/values.xml");
		}

		/// <summary>
		/// configuration\running as the server's registry file has it; "" while the file is
		/// missing or being written.
		/// </summary>
		private string Running()
		{
			try
			{
				XmlDocument values = new XmlDocument();
				values.Load(RegistryFile("configuration"));
				return values.SelectSingleNode("/values/value[@name='running']").InnerText;
			}
			catch (Exception)
			{
				return "";
			}
		}

		/// <summary>
		/// Waits until one WiRNS.exe other than notPid runs and has set "running" to "1".
		/// </summary>
		private int WaitForServer(int notPid)
		{
			for (int i = 0; i < 100; i++)
			{
				ArrayList pids = ServerPids();
				if (pids.Count == 1 && (int)pids[0] != notPid && Running() == "1")
					return (int)pids[0];
				Thread.Sleep(200);
			}
			Assert.Fail("no new WiRNS.exe running: " + ServerPids().Count + " found");
			return 0;
		}

		[Fact]
		public void RestartStartsTheServerThenStopsItAndStartsANewOne()
		{
			Monitor("restart");
			int first = WaitForServer(0);

			Monitor("restart");
			int second = WaitForServer(first);
			Assert.False(ServerPids().Contains(first));
			Assert.Contains("WiRNS starting in " + app, File.ReadAllText(Path.Combine(app, "wirns.log")));
		}

		private static void WriteFile(string path, string text, DateTime time)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			File.SetLastWriteTime(path, time);
		}

		[Fact]
		public void UpdateCheckInstallsTheNewerFilesOfTheManifestAndDeletesTheOnesItNames()
		{
			string served = Path.Combine(root, "updates");
			WriteFile(Path.Combine(served, "files3.txt"), "# List of current WiRNS files\nkeep.txt\nsame.txt\nPlugins/New.dll\ndelete Plugins/Old.dll\n", DateTime.Now.AddHours(-1));
			WriteFile(Path.Combine(served, "keep.txt"), "new", new DateTime(2024, 1, 1));
			WriteFile(Path.Combine(served, "same.txt"), "served", new DateTime(2021, 1, 1));
			WriteFile(Path.Combine(served, "Plugins/New.dll"), "new", new DateTime(2024, 1, 1));
			WriteFile(Path.Combine(app, "keep.txt"), "old", new DateTime(2020, 1, 1));
			WriteFile(Path.Combine(app, "same.txt"), "local", DateTime.Now);
			WriteFile(Path.Combine(app, "Plugins/Old.dll"), "old", new DateTime(2020, 1, 1));
			int port = ServerFixture.FreePort();
			UpdateServer server = new UpdateServer(served, port);
			WriteFile(RegistryFile("updates"), "<values>\n<value name=\"UpdateServerPath\"\ntype=\"string\">http://127.0.0.1:" + port + "/</value>\n</values>\n", DateTime.Now);

			Monitor("updatequiet");
			server.Stop();

			Assert.Equal("new", File.ReadAllText(Path.Combine(app, "keep.txt")));
			Assert.Equal("local", File.ReadAllText(Path.Combine(app, "same.txt")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(app, "Plugins/New.dll")));
			Assert.False(File.Exists(Path.Combine(app, "Plugins/Old.dll")));
			Assert.True(File.Exists(Path.Combine(app, "files3.txt")));
			Assert.False(server.Sent.Contains("same.txt"));
		}
	}
}
