// Stand-in for the mail server that the mail check reads, which can't be had here: a POP3 server
// on 127.0.0.1 whose mailbox is a folder of its own. Each *.eml file (in name order) is one
// message; users.txt holds "account password" a line. It answers USER, PASS, STAT, TOP, RETR,
// DELE and QUIT; messages marked with DELE are removed (their files deleted) at QUIT. Given a
// certificate file (.pfx), it speaks over SSL/TLS.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace WiRNS.Stubs
{
	public class MailServer : TcpStandIn
	{
		private X509Certificate2 certificate;

		public MailServer(string dataFolder, int port, string certificateFile) : base(dataFolder, port)
		{
			if (certificateFile != null)
				certificate = new X509Certificate2(certificateFile);
		}

		protected override void Answer(Stream stream)
		{
			if (certificate != null)
			{
				SslStream ssl = new SslStream(stream, false);
				try
				{
					ssl.AuthenticateAsServer(certificate);
				}
				catch (System.Security.Authentication.AuthenticationException)
				{
					return;
				}
				stream = ssl;
			}
			Session(stream);
		}

		private void Session(Stream stream)
		{
			StreamReader reader = new StreamReader(stream, Encoding.Default);
			StreamWriter writer = new StreamWriter(stream, Encoding.Default);
			writer.NewLine = "\r\n";
			writer.AutoFlush = true;
			writer.WriteLine("+OK POP3 stand-in ready");
			string user = null;
			bool loggedOn = false;
			string[] messages = new string[0];
			bool[] deleted = new bool[0];
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				string[] words = line.Split(' ');
				string command = words[0].ToUpper();
				int number = (words.Length > 1 && loggedOn) ? ToInt(words[1]) : 0;
				bool known = number >= 1 && number <= messages.Length && !deleted[number - 1];
				if (command == "QUIT")
				{
					for (int i = 0; i < messages.Length; i++)
						if (deleted[i])
							File.Delete(messages[i]);
					writer.WriteLine("+OK bye");
					return;
				}
				else if (command == "USER" && !loggedOn && words.Length > 1)
				{
					user = words[1];
					writer.WriteLine("+OK");
				}
				else if (command == "PASS" && !loggedOn && user != null)
				{
					loggedOn = Users().Contains(user + " " + line.Substring(5));
					if (loggedOn)
					{
						messages = Directory.GetFiles(dataFolder, "*.eml");
						Array.Sort(messages);
						deleted = new bool[messages.Length];
					}
					writer.WriteLine(loggedOn ? "+OK logged on" : "-ERR wrong account or password");
				}
				else if (command == "STAT" && loggedOn)
				{
					int count = 0;
					long size = 0;
					for (int i = 0; i < messages.Length; i++)
					{
						if (!deleted[i])
						{
							count++;
							size += new FileInfo(messages[i]).Length;
						}
					}
					writer.WriteLine("+OK " + count + " " + size);
				}
				else if ((command == "RETR" || (command == "TOP" && words.Length > 2)) && known)
				{
					int bodyLines = (command == "TOP") ? ToInt(words[2]) : int.MaxValue;
					writer.WriteLine("+OK");
					bool inBody = false;
					foreach (string text in File.ReadAllText(messages[number - 1], Encoding.Default).Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
					{
						if (inBody && bodyLines-- <= 0)
							break;
						writer.WriteLine(text.StartsWith(".") ? "." + text : text);
						inBody = inBody || text.Length == 0;
					}
					writer.WriteLine(".");
				}
				else if (command == "DELE" && known)
				{
					deleted[number - 1] = true;
					writer.WriteLine("+OK marked");
				}
				else
				{
					writer.WriteLine("-ERR");
				}
			}
		}

		private ArrayList Users()
		{
			string file = Path.Combine(dataFolder, "users.txt");
			return new ArrayList(File.Exists(file) ? File.ReadAllLines(file) : new string[0]);
		}

		private static int ToInt(string text)
		{
			int value;
			return int.TryParse(text, out value) ? value : -1;
		}

		/// <summary>
		/// MailServer.exe folder port [certificate.pfx]: serves the folder until stopped (Ctrl+C).
		/// </summary>
		public static void Main(string[] args)
		{
			MailServer server = new MailServer(args[0], Convert.ToInt32(args[1]), (args.Length > 2) ? args[2] : null);
			Console.WriteLine("Mail server stand-in on 127.0.0.1:" + server.Port + " serving " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
