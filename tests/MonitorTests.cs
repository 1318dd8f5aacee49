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
		private string display;
		private ArrayList started = new ArrayList();

		public MonitorTests()
		{
			app = Path.Combine(root, "app");
			registry = Path.Combine(root, "registry");
			Directory.CreateDirectory(Path.Combine(app, "Plugins"));
			string bin = Path.Combine(Path.GetDirectoryName(typeof(MonitorTests).Assembly.Location), "..");
			foreach (string file in new string[] { "WiRNSMon.exe", "StartWirnsMinimized.bat", "WiRNS.exe", "WiRNS_Main.dll", "Finisar.SQLite.dll", "Plugins/ServerManagementPlugin.dll" })
				File.Copy(Path.Combine(bin, file), Path.Combine(app, file));
		}

		public void Dispose()
		{
			foreach (Process process in started)
			{
				try
				{
					process.Kill();
				}
				catch (Exception) { }
			}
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
			if (display == null)
				StartX();
			Assert.True(Start("mono", Path.Combine(app, "WiRNSMon.exe") + " " + verb).WaitForExit(60000), "WiRNSMon " + verb + " did not end");
		}

		/// <summary>
		/// An X server of the test's own (Xvfb, on the first free display, which it names once it
		/// takes connections) for the programs Start runs. It does not reset when a client leaves:
		/// a client that comes during a reset is refused.
		/// </summary>
		private void StartX()
		{
			Process x = new Process();
			x.StartInfo.FileName = "Xvfb";
			x.StartInfo.Arguments = "-displayfd 1 -nolisten tcp -noreset";
			x.StartInfo.UseShellExecute = false;
			x.StartInfo.RedirectStandardOutput = true;
			x.Start();
			started.Add(x);
			display = ":" + x.StandardOutput.ReadLine();
		}

		/// <summary>
		/// Runs a program on the test's X server with the install's registry, as a desktop session does.
		/// </summary>
		private Process Start(string program, string arguments)
		{
			Process process = new Process();
			process.StartInfo.FileName = program;
			process.StartInfo.Arguments = arguments;
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			process.StartInfo.EnvironmentVariables["DISPLAY"] = display;
			process.Start();
			started.Add(process);
			return process;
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
		/// Writes a registry key's string values, given as name, value, name, value...
		/// </summary>
		private void SetValues(string key, params string[] values)
		{
			string xml = "<values>\n";
			for (int i = 0; i < values.Length; i += 2)
				xml += "<value name=\"" + values[i] + "\"\ntype=\"string\">" + values[i + 1] + "</value>\n";
			WriteFile(RegistryFile(key), xml + "</values>\n", DateTime.Now);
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

		[Fact]
		public void ASecondMonitorOfTheFolderEndsWhileTheFirstRuns()
		{
			StartX();
			Process first = Start("mono", Path.Combine(app, "WiRNSMon.exe"));
			for (int i = 0; i < 100 && Running() != "0"; i++)
				Thread.Sleep(200);
			Process second = Start("mono", Path.Combine(app, "WiRNSMon.exe"));
			// It says the monitor is already running; its box is answered.
			for (int i = 0; i < 40 && !second.HasExited; i++)
			{
				Start("xdotool", "search --onlyvisible --name ^OK$ mousemove --window %1 10 10 click 1").WaitForExit();
				Thread.Sleep(500);
			}
			Assert.True(second.HasExited, "the second monitor still runs");
			Assert.False(first.HasExited);
		}

		private static void WriteFile(string path, string text, DateTime time)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			File.SetLastWriteTime(path, time);
		}

		/// <summary>
		/// The update server stand-in, which the monitor is pointed at, serving the manifest's
		/// lines and a newer keep.txt than the install's.
		/// </summary>
		private UpdateServer ServeUpdates(string manifest)
		{
			string served = Path.Combine(root, "updates");
			WriteFile(Path.Combine(served, "files3.txt"), "# List of current WiRNS files\n" + manifest, DateTime.Now.AddHours(-1));
			WriteFile(Path.Combine(served, "keep.txt"), "new", new DateTime(2024, 1, 1));
			WriteFile(Path.Combine(app, "keep.txt"), "old", new DateTime(2020, 1, 1));
			int port = ServerFixture.FreePort();
			UpdateServer server = new UpdateServer(served, port);
			SetValues("updates", "UpdateServerPath", "http://127.0.0.1:" + port + "/");
			return server;
		}

		[Fact]
		public void UpdateCheckInstallsTheNewerFilesOfTheManifestAndDeletesTheOnesItNames()
		{
			string served = Path.Combine(root, "updates");
			WriteFile(Path.Combine(served, "same.txt"), "served", new DateTime(2021, 1, 1));
			WriteFile(Path.Combine(served, "Plugins/New.dll"), "new", new DateTime(2024, 1, 1));
			WriteFile(Path.Combine(app, "same.txt"), "local", DateTime.Now);
			WriteFile(Path.Combine(app, "Plugins/Old.dll"), "old", new DateTime(2020, 1, 1));
			UpdateServer server = ServeUpdates("keep.txt\nsame.txt\nPlugins/New.dll\ndelete Plugins/Old.dll\n");

			Monitor("updatequiet");
			server.Stop();

			Assert.Equal("new", File.ReadAllText(Path.Combine(app, "keep.txt")));
			Assert.Equal("local", File.ReadAllText(Path.Combine(app, "same.txt")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(app, "Plugins/New.dll")));
			Assert.False(File.Exists(Path.Combine(app, "Plugins/Old.dll")));
			Assert.True(File.Exists(Path.Combine(app, "files3.txt")));
			Assert.False(server.Sent.Contains("same.txt"));
		}

		[Fact]
		public void TheUpdateCheckOfTheAdminPagesInstallsTheNewerFileAndRestartsTheServer()
		{
			UpdateServer server = ServeUpdates("keep.txt\n");
			int port = ServerFixture.FreePort();
			SetValues("configuration", "configured", "true", "wirnsip", "127.0.0.1", "wirnsport", port.ToString());
			StartX();
			Start(Path.Combine(app, "StartWirnsMinimized.bat"), "");
			int first = WaitForServer(0);

			ServerFixture.Send(port, "GET /manage/CheckForUpdates HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
			WaitForServer(first);
			server.Stop();

			Assert.Equal("new", File.ReadAllText(Path.Combine(app, "keep.txt")));
		}
	}
}
