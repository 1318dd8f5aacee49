using System;

namespace WiRNS
{
	/// <summary>
	/// The guide update: what the server is doing (wirnsStatus), the update that fills the
	/// listings tables from what the settings turn on, and its timer.
	/// </summary>
	public partial class WiRNSMain
	{
		public static string wirnsStatus = "IDLE";

		/// <summary>
		/// Sets what the pages show the server doing; log also writes it to the log.
		/// </summary>
		public static void SetStatus(string status, bool log)
		{
			wirnsStatus = status;
			if (log)
				WiRNSLogger.Log(status);
		}
	}
}
