// Stand-in for the POP3 client library that the mail check's SSL path (015 email.cs) was written
// against, which no registry serves. With only the members the code calls: it logs on to a POP3
// server (over SSL/TLS when asked, the server's certificate checked as usual), gives the mailbox's
// message count and size (STAT) and a message's text (RETR, dot-stuffing undone, without the
// closing "." line), and quits. A "-ERR" reply or a lost connection throws.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace Pop3
{
	public class Pop3MimeClient
	{
		private string host;
		private int port;
		private bool useSSL;
		private string user;
		private string password;
		private int readTimeout = 60000;
		private TcpClient client;
		private Stream stream;
		private StreamReader reader;

		public Pop3MimeClient(string host, int port, bool useSSL, string user, string password)
		{
			this.host = host;
			this.port = port;
			this.useSSL = useSSL;
			this.user = user;
			this.password = password;
		}

		/// <summary>
		/// Milliseconds to wait for each reply.
		/// </summary>
		public int ReadTimeout
		{
			get { return readTimeout; }
			set { readTimeout = value; }
		}

		public void Connect()
		{
			client = new TcpClient(host, port);
			try
			{
				client.ReceiveTimeout = readTimeout;
				stream = client.GetStream();
				if (useSSL)
				{
					SslStream ssl = new SslStream(stream, false);
					ssl.AuthenticateAsClient(host);
					stream = ssl;
				}
				reader = new StreamReader(stream, Encoding.Default);
				Reply();
				Command("USER " + user);
				Command("PASS " + password);
			}
			catch
			{
				// A refused logon or handshake leaves no connection open: the caller does not
				// disconnect after a failed Connect.
				client.Close();
				client = null;
				throw;
			}
		}

		public void GetMailboxStats(out int numberOfMails, out int mailboxSize)
		{
			string[] parts = Command("STAT").Split(' ');
			numberOfMails = Convert.ToInt32(parts[1]);
			mailboxSize = Convert.ToInt32(parts[2]);
		}

		public void GetRawEmail(int messageNo, out string emailText)
		{
			Command("RETR " + messageNo);
			StringBuilder text = new StringBuilder();
			string line;
			while ((line = ReadLine()) != ".")
				text.Append((line.StartsWith(".") ? line.Substring(1) : line) + "\r\n");
			emailText = text.ToString();
		}

		public void Disconnect()
		{
			if (client == null)
				return;
			try
			{
				Command("QUIT");
			}
			finally
			{
				client.Close();
				client = null;
			}
		}

		private string Command(string command)
		{
			byte[] data = Encoding.Default.GetBytes(command + "\r\n");
			stream.Write(data, 0, data.Length);
			stream.Flush();
			return Reply();
		}

		private string Reply()
		{
			string line = ReadLine();
			if (!line.StartsWith("+OK"))
				throw new IOException("POP3 server: " + line);
			return line;
		}

		private string ReadLine()
		{
			string line = reader.ReadLine();
			if (line == null)
				throw new IOException("POP3 server closed the connection");
			return line;
		}
	}
}
