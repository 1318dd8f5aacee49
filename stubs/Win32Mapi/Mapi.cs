// Stand-in for the wrapper over Windows' Simple MAPI (the mail client's message store) that the
// mail check's MAPI path (015 email.cs) uses, with only the members the code calls. There is no
// MAPI here, so logging on fails, as it does on a Windows machine without a mail client, and with
// no session there are no messages to list, read or delete.
using System;

namespace Win32Mapi
{
	public class MailEnvelop
	{
		public string id = "";
		public string date = "";
		public string from = "";
		public string subject = "";
		public bool unread = false;
	}

	public class MailAttach
	{
	}

	public class Mapi
	{
		public bool Logon(IntPtr hwnd)
		{
			return false;
		}

		public void Logoff()
		{
		}

		public void Reset()
		{
		}

		public bool Next(ref MailEnvelop env)
		{
			return false;
		}

		public string Read(string id, out MailAttach[] aat, bool markAsRead)
		{
			aat = null;
			return null;
		}

		public bool Delete(string id)
		{
			return false;
		}
	}
}
