using System;
using System.IO;
using Mono.Unix;
using Mono.Unix.Native;

namespace WiRNS
{
	/// <summary>
	/// WiRNS.exe: sets WiRNSMain going and waits until it is stopped (Ctrl+C or kill).
	/// The one argument, if given, is the data folder; else the folder of WiRNS_Main.dll.
	/// </summary>
	public class WiRNSService
	{
		public static void Main(string[] args)
		{
			string dataPath = (args.Length > 0) ? Path.GetFullPath(args[0]) : Path.GetDirectoryName(typeof(WiRNSMain).Assembly.Location);
			UnixSignal[] stop = { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
			WiRNSMain.Start(dataPath);
			UnixSignal.WaitAny(stop);
			WiRNSMain.Stop();
		}
	}
}
