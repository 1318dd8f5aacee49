using System;
using Microsoft.Win32;

namespace WiRNS
{
	/// <summary>
	/// Show requests that come by mail (class Email) and the sending of mail.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// Set when a mail check records a show request.
		/// </summary>
		public static bool newEmailReceived = false;
		/// <summary>
		/// The count of sendRequests rows still 'Pending'.
		/// </summary>
		public static int SendPending = 0;
		/// <summary>
		/// Mail may be sent (email\SendEmail, set by /manage/ConfigureEmail).
		/// </summary>
		public static bool SendEmails = false;
		/// <summary>
		/// This server sends its unit's shows to the request service's members.
		/// </summary>
		public static bool PoopliSender = false;

		/// <summary>
		/// At the start: whether mail may be sent, and the timer that checks the mailbox
		/// (email\CheckEmail, CheckInterval minutes).
		/// </summary>
		private static void StartEmail()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\email");
			SendEmails = (string)key.GetValue("SendEmail", "false") == "true";
			key.Close();
			Email.StartEmailTimer();
		}
	}
}
