using System;
using System.Net;
using System.Net.Mail;
using System.Text;
using Microsoft.Win32;

namespace WiRNS.EventProcessing
{
	/// <summary>
	/// Sends a mail through the SMTP server set on the e-mail page (Software\WiRNS\email values
	/// SendEmail, SMTPServer, SMTPAccount, SMTPPassword, SMTPFrom, SMTPTo).
	/// </summary>
	public class SendEmail
	{
		/// <summary>
		/// Sends to the address SMTPTo.
		/// </summary>
		public static void SendMail(string subject, string body, bool isHtml)
		{
			RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\email");
			string to = (string)reg.GetValue("SMTPTo", "");
			reg.Close();
			SendMail(to, subject, body, isHtml);
		}

		public static void SendMail(string to, string subject, string body, bool isHtml)
		{
			RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\email");
			bool sendEmails = Convert.ToBoolean((string)reg.GetValue("SendEmail", "false"));
			string server = (string)reg.GetValue("SMTPServer", "");
			string account = (string)reg.GetValue("SMTPAccount", "");
			string password = WiRNSMain.DecodeHex(WiRNSMain.DecodeHex((string)reg.GetValue("SMTPPassword", "")));
			string from = (string)reg.GetValue("SMTPFrom", "WiRNS");
			reg.Close();

			if (!sendEmails)
			{
				WiRNSMain.WiRNSLogger.Log("E-mail sends are not enabled; " + subject + " not sent.");
				return;
			}
			using (MailMessage message = new MailMessage(from, to, subject, body))
			using (SmtpClient client = new SmtpClient(server))
			{
				message.IsBodyHtml = isHtml;
				// UTF-8 has the body sent encoded in short lines: a page of one long line keeps
				// SMTP's line limit.
				message.BodyEncoding = Encoding.UTF8;
				if (account != "")
				{
					client.Credentials = new NetworkCredential(account, password);
				}
				client.Send(message);
			}
		}
	}
}
