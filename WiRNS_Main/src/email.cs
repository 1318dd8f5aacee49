/*
 * Polls a mailbox for show-request notification messages from three kinds of sender, parses each
 * into a requester, show, episode, ID and show time, and records it as a row in the sendRequests
 * table of the SQLite database. StartEmailTimer reads the registry and arms a timer whose Elapsed
 * handler calls CheckEmail. CheckEmail reloads settings into the shared static fields and
 * dispatches on the method value to a plain POP3, POP3-over-SSL, local-file debug or MAPI reader.
 * Each reader classifies messages by their From and Subject lines, gathers body lines and hands
 * the text to ProcessPoopliMessage, ProcessIVSBaseMessage or ProcessVoopliMessage. Those insert or
 * cancel a row, recount WiRNSMain.SendPending and fire an event. The plain POP3 path shares one
 * static network stream and reader across ConnectPop3, the message loop and DisconnectPop3, so
 * those must run in that order.
 */
using System;
using System.IO;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using Pop3;
using Microsoft.Win32;

namespace WiRNS
{
	public class Email
	{
		#region Properties
		//Variable declarations

		private static string dataIn = "";
		/// <summary>
		/// Terminates every POP3 command that the plain-socket path builds by hand.
		/// </summary>
		private static string CRLF = "\r\n";
		/// <summary>
		/// Created by StartEmailTimer and set back to null by StopEmailTimer. TimedCheckEmail stops
		/// and restarts it around each check.
		/// </summary>
		public static Timer      emailTimer;
		/// <summary>
		/// Opened writable when the type is first used. OpenSubKey returns null for a missing key,
		/// and the GetValue calls below would then throw during type initialization, so the key
		/// must exist.
		/// </summary>
		private static RegistryKey registryKeyEmail = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\email", true);
		//Variables read from WiRNS Registry Setup
		private static bool         checkEmail      = Convert.ToBoolean((string)registryKeyEmail.GetValue("CheckEmail", "false"));
		/// <summary>
		/// Flags are stored as strings. Convert.ToBoolean accepts "true" or "false" in any letter
		/// case and throws FormatException on any other text.
		/// </summary>
		private static bool         deleteMessage   = Convert.ToBoolean((string)registryKeyEmail.GetValue("Delete", "false"));
		private static bool         markAsRead      = Convert.ToBoolean((string)registryKeyEmail.GetValue("MarkAsRead", "false"));
		private static bool         useSSL          = Convert.ToBoolean((string)registryKeyEmail.GetValue("useSSL", "false"));
		/// <summary>
		/// Selects the reader in CheckEmail: pop3, pop3SSL, pop3Debug or mapi. Any other value
		/// makes a check do nothing beyond logging.
		/// </summary>
		private static string       method          = (string)registryKeyEmail.GetValue("Method", "pop3");
		private static string       account         = (string)registryKeyEmail.GetValue("Account", "");
		/// <summary>
		/// The stored value is passed through WiRNSMain.DecodeHex twice before use. The default is
		/// an empty string when the value is absent.
		/// </summary>
		private static string       password        = WiRNSMain.DecodeHex(WiRNSMain.DecodeHex((string)registryKeyEmail.GetValue("EPassword", "")));
		/// <summary>
		/// May carry a ":port" suffix, which CheckEmail splits off into port.
		/// </summary>
		private static string       host            = (string)registryKeyEmail.GetValue("Server", "");
		/// <summary>
		/// Minutes between checks. StartEmailTimer arms the timer only when this is above zero.
		/// </summary>
		private static int          checkInterval   = Convert.ToInt32((string)registryKeyEmail.GetValue("CheckInterval", "0"));
		/// <summary>
		/// Reset to 110 at the start of every check, then possibly replaced by 995 for SSL or by an
		/// explicit port taken from the host setting.
		/// </summary>
		private static int          port            = 110;

		//Non-registry variables
		private static NetworkStream NetStrm;
		/// <summary>
		/// Shared line reader. ConnectPop3 points it at the TCP stream, and Pop3Debug replaces it
		/// with a reader over a local file.
		/// </summary>
		private static StreamReader  RdStrm;
		/// <summary>
		/// Holds outgoing command text on the plain POP3 path, and the raw message text returned by
		/// the SSL client.
		/// </summary>
		private static string Data;
		private static byte[] sendData = null;
		/// <summary>
		/// Set while a check runs, so a CheckEmail call that arrives meanwhile returns without
		/// doing anything.
		/// </summary>
		private static bool checking = false;
		/// <summary>
		/// True only while Pop3Debug runs. It turns on the extra DebugLogger output in the readers
		/// and the parsers.
		/// </summary>
		private static bool emailDebug = false;

		#endregion

		#region Email Timer

		/// <summary>
		/// Stopping the timer before the check and starting it afterwards keeps ticks from piling
		/// up behind a slow check, and makes the next interval count from the end of this check.
		/// </summary>
		public static void TimedCheckEmail(object sender, ElapsedEventArgs eArgs)
		{
			emailTimer.Stop();
			CheckEmail();
			emailTimer.Start();
		}

		#endregion

		#region Check e-mail

		/// <summary>
		/// Reloads connection settings, works out the protocol and port, and runs one reader.
		/// Errors are logged, and the checking flag is cleared afterwards.
		/// </summary>
		public static void CheckEmail()
		{
			// A call made while another check is still running skips everything, including the log
			// lines.
			if (! checking)
			{
				checking = true;
				WiRNSMain.WiRNSLogger.Log("Checking e-mail...");

				// Settings are re-read on every check so registry changes take effect without a
				// restart; the key is opened anew, since a key held open goes stale when other
				// code writes it.
				registryKeyEmail = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\email", true);
				// Resets the port first, so a port from an earlier host:port setting does not
				// carry over once that suffix is removed.
				port      = 110;
				method    = (string)registryKeyEmail.GetValue("Method", "pop3");
				account   = (string)registryKeyEmail.GetValue("Account", "");
				password  = WiRNSMain.DecodeHex(WiRNSMain.DecodeHex((string)registryKeyEmail.GetValue("EPassword", "")));
				host      = (string)registryKeyEmail.GetValue("Server", "");

				deleteMessage = Convert.ToBoolean((string)registryKeyEmail.GetValue("Delete", "false"));
				markAsRead    = Convert.ToBoolean((string)registryKeyEmail.GetValue("MarkAsRead", "false"));
				useSSL        = Convert.ToBoolean((string)registryKeyEmail.GetValue("useSSL", "false"));
				registryKeyEmail.Close();
				// Switches to SSL on port 995 when useSSL is set or the lower-cased account name
				// contains a fixed provider substring. This happens only when the method is plain
				// pop3, so pop3Debug and mapi stay as they are.
				if (useSSL || account.ToLower().IndexOf("gmail") >= 0)
				{
                    if (method == "pop3")
                    {
                        method = "pop3SSL";
                        port = 995;
                    }
				}

				// A value such as "host:2110" becomes host "host" and port 2110. A non-numeric
				// port is ignored, and the 110 or 995 chosen above stays. Text after a second
				// colon is dropped.
				if (host.IndexOf(":") >= 0)
				{
					string[] parts = host.Split(':');
					host = parts[0];
					try
					{
						port = Convert.ToInt32(parts[1]);
					}
					catch{}
				}

				// A failed check is logged and leaves the next one free to run.
				try
				{
					switch(method)
					{
						case "pop3":
							CheckEmailPop3();
							break;
						case "pop3SSL":
							CheckEmailpop3SSL();
							break;
						case "pop3Debug":
							// Debug logging is switched on only for the duration of the file-based
							// run.
							emailDebug = true;
							Pop3Debug();
							emailDebug = false;
							break;
						case "mapi":
							CheckEmailMAPI();
							break;
						default:
							break;
					}
				}
				catch (Exception e)
				{
					// Catches anything a reader lets through, so the checking flag below is still
					// cleared and the next timer tick can run a check.
					WiRNSMain.WiRNSLogger.Log("Error checking e-mail: " + e.Message);
				}
				WiRNSMain.WiRNSLogger.Log("Finished checking e-mail");
				checking = false;
			}
		}
		/// <summary>
		/// Uses Pop3MimeClient over SSL. Each raw message is written to a file, read back line by
		/// line and classified the same way as on the plain path. Message results are not used to
		/// delete anything on the server here.
		/// </summary>
		private static void CheckEmailpop3SSL()
		{
			Pop3.Pop3MimeClient mailClient = new Pop3.Pop3MimeClient(host, port, true, account, password);
			// The read timeout is in milliseconds, so 60000 is one minute.
			mailClient.ReadTimeout = 60000;
			mailClient.Connect();

			int msgcount;
			int i;

			// Only the message count is used. The second output value is ignored.
			mailClient.GetMailboxStats(out msgcount, out i);

			string emailText     = "";
			string emailType     = "";
			bool   poopliMessage = false;
			string agentType     = "";

			try
			{
				if (msgcount > 0)
				{
					// Message numbers are 1-based, running from 1 through msgcount.
					for (int current = 1; current <= msgcount; current++)
					{
						string emailbody   = "";
						string subjectText = "";
						// Per-message state is reset so one message's classification cannot leak
						// into the next.
						emailType     = "";
						agentType     = "";
						poopliMessage = false;

						//Read the message
						mailClient.GetRawEmail(current, out Data);
						// The file name is relative to the process's current directory. For
						// example, message 3 is written to email3.msg.
						string filename = "email" + current + ".msg";

						StreamWriter sw;
						// An existing file is kept as a .bak copy. Any older .bak is deleted first
						// because File.Copy without overwrite throws when the target exists.
						if (!File.Exists(filename))
						{
							sw = new StreamWriter(File.Create(filename), Encoding.Default);
						} 
						else
						{
							if(File.Exists(filename + ".bak")) File.Delete(filename + ".bak");
							File.Copy(filename, filename + ".bak");
							File.Delete(filename);
							sw = new StreamWriter(File.Create(filename), Encoding.Default);
						}
						// The file is written and read back with the same Encoding.Default code
						// page, so the text round-trips unchanged for the parser.
						sw.Write(Data);
						sw.Flush();
						sw.Close();

						StreamReader s = new StreamReader(filename, Encoding.Default);

						emailText = s.ReadLine();
						// Reads to the end of the message, or up to a "." line.
						while(emailText != null && emailText != ".")
						{
							// subjectText keeps the most recent line containing "Subject:"
							// anywhere in the message, body lines included.
							if (emailText.IndexOf("Subject:") >= 0)
								subjectText = emailText;

							// Each sender marker sets the agent type. If one From line matches
							// several markers, the last test wins. A later matching From line,
							// such as a quoted one, flags the message again.
							if (emailText.IndexOf("From:") >= 0)
							{
								if (emailText.IndexOf("Poopli Request") >= 0)
								{
									poopliMessage = true;
									agentType = "Poopli";
								}
								if (emailText.IndexOf("No_replies@ivsbase.com") >= 0)
								{
									poopliMessage = true;
									agentType = "IVSBase";
								}
								if (emailText.IndexOf("poopli-robot@volpe.com") >= 0)
								{
									poopliMessage = true;
									agentType = "Voopli";
								}
							}

							// Once a message is flagged, every following line, starting with the
							// From line itself, is classified or added to the body.
							if (poopliMessage)
							{
								//Find messages from Poopli, IVSBase, or Voopli
								if (emailText.IndexOf("Subject:") >= 0)
								{
									// A Subject line is accepted if its lower-cased form contains
									// the show-request text and it is either the cancel form or
									// has no " - " suffix form, or if it contains "New show
									// request". A subject ending "Show Request - Request Canceled"
									// becomes send and then cancel. One ending "Show Request -
									// Something" is rejected, which clears the flag.
									if ((emailText.ToLower().IndexOf("replaytv show request") >= 0 && (emailText.IndexOf("ReplayTV Show Request - Request Canceled") >= 0 || emailText.IndexOf("ReplayTV Show Request -") < 0)) || emailText.IndexOf("New show request") >= 0)
									{
										// Send is the default. A deleted or cancelled subject
										// overrides it with cancel.
										emailType = "send";
										if (emailText.IndexOf("ReplayTV show request has been deleted") >= 0 
											|| emailText.IndexOf("New show request has been deleted") >= 0 
											|| emailText.IndexOf("ReplayTV Show Request - Request Canceled") >= 0)
											emailType = "cancel";
										WiRNSMain.WiRNSLogger.Log("Found " + agentType + " message, " + emailText);
									}
									else
									{
										poopliMessage = false;
									}
								}
								else if (agentType == "IVSBase" && subjectText.IndexOf("New show request") >= 0)
								{
									// Handles a Subject line that appeared before the From line:
									// it is classified on the next line after flagging. Clearing
									// subjectText makes this branch fire only once. The line that
									// triggers it is not added to the body.
									if (subjectText.IndexOf("New show request") >= 0 || (agentType == "IVSBase" && subjectText.ToLower().IndexOf("new show request") >= 0))
									{
										emailType = "send";
										if (subjectText.IndexOf("New show request has been deleted") >= 0)
											emailType = "cancel";
										WiRNSMain.WiRNSLogger.Log("Found " + agentType + " message, " + subjectText);
										subjectText = "";
									}
									else
									{
										poopliMessage = false;
									}
								}
								else if (agentType == "Voopli" && subjectText.IndexOf("ReplayTV Show Request") >= 0)
								{
									// Same late-subject handling for the third sender. The cancel
									// form and the form without a " - " suffix are accepted, and
									// anything else clears the flag.
									if (subjectText.IndexOf("ReplayTV Show Request - Request Canceled") >= 0 || subjectText.IndexOf("ReplayTV Show Request -") < 0)
									{
										emailType = "send";
										if (subjectText.IndexOf("ReplayTV Show Request - Request Canceled") >= 0)
											emailType = "cancel";
										WiRNSMain.WiRNSLogger.Log("Found " + agentType + " message, " + subjectText);
										subjectText = "";
									}
									else
									{
										poopliMessage = false;
									}
								}
								else
								{
									// A line containing "is requesting", "has deleted the
									// request", "has requested" or "has been canceled" restarts
									// the body from that line. The text handed to the parser
									// therefore begins at the last such line, and every later line
									// is appended with a newline.
									if (emailText.IndexOf("is requesting") >= 0 || emailText.IndexOf("has deleted the request") >= 0)
									{
										emailbody = emailText + '\n';
									}
									else
									{
										if (emailText.IndexOf("has requested") >= 0 || emailText.IndexOf("has been canceled") >= 0)
										{
											emailbody = emailText + '\n';
										}
										else
										{
											emailbody += emailText + '\n';
										}
									}
								}
							}
							emailText = s.ReadLine();
						}
						// The parser's return value is not used on this path, so nothing is marked
						// or deleted here.
						if (poopliMessage)
						{
							switch (agentType)
							{
								case "Poopli":
									ProcessPoopliMessage(emailbody, emailType);
									break;
								case "IVSBase":
									ProcessIVSBaseMessage(emailbody, emailType);
									break;
								case "Voopli":
									ProcessVoopliMessage(emailbody, emailType);
									break;
							}
						}
						// The reader is closed before the file is deleted, because the file is
						// still open through it.
						s.Close();
						if(File.Exists(filename)) File.Delete(filename);
					}
				}
			}
			catch(InvalidOperationException e)
			{
				WiRNSMain.WiRNSLogger.Log("Error: " + e.ToString());
			}
			mailClient.Disconnect();
		}

		/// <summary>
		/// Speaks POP3 directly over the shared socket streams. TOP n 12 returns the headers plus
		/// the first 12 body lines, so parsers see only that much body. A message is deleted with
		/// DELE only when deleteMessage is set and its parser returned true. Under POP3, DELE takes
		/// effect when QUIT is sent in DisconnectPop3.
		/// </summary>
		private static void CheckEmailPop3() //Check using the POP3/NNTP protocol
		{
			string emailText     = "";
			string emailType     = "";
			
			bool   poopliMessage = false;
			string agentType     = "";

			try
			{
				// ConnectPop3 returns 0 on any login or connection failure. The loop is then
				// skipped, but DisconnectPop3 still runs.
				int msgcount = ConnectPop3();

				if (msgcount > 0)
				{
					for (int i = 1; i <= msgcount; i++)
					{
						string emailbody   = "";
						string subjectText = "";
						emailType     = "";
						agentType     = "";
						poopliMessage = false;

						// TOP with message number i and 12 body lines, for example "TOP 4 12"
						// followed by CRLF.
						Data  = "TOP " + i + " 12" + CRLF;
						sendData = Encoding.ASCII.GetBytes(Data.ToCharArray()); //Convert the data to bytes

						NetStrm.Write(sendData, 0, sendData.Length); //Send the data to the host

						emailText = RdStrm.ReadLine(); //Get the respose

						// A -ERR reply is one line, so the message is logged as not retrieved and
						// the loop moves to the next number.
						if(emailText.IndexOf("+OK") >= 0)
						{
							// A multi-line POP3 reply ends with a line holding only ".". The
							// reader is left positioned at the next reply.
							while (emailText != ".")
							{
								if (emailText.IndexOf("Subject:") >= 0)
									subjectText = emailText;

								if (emailText.IndexOf("From:") >= 0)
								{
									if (emailText.IndexOf("Poopli Request") >= 0)
									{
										poopliMessage = true;
										agentType = "Poopli";
									}
									if (emailText.IndexOf("No_replies@ivsbase.com") >= 0)
									{
										poopliMessage = true;
										agentType = "IVSBase";
									}
									if (emailText.IndexOf("poopli-robot@volpe.com") >= 0)
									{
										poopliMessage = true;
										agentType = "Voopli";
									}
								}

								if (poopliMessage)
								{
									//Find messages from Poopli, IVSBase, or Voopli
									if (emailText.IndexOf("Subject:") >= 0)
									{
										if ((emailText.ToLower().IndexOf("replaytv show request") >= 0 && (emailText.IndexOf("ReplayTV Show Request - Request Canceled") >= 0 || emailText.IndexOf("ReplayTV Show Request -") < 0)) || emailText.IndexOf("New show request") >= 0)
										{
											emailType = "send";
											if (emailText.IndexOf("ReplayTV show request has been deleted") >= 0 
												|| emailText.IndexOf("New show request has been deleted") >= 0 
												|| emailText.IndexOf("ReplayTV Show Request - Request Canceled") >= 0)
												emailType = "cancel";
											WiRNSMain.WiRNSLogger.Log("Found " + agentType + " message, " + emailText);
										}
										else
										{
											poopliMessage = false;
										}
									}
									else if (agentType == "IVSBase" && subjectText.IndexOf("New show request") >= 0)
									{
										if (subjectText.IndexOf("New show request") >= 0 || (agentType == "IVSBase" && subjectText.ToLower().IndexOf("new show request") >= 0))
										{
											emailType = "send";
											if (subjectText.IndexOf("New show request has been deleted") >= 0)
												emailType = "cancel";
											WiRNSMain.WiRNSLogger.Log("Found " + agentType + " message, " + subjectText);
											subjectText = "";
										}
										else
										{
											poopliMessage = false;
										}
									}
									else if (agentType == "Voopli" && subjectText.IndexOf("ReplayTV Show Request") >= 0)
									{
										if (subjectText.IndexOf("ReplayTV Show Request - Request Canceled") >= 0 || subjectText.IndexOf("ReplayTV Show Request -") < 0)
										{
											emailType = "send";
											if (subjectText.IndexOf("ReplayTV Show Request - Request Canceled") >= 0)
												emailType = "cancel";
											WiRNSMain.WiRNSLogger.Log("Found " + agentType + " message, " + subjectText);
											subjectText = "";
										}
										else
										{
											poopliMessage = false;
										}
									}
									else
									{
										if (emailText.IndexOf("is requesting") >= 0 || emailText.IndexOf("has deleted the request") >= 0)
										{
											emailbody = emailText + '\n';
										}
										else
										{
											if (emailText.IndexOf("has requested") >= 0 || emailText.IndexOf("has been canceled") >= 0)
											{
												emailbody = emailText + '\n';
											}
											else
											{
												emailbody += emailText + '\n';
											}
										}
									}
								}

								emailText = RdStrm.ReadLine();
							}
							if (poopliMessage)
							{
								// okay stays false unless a parser ran and succeeded, and only
								// true keeps the delete step below going.
								bool okay = false;
								switch (agentType)
								{
									case "Poopli":
										okay = ProcessPoopliMessage(emailbody, emailType);
										break;
									case "IVSBase":
										okay = ProcessIVSBaseMessage(emailbody, emailType);
										break;
									case "Voopli":
										okay = ProcessVoopliMessage(emailbody, emailType);
										break;
								}

								// Deletion is opt-in through the Delete registry value, and only a
								// successfully recorded request is removed.
								if (deleteMessage)
								{
									if (okay)    //Only delete if we processed it successfully
									{
										//DELETE EMAIL
										Data  = "DELE " + i + CRLF;
										sendData = Encoding.ASCII.GetBytes(Data.ToCharArray()); //Convert the data to bytes

										NetStrm.Write(sendData, 0, sendData.Length); //Send the data to the host

										emailText = RdStrm.ReadLine(); //Get the respose

										// A failed DELE is only logged. The loop carries on with
										// the next message.
										if (emailText.IndexOf("+OK") < 0)
											WiRNSMain.WiRNSLogger.Log("Error deleting e-mail");
									}
								}
							}
						}
						else
						{
							// The TOP request was refused for this message number.
							WiRNSMain.WiRNSLogger.Log("Error retrieving e-mail");
						}
					}
				}
			}
			catch(InvalidOperationException e)
			{
				WiRNSMain.WiRNSLogger.Log("Error: " + e.ToString());
			}
			// Sends QUIT and closes the streams after the loop ends or an
			// InvalidOperationException is logged. Under POP3, QUIT is also what commits any DELE
			// commands.
			DisconnectPop3();
		}
		/// <summary>
		/// Treats testEmail.msg in WiRNSMain.aPath as one message and runs the same classification,
		/// with each line echoed to DebugLogger. A missing file means zero messages, so nothing is
		/// parsed. There is no "." terminator here: reading stops only at the end of the file.
		/// </summary>
		private static void Pop3Debug()
		{
			string emailText;
			string subjectText = "";
			string emailType   = "";
			string emailbody   = "";
			
			bool   poopliMessage = false;
			string agentType     = "";
			string debugEmail    = WiRNSMain.aPath + "\\testEmail.msg";
			
			WiRNSMain.WiRNSLogger.Log("Pop3Debug using: " + debugEmail);
			
			try
			{
				int msgcount = 0;
				if (File.Exists(debugEmail))
					msgcount = 1;

				if (msgcount > 0)
				{
					for (int i = 1; i <= msgcount; i++)
					{
						subjectText = "";
						emailType   = "";
						emailbody   = "";
						agentType   = "";
						poopliMessage = false;

						// Replaces the shared RdStrm, which is closed at the end of this method.
						RdStrm = new StreamReader(debugEmail, Encoding.Default);

						emailText = RdStrm.ReadLine(); //Get the respose

						while(emailText != null)
						{
							if (emailDebug)
								WiRNSMain.DebugLogger.Log("MessageLine: " + emailText);

							if (emailText.IndexOf("Subject:") >= 0)
								subjectText = emailText;

							if (emailText.IndexOf("From:") >= 0)
							{
								if (emailText.IndexOf("Poopli Request") >= 0)
								{
									poopliMessage = true;
									agentType = "Poopli";
								}
								if (emailText.IndexOf("No_replies@ivsbase.com") >= 0)
								{
									poopliMessage = true;
									agentType = "IVSBase";
								}
								if (emailText.IndexOf("poopli-robot@volpe.com") >= 0)
								{
									poopliMessage = true;
									agentType = "Voopli";
								}
							}

							if (poopliMessage)
							{
								//Find messages from Poopli, IVSBase, or Voopli
								if (emailText.IndexOf("Subject:") >= 0)
								{
									if ((emailText.ToLower().IndexOf("replaytv show request") >= 0 && (emailText.IndexOf("ReplayTV Show Request - Request Canceled") >= 0 || emailText.IndexOf("ReplayTV Show Request -") < 0)) || emailText.IndexOf("New show request") >= 0)
									{
										emailType = "send";
										if (emailText.IndexOf("ReplayTV show request has been deleted") >= 0 
											|| emailText.IndexOf("New show request has been deleted") >= 0 
											|| emailText.IndexOf("ReplayTV Show Request - Request Canceled") >= 0)
											emailType = "cancel";
										WiRNSMain.WiRNSLogger.Log("Found " + agentType + " message, " + emailText);
									}
									else
									{
										poopliMessage = false;
									}
								}
								else if (agentType == "IVSBase" && subjectText.IndexOf("New show request") >= 0)
								{
									if (subjectText.IndexOf("New show request") >= 0 || (agentType == "IVSBase" && subjectText.ToLower().IndexOf("new show request") >= 0))
									{
										emailType = "send";
										if (subjectText.IndexOf("New show request has been deleted") >= 0)
											emailType = "cancel";
										WiRNSMain.WiRNSLogger.Log("Found " + agentType + " message, " + subjectText);
										subjectText = "";
									}
									else
									{
										poopliMessage = false;
									}
								}
								else if (agentType == "Voopli" && subjectText.IndexOf("ReplayTV Show Request") >= 0)
								{
									if (subjectText.IndexOf("ReplayTV Show Request - Request Canceled") >= 0 || subjectText.IndexOf("ReplayTV Show Request -") < 0)
									{
										emailType = "send";
										if (subjectText.IndexOf("ReplayTV Show Request - Request Canceled") >= 0)
											emailType = "cancel";
										WiRNSMain.WiRNSLogger.Log("Found " + agentType + " message, " + subjectText);
										subjectText = "";
									}
									else
									{
										poopliMessage = false;
									}
								}
								else
								{
									if (emailText.IndexOf("is requesting") >= 0 || emailText.IndexOf("has deleted the request") >= 0)
									{
										emailbody = emailText + '\n';
									}
									else
									{
										if (emailText.IndexOf("has requested") >= 0 || emailText.IndexOf("has been canceled") >= 0)
										{
											emailbody = emailText + '\n';
										}
										else
										{
											emailbody += emailText + '\n';
										}
									}
								}
							}

							emailText = RdStrm.ReadLine();
						}

						if (poopliMessage)
						{
							switch (agentType)
							{
								case "Poopli":
									ProcessPoopliMessage(emailbody, emailType);
									break;
								case "IVSBase":
									ProcessIVSBaseMessage(emailbody, emailType);
									break;
								case "Voopli":
									ProcessVoopliMessage(emailbody, emailType);
									break;
							}
						}
					}
				}
			}
			catch(InvalidOperationException e)
			{
				WiRNSMain.WiRNSLogger.Log("Error: " + e.ToString());
			}
			// Closes the file reader that this method put in RdStrm.
			if (RdStrm != null)
			{
				RdStrm.Close();
			}
		}
		/// <summary>
		/// Walks the mailbox through Win32Mapi with Reset and Next. Only unread messages whose From
		/// text carries a sender marker and whose subject matches exactly are considered. Matching
		/// bodies are read and parsed. Marking as read and deleting happen only after a successful
		/// parse, and deletions are collected and carried out after the walk has finished.
		/// </summary>
		private static void CheckEmailMAPI()
		{
			string emailbody  = "";
			string poopplieml = "";
			string ivsbaseeml = "";
			string voopplieml = "";

			Win32Mapi.Mapi ma = new Win32Mapi.Mapi();

			Win32Mapi.MailAttach[] attachments;
			ArrayList deleteEmailList = new ArrayList();

			if (ConnectMAPI(ma))
			{
				ma.Reset();
				Win32Mapi.MailEnvelop ml = new Win32Mapi.MailEnvelop();

				while( ma.Next(ref ml) )
				{
					poopplieml = "";
					ivsbaseeml = "";
					voopplieml = "";

					// Subjects are compared exactly and case-sensitively, including any trailing
					// period, unlike the substring tests on the POP3 paths.
					if (ml.unread == true)
					{
						if (ml.from.IndexOf("Poopli Request") >= 0)
						{
							if (ml.subject == "ReplayTV show request.")
								poopplieml = "send";
							else if (ml.subject == "ReplayTV show request has been deleted.")
								poopplieml = "cancel";
						}
						if (ml.from.IndexOf("No_replies@ivsbase.com") >= 0)
						{
							if (ml.subject == "New show request has been posted")
								ivsbaseeml = "send";
							else if (ml.subject == "New show request has been deleted")
								ivsbaseeml = "cancel";
						}
						if (ml.from.IndexOf("poopli-robot@volpe.com") >= 0)
						{
							if (ml.subject == "ReplayTV show request")
								voopplieml = "send";
							else if (ml.subject == "ReplayTV Show Request - Request Canceled")
								voopplieml = "cancel";
						}
					}
					// Any non-empty marker triggers processing. If more than one sender matched,
					// each parser runs and okay reflects the last one.
					if ((poopplieml != null && poopplieml.Length > 0) || (ivsbaseeml != null && ivsbaseeml.Length > 0) || (voopplieml != null && voopplieml.Length > 0))
					{
						WiRNSMain.WiRNSLogger.Log("Found: " + ml.subject + " Dated " + ml.date);

						// The body is read with false as the third argument. A second Read with
						// markAsRead follows only after success.
						emailbody = ma.Read(ml.id, out attachments, false);
						bool okay = false;
						
						if (poopplieml != null && poopplieml.Length > 0)
						{
							okay = ProcessPoopliMessage(emailbody, poopplieml);
						}
						if (ivsbaseeml != null && ivsbaseeml.Length > 0)
						{
							okay = ProcessIVSBaseMessage(emailbody, ivsbaseeml);
						}
						if (voopplieml != null && voopplieml.Length > 0)
						{
							okay = ProcessVoopliMessage(emailbody, voopplieml);
						}
						if(okay)
						{
							// Repeats the read with markAsRead set. The body returned by this
							// second read is not used afterwards.
							if (markAsRead)
								emailbody = ma.Read(ml.id, out attachments, markAsRead);
							if (deleteMessage)
							{
								// Ids are queued here and deleted after the Next loop ends.
								deleteEmailList.Add(ml.id);
							}
						}
						else
						{
							WiRNSMain.WiRNSLogger.Log("Problem parsing email");
						}
					}
				}

				// Each queued id is converted to a string for Delete. A failure is logged, and the
				// loop moves on to the next id.
				for (int i = 0; i < deleteEmailList.Count; i++)
				{
					if(!ma.Delete(Convert.ToString(deleteEmailList[i])))
						WiRNSMain.WiRNSLogger.Log("Error deleting e-mail dated " + ml.date);
				}

				// Logoff runs only on the branch where Logon succeeded.
				ma.Logoff();
				ma = null;
			}
		}
		/// <summary>
		/// Parses free text in the form "requester (...) is requesting episode, title recorded on
		/// Y/M/D time ... RTVID is : id." or its "has deleted ... request for" counterpart. Send
		/// inserts a Pending row, and cancel sets matching rows to Cancelled. Returns true on
		/// success or when the row already exists. deQueue and the event always run, even when the
		/// text lacks "recorded on" and nothing is parsed.
		/// </summary>
		private static bool ProcessPoopliMessage(string messageText, string poopliRequest)
		{
			bool retVal = false;

			try
			{
				//Remove newlines added by the email transmission (old 7-bit ACSII messages)
				for(; messageText.IndexOf("=") > 0; messageText = messageText.Replace("=", ""));
				for(; messageText.IndexOf("  ") > 0; messageText = messageText.Replace("  ", " "));
				
				// Text without "recorded on" leaves retVal false and never touches the database.
				if (messageText.IndexOf("recorded on") > 0)
				{

				string title             = "";
				string originalTitle     = "";
				string episode           = "";
				string etype             = "";
				string recordYear        = "";
				string recordMonth       = "";
				string recordDay         = "";
				string recordTime        = "";
				string requesterRTV      = "";
				string requesterPlace    = "";
				string localSerial       = "";

				int   tempPos    = 0;
				int   startPos   = 0;
				int   endPos     = 0;
				int   startPos2  = 0;
				int   endPos2    = 0;
				int   dash1      = 0;
				int   dash2      = 0;
				int   dash3      = 0;
				int   space1     = 0;
				int   space2     = 0;
				int   space3     = 0;
				int   space4     = 0;
				int   timeEnd    = 0;
				int   atRTV      = 0;
				int   paren1     = 0;
				int   paren2     = 0;

				// Today's date is the default, so a date part that fails to parse below falls back
				// to the current year, month or day.
				recordYear     = DateTime.Today.Year.ToString();
				recordMonth    = DateTime.Today.Month.ToString();
				recordDay      = DateTime.Today.Day.ToString();
				recordTime     = "";

				if (poopliRequest == "send")
				{
					//Find the position of the data
					tempPos          = messageText.IndexOf("(");
					// "is requesting" is 13 characters long, so startPos lands just past it. The
					// requester is taken as the text before the first "(" in the message.
					startPos         = messageText.IndexOf("is requesting") + 13;
					// "RTVID is :" is 10 characters long. The ID runs from there to the next ".",
					// so "RTVID is : ABC." gives "ABC".
					paren1    = messageText.IndexOf("RTVID is :") + 10;
					paren2   = messageText.IndexOf(".", paren1);
					etype = messageText.Substring(paren1, paren2 - paren1).Trim();
				}
				else
				{
					// For a cancel, the requester is the text before "has deleted", and the
					// episode starts after the 11-character "request for".
					tempPos          = messageText.IndexOf("has deleted");
					startPos         = messageText.IndexOf("request for") + 11;
				}

				// The first comma in the whole text ends the episode, and the title runs from
				// after it to "recorded on". With no comma, the episode runs to "recorded on",
				// endPos2 stays 0 and the title falls back to the episode.
				endPos     = messageText.IndexOf(",");
				if (endPos < 0)
					endPos     = messageText.IndexOf("recorded on"); //No episode title
				else
				{
					startPos2  = endPos+1;
					endPos2    = messageText.IndexOf("recorded on");
				}

				Replay.ReplayType foundReplay = null;
				// After "on your " (8 characters) come 17 characters taken as the requester's unit
				// ID. Then, after one separator character, the text up to " unit" becomes
				// requesterPlace. For example, "...on your <17-char id> Den unit" gives "Den".
				if (messageText.ToLower().IndexOf("show is located on your") >= 0)
				{
					atRTV = messageText.IndexOf("on your") + 8;
					space1 = atRTV + 17;
					space2 = space1+1;
					space3 = messageText.IndexOf(" unit", space2);
					requesterRTV = messageText.Substring(atRTV, 17);
					requesterPlace = messageText.Substring(space2, space3 - space2);
					// When the unit ID is known locally, its serial is stored in the localSerial
					// column.
					foundReplay = WiRNSMain.FindReplay(requesterRTV);
				}

				if (foundReplay != null)
					localSerial = foundReplay.serial;

				// Expects "recorded on Y/M/D time" with "/" separators.
				dash1      = messageText.IndexOf("recorded on") + 11;				
				dash2      = messageText.IndexOf("/", dash1);
				
				//Added to fix Poopli problems when responding to IVSBase (which is broken)
				if (dash2 - dash1 < 4)
				{
					dash1 = -1;
					dash2 = messageText.IndexOf("recorded on") + 11;		
				}
				
				dash3      = dash2+1;
				space1     = messageText.IndexOf("/", dash3);
				space2     = space1+1;
				space3     = messageText.IndexOf(" ", space2);
				space4     = space3+1;
				timeEnd    = messageText.IndexOf(" ", space4);
				title          = WiRNSMain.sqlEscape(messageText.Substring(0, tempPos).Trim());
				episode          = WiRNSMain.sqlEscape(messageText.Substring(startPos, endPos-startPos)).Replace("(HDTV)", "").Trim();
				if (endPos2 > 0)
					originalTitle    = WiRNSMain.sqlEscape(messageText.Substring(startPos2, endPos2-startPos2).Trim());
				if (originalTitle == null || originalTitle.Length == 0)
					originalTitle = episode;
				originalTitle = originalTitle.Replace("(HDTV)", "").Trim();
				try
				{
					// Each date part is parsed separately, so a bad field keeps its today default
					// and does not abort the whole message.
					recordDay     = messageText.Substring(space2, space3-space2).Trim();
				}
				catch{}
				try
				{
					recordMonth   = messageText.Substring(dash3, space1-dash3).Trim();
				}
				catch{}
				if (dash1 > 0)
				{
					try
					{
						recordYear   = messageText.Substring(dash1, dash2-dash1).Trim();
					}
					catch{}
				}
				// The time is not guarded: a failure here reaches the outer catch and the method
				// returns false.
				recordTime    = messageText.Substring(space4, timeEnd-space4).Trim();
				
				CultureInfo enUS = new CultureInfo("en-US", false);
				string tempDate = recordYear;
				// Builds "MM/DD/year time". For example, month "3" and day "7" become "03/07/"
				// followed by the year and the time, which is then parsed with en-US rules.
				string tempRecordTime = recordMonth.PadLeft(2, '0') + '/' + recordDay.PadLeft(2, '0') + '/' + tempDate + ' ' + recordTime; 
				DateTime tempTime = DateTime.Parse(tempRecordTime, enUS.DateTimeFormat, DateTimeStyles.NoCurrentDateDefault);
				// The source time is treated as UTC-5, or UTC-4 when the local machine's rules
				// mark that date as daylight time. The shift below adds getMyTimeZoneOffset minus
				// this value. If that returns -8, the shift is -3 hours, so 8:00 PM becomes 5:00
				// PM.
				int estOffset = -5;
				if (tempTime.IsDaylightSavingTime())
				{
					estOffset = -4; 
				}
				
				if (emailDebug)
				{
					WiRNSMain.DebugLogger.Log("tempTime is DST: " + tempTime.IsDaylightSavingTime());
					WiRNSMain.DebugLogger.Log("Current TZ Standard Name: " + TimeZone.CurrentTimeZone.StandardName);
					WiRNSMain.DebugLogger.Log("Current TZ Daylight Name: " + TimeZone.CurrentTimeZone.DaylightName);
					WiRNSMain.DebugLogger.Log("TZ is DST: " + TimeZone.CurrentTimeZone.IsDaylightSavingTime(tempTime));
				}
					
				tempTime = tempTime.AddHours(WiRNSMain.getMyTimeZoneOffset(tempTime) - estOffset);
				// Stored as 12-hour "yyyy/MM/dd hh:mm tt". The cancel UPDATE matches showTime with
				// LIKE '%' plus this string, so send and cancel must format it the same way.
				recordTime = tempTime.ToString("yyyy/MM/dd hh:mm tt");
				
				if (emailDebug)
				{
					WiRNSMain.DebugLogger.Log("tempRecordTime: " + tempRecordTime);
					WiRNSMain.DebugLogger.Log("tempTime: " + DateTime.Parse(tempRecordTime, enUS.DateTimeFormat, DateTimeStyles.NoCurrentDateDefault).ToString());
					WiRNSMain.DebugLogger.Log("tempTime TZ Offset: " + WiRNSMain.getMyTimeZoneOffset(tempTime));
					WiRNSMain.DebugLogger.Log("My TZ Offset: " + WiRNSMain.getMyTimeZoneOffset(tempTime));
					WiRNSMain.DebugLogger.Log("estOffset: " + estOffset);
					WiRNSMain.DebugLogger.Log("Show time: " + recordTime);
				}

				// waitForQueue(60) is paired with the deQueue call at the end of this method.
				WiRNSMain.waitForQueue(60);
				Finisar.SQLite.SQLiteConnection cnn = WiRNSMain.OpenDatabase();
				Finisar.SQLite.SQLiteCommand sqlComd = cnn.CreateCommand();
				// Title, episode and the title fallback were already passed through
				// WiRNSMain.sqlEscape, and the other values go through sqlText. The columns are
				// shifted: requester receives title, title receives episode, and episode receives
				// originalTitle.
				if (poopliRequest == "send")
					sqlComd.CommandText = "INSERT INTO sendRequests(requester,title,episode,isn,showTime,status,source,localReplay,localISN,localSerial)" +
						" VALUES ('" + title + "','" + episode + "','" + originalTitle + "','" + sqlText(etype)  + "','" + recordTime  + "'," +
						"'Pending','Poopli','" + sqlText(requesterPlace) + "','" + sqlText(requesterRTV) + "','" + sqlText(localSerial) + "')";
				else
					sqlComd.CommandText = "UPDATE sendRequests SET status = 'Cancelled' where requester = '" + title + "' AND title = '" + episode + "' AND episode = '" + originalTitle + "' AND showTime like '%" + recordTime + "'";

				try
				{
					sqlComd.ExecuteNonQuery();
					retVal = true;
					WiRNSMain.newEmailReceived = true;
				}
				catch(Exception e)
				{
					// A uniqueness violation, found by its message text, counts as already
					// processed and returns true, so the caller may still delete the message.
					if (e.ToString().IndexOf("are not unique") > 0)
					{
						WiRNSMain.WiRNSLogger.Log("Request already processed");
						retVal = true;
					}
					else
					{
						WiRNSMain.DebugLogger.Log("sendRequests error: " + e);
						WiRNSMain.WiRNSLogger.Log("Error processing email from " + title + " regarding " + episode);
					}
				}

				// The pending count is refreshed from the table. If the query fails, the previous
				// WiRNSMain.SendPending value is kept.
				int pending = WiRNSMain.SendPending;
				try
				{
					sqlComd.CommandText = "SELECT count(*) from sendRequests where status = 'Pending'";
					IDataReader dr = sqlComd.ExecuteReader();
					if (dr.Read())
					{
						pending = dr.GetInt32(0);
					}
					dr.Close();
				}
				catch{}

				WiRNSMain.SendPending = pending;
				cnn.Close();
				}
			}
			catch(Exception e)
			{
				WiRNSMain.WiRNSLogger.Log("Error processing e-mail: " + e);
			}
			// Runs on every path, including unparsed text and exceptions. The event receives the
			// success flag.
			WiRNSMain.deQueue();
			WiRNS.EventProcessing.Events.TriggerEvents("Poopli Email", retVal);
			return retVal;
		}
		/// <summary>
		/// Parses "base member requester (...) is requesting "episode - title" shown on Y-M-D
		/// H:MM:..." text and its cancel form. The hour is read as 24-hour and converted to 12-hour
		/// with AM/PM. No local unit columns are written, and the flow otherwise matches
		/// ProcessPoopliMessage.
		/// </summary>
		private static bool ProcessIVSBaseMessage(string messageText, string IVSBaseRequest)
		{
			bool retVal = false;

			try
			{
				// Replace works on the whole string, so one pass removes every "=". Backslashes
				// are dropped, and paragraph tags, break tags and &nbsp; become spaces.
				messageText = messageText.Replace("=", "");
				
				//Added to clean up HFS single listings (which are broken)
				messageText = messageText.Replace("\\", "");
				messageText = messageText.Replace("<p>", " ");
				messageText = messageText.Replace("</p>", " ");
				messageText = messageText.Replace("<br />", " ");
				messageText = messageText.Replace("&nbsp;", " ");

				//Remove newlines added by the email transmission (old 7-bit ACSII messages)
				for(; messageText.IndexOf("  ") >= 0; messageText = messageText.Replace("  ", " "));

				// Text without "shown on" returns false without any database access.
				if (messageText.IndexOf("shown on") >= 0)
				{
					string title          = "";
					string originalTitle  = "";
					string episode        = "";
					string etype          = "";
					string recordYear     = "";
					string recordMonth    = "";
					string recordDay      = "";
					string recordTime     = "";
					int    memberStart    = 0;
					int    startPos       = 0;
					int    endPos         = 0;
					int    startPos2      = 0;
					int    endPos2        = 0;
					int    dash1          = 0;
					int    dash2          = 0;
					int    dash3          = 0;
					int    space1         = 0;
					int    space2         = 0;
					int    space3         = 0;
					int    space4         = 0;
					int    hourEnd        = 0;
					int    atRTV          = 0;
					int    paren1         = 0;
					int    paren2         = 0;
					int    colon1         = 0;
					int    colon2         = 0;

					if (IVSBaseRequest == "send")
					{
						//Find the position of the data
						memberStart = messageText.ToLower().IndexOf("base member") + 11;
						atRTV     = messageText.IndexOf("(", memberStart);
						// startPos is two characters past the 13-character "is requesting" marker.
						startPos  = messageText.IndexOf("is requesting") + 15;
						// The ID lies between "ISN#" (4 characters) and the next ")".
						paren1    = messageText.IndexOf("ISN#") + 4;
						paren2    = messageText.IndexOf(")", paren1);
						etype     = messageText.Substring(paren1, paren2 - paren1).Trim();
					}
					else
					{
						// For a cancel, memberStart stays 0, so the requester is everything before
						// "has deleted".
						atRTV = messageText.IndexOf("has deleted");
						startPos         = messageText.IndexOf("request for") + 11;
					}

					// A " - " after the episode start separates the episode from the title. Both
					// end at the closing quote before " shown on".
					endPos     = messageText.IndexOf(" - ", startPos);
					if (endPos < 0)
						endPos     = messageText.IndexOf("\" shown on"); //No episode title
					else
					{
						startPos2  = endPos+3;
						endPos2    = messageText.IndexOf("\" shown on");
					}

					// The date after "shown on" (8 characters) is in Y-M-D order with "-"
					// separators. The hour ends at the first ":" and the minutes at the second
					// ":".
					dash1      = messageText.IndexOf("shown on") + 8;
					dash2      = messageText.IndexOf("-", dash1);
					dash3      = dash2+1;
					space1     = messageText.IndexOf("-", dash3);
					space2     = space1+1;
					space3     = messageText.IndexOf(" ", space2);
					space4     = space3+1;
					hourEnd    = messageText.IndexOf(":", space4);
					colon1     = hourEnd+1;
					colon2     = messageText.IndexOf(":", colon1);
					title          = WiRNSMain.sqlEscape(messageText.Substring(memberStart, atRTV-memberStart).Trim());
					episode          = WiRNSMain.sqlEscape(messageText.Substring(startPos, endPos-startPos)).Replace("(HDTV)", "").Trim();
					if (endPos2 > 0)
						originalTitle    = WiRNSMain.sqlEscape(messageText.Substring(startPos2, endPos2-startPos2).Trim());
					if (originalTitle == null || originalTitle.Length == 0)
						originalTitle = episode;
					originalTitle = originalTitle.Replace("(HDTV)", "").Trim();
					recordMonth   = messageText.Substring(dash3, space1-dash3).Trim();
					recordYear    = messageText.Substring(dash1, dash2-dash1).Trim();
					recordDay     = messageText.Substring(space2, space3-space2).Trim();
					int hour      = Convert.ToInt32(messageText.Substring(space4, hourEnd-space4).Trim());
					string AMPM   = "AM";
					// Hour 13 gives 1 PM, 12 gives 12 PM, and 9 gives 9 AM.
					if (hour > 11)
					{
						AMPM = "PM";
						if (hour > 12)
						{
							hour -= 12;
						}
					}
					recordTime    = messageText.Substring(colon1, colon2-colon1).Trim();
					
					CultureInfo enUS = new CultureInfo("en-US", false);
					// Builds "year/MM/day h:mmAM" for an en-US parse. PadLeft(2) changes the year
					// only when it is a single character. Hour 13, minutes "05" and month "3" give
					// "year/03/day 1:05PM".
					string tempRecordTime = recordYear.PadLeft(2, '0') + '/' + recordMonth.PadLeft(2, '0') + '/' + recordDay + ' ' + hour.ToString() + ':' + recordTime + AMPM ; 
					DateTime tempTime = DateTime.Parse(tempRecordTime, enUS.DateTimeFormat, DateTimeStyles.NoCurrentDateDefault);
					// The offset from getMyTimeZoneOffset is reduced by one hour when the parsed
					// time falls in local daylight time, and the result is added to the time.
					int tzOffset = WiRNSMain.getMyTimeZoneOffset(tempTime);
					if (tempTime.IsDaylightSavingTime())
						tzOffset -= 1;
						
					tempTime = tempTime.AddHours(tzOffset);
					recordTime = tempTime.ToString("yyyy/MM/dd hh:mm tt");
					
					if (emailDebug)
					{
						WiRNSMain.DebugLogger.Log("TZ Offset: " + WiRNSMain.getMyTimeZoneOffset(tempTime));
						WiRNSMain.DebugLogger.Log("Show time: " + recordTime);
					}

					WiRNSMain.waitForQueue(60);
					Finisar.SQLite.SQLiteConnection cnn = WiRNSMain.OpenDatabase();
					Finisar.SQLite.SQLiteCommand sqlComd = cnn.CreateCommand();
					// IVSBase rows have no local unit columns.
					if (IVSBaseRequest == "send")
						sqlComd.CommandText = "INSERT INTO sendRequests(requester,title,episode,isn,showTime,status,source)" +
							" VALUES ('" + title + "','" + episode + "','" + originalTitle + "','" + sqlText(etype)  + "','" + recordTime  + "'," +
							"'Pending','IVSBase')";
					else
						sqlComd.CommandText = "UPDATE sendRequests SET status = 'Cancelled' where requester = '" + title + "' AND title = '" + episode + "' AND episode = '" + originalTitle + "' AND showTime like '%" + recordTime + "'";

					try
					{
						sqlComd.ExecuteNonQuery();
						retVal = true;
						WiRNSMain.newEmailReceived = true;
					}
					catch(Exception e)
					{
						if (e.ToString().IndexOf("are not unique") > 0)
						{
							WiRNSMain.WiRNSLogger.Log("Request already processed");
							retVal = true;
						}
						else
						{
							WiRNSMain.DebugLogger.Log("sendRequests error: " + e);
							WiRNSMain.WiRNSLogger.Log("Error processing email from " + title + " regarding " + episode);
						}
					}

					int pending = WiRNSMain.SendPending;
					try
					{
						sqlComd.CommandText = "SELECT count(*) from sendRequests where status = 'Pending'";
						IDataReader dr = sqlComd.ExecuteReader();
						if (dr.Read())
						{
							pending = dr.GetInt32(0);
						}
						dr.Close();
					}
					catch{}

					WiRNSMain.SendPending = pending;
					cnn.Close();
				}
			}
			catch(Exception e)
			{
				WiRNSMain.WiRNSLogger.Log("Error processing e-mail: " + e);
			}
			WiRNSMain.deQueue();
			WiRNS.EventProcessing.Events.TriggerEvents("IVSBase Email", retVal);
			return retVal;
		}
		/// <summary>
		/// Handles a line-based layout with "Show: ", "Episode: ", "Origin RTV: ", "Destination
		/// RTV: " and "Recorded on: " fields. The requester is the text before "has requested that
		/// you send the following show:". Times are treated as UTC-8, or UTC-7 in daylight time.
		/// The database and event steps mirror ProcessPoopliMessage.
		/// </summary>
		private static bool ProcessVoopliMessage(string messageText, string poopliRequest)
		{
			bool retVal = false;

			try
			{
				//Remove newlines added by the email transmission (old 7-bit ACSII messages)
				messageText = messageText.Replace("\r\n", "\n");
				messageText = messageText.Replace("=\n", "");
				messageText = messageText.Replace("=20", " ");
				messageText = messageText.Replace("=3D", "=");
				for(; messageText.IndexOf("  ") > 0; messageText = messageText.Replace("  ", " "));

				// Text without "Recorded on: " returns false with no database access.
				if (messageText.IndexOf("Recorded on: ") > 0)
				{
					string title             = "";
					string originalTitle     = "";
					string episode           = "";
					string etype             = "";
					string recordYear        = "";
					string recordMonth       = "";
					string recordDay         = "";
					string recordTime        = "";
					string requesterRTV      = "";
					string requesterPlace    = "";
					string localSerial		 = "";

					int   tempPos    = 0;
					int   dash1      = 0;
					int   dash2      = 0;
					int   dash3      = 0;
					int   space1     = 0;
					int   space2     = 0;
					int   space3     = 0;
					int   space4     = 0;
					int   timeEnd    = 0;
					int   localRTVFind = 0;
					int   localRTVEnd = 0;
					Replay.ReplayType foundReplay = null;

					recordYear     = DateTime.Today.Year.ToString();
					recordMonth    = DateTime.Today.Month.ToString();
					recordDay      = DateTime.Today.Day.ToString();
					recordTime     = "";

					// If the phrase is missing, tempPos is -1. The Substring call below then
					// throws, and the method returns false.
					tempPos          = messageText.IndexOf(" has requested that you send the following show:");

					foreach (string line in messageText.Split('\n'))
					{
						if (line.StartsWith("Show: "))
						{
							// The prefixes are 6, 9, 12 and 17 characters long. The origin and
							// destination IDs are taken as exactly 17 characters.
							episode = line.Substring(6);
						}
						else if (line.StartsWith("Episode: "))
						{
							originalTitle = line.Substring(9);
						}
						else if (line.StartsWith("Origin RTV: "))
						{
							requesterRTV = line.Substring(12, 17);

							foundReplay = WiRNSMain.FindReplay(requesterRTV);

							// The place name is the text in the first parentheses. With no "(",
							// localRTVFind is 0 and the place stays empty.
							localRTVFind = line.IndexOf('(') + 1;
							localRTVEnd = line.IndexOf(')', localRTVFind);
							if (localRTVFind > 0)
							{
								requesterPlace = line.Substring(localRTVFind, localRTVEnd - localRTVFind);
							}
						}
						else if (line.StartsWith("Destination RTV: "))
						{
							// The destination unit ID is stored in the isn column.
							etype = line.Substring(17, 17);
						}
						else if (line.StartsWith("Recorded on: "))
						{
							// "Recorded on: " is 13 characters long, so the year would start at
							// index 13 in "Y-M-D time".
							dash1      = 13;
							dash2      = line.IndexOf('-', dash1);
							
							//Added to fix Poopli problems when responding to IVSBase (which is broken)
							if (dash2 - dash1 < 4)
							{
								dash1 = -1;
								dash2 = 12;		
							}

							dash3      = dash2+1;
							space1     = line.IndexOf('-', dash3);
							space2     = space1+1;
							space3     = line.IndexOf(' ', space2);
							space4     = space3+1;
							timeEnd    = line.IndexOf(' ', space4);
							try
							{
								recordDay     = line.Substring(space2, space3-space2).Trim();
							}
							catch{}
							try
							{
								recordMonth   = line.Substring(dash3, space1-dash3).Trim();
							}
							catch{}
							if (dash1 > 0)
							{
								try
								{
									recordYear   = line.Substring(dash1, dash2-dash1).Trim();
								}
								catch{}
							}
							// The time runs from after the date to the next space and is not
							// guarded. A failure here ends the method with false.
							recordTime    = line.Substring(space4, timeEnd-space4).Trim();
						}
					}
					if (foundReplay != null)
						localSerial = foundReplay.serial;

					title          = WiRNSMain.sqlEscape(messageText.Substring(0, tempPos).Trim());
					episode        = WiRNSMain.sqlEscape(episode).Replace("(HDTV)", "").Trim();
					if (originalTitle == null || originalTitle.Length == 0)
						originalTitle = episode;
					else
						originalTitle    = WiRNSMain.sqlEscape(originalTitle.Trim());
					originalTitle = originalTitle.Replace("(HDTV)", "").Trim();

					CultureInfo enUS = new CultureInfo("en-US", false);
					string tempDate = recordYear;
					string tempRecordTime = recordMonth.PadLeft(2, '0') + '/' + recordDay.PadLeft(2, '0') + '/' + tempDate + ' ' + recordTime; 
					DateTime tempTime = DateTime.Parse(tempRecordTime, enUS.DateTimeFormat, DateTimeStyles.NoCurrentDateDefault);
					// The source time is treated as UTC-8, or UTC-7 when the local machine's rules
					// mark that date as daylight time. If getMyTimeZoneOffset returns -5, the
					// shift is +3 hours.
					int pstOffset = -8;
					if (tempTime.IsDaylightSavingTime())
					{
						pstOffset = -7;
					}

					if (emailDebug)
					{
						WiRNSMain.DebugLogger.Log("tempTime is DST: " + tempTime.IsDaylightSavingTime());
						WiRNSMain.DebugLogger.Log("Current TZ Standard Name: " + TimeZone.CurrentTimeZone.StandardName);
						WiRNSMain.DebugLogger.Log("Current TZ Daylight Name: " + TimeZone.CurrentTimeZone.DaylightName);
						WiRNSMain.DebugLogger.Log("TZ is DST: " + TimeZone.CurrentTimeZone.IsDaylightSavingTime(tempTime));
					}
					
					tempTime = tempTime.AddHours(WiRNSMain.getMyTimeZoneOffset(tempTime) - pstOffset);
					recordTime = tempTime.ToString("yyyy/MM/dd hh:mm tt");

					if (emailDebug)
					{
						WiRNSMain.DebugLogger.Log("tempRecordTime: " + tempRecordTime);
						WiRNSMain.DebugLogger.Log("tempTime: " + DateTime.Parse(tempRecordTime, enUS.DateTimeFormat, DateTimeStyles.NoCurrentDateDefault).ToString());
						WiRNSMain.DebugLogger.Log("tempTime TZ Offset: " + WiRNSMain.getMyTimeZoneOffset(tempTime));
						WiRNSMain.DebugLogger.Log("My TZ Offset: " + WiRNSMain.getMyTimeZoneOffset(tempTime));
						WiRNSMain.DebugLogger.Log("pstOffset: " + pstOffset);
						WiRNSMain.DebugLogger.Log("Show time: " + recordTime);
					}
					WiRNSMain.waitForQueue(60);
					Finisar.SQLite.SQLiteConnection cnn = WiRNSMain.OpenDatabase();
					Finisar.SQLite.SQLiteCommand sqlComd = cnn.CreateCommand();
					if (poopliRequest == "send")
						sqlComd.CommandText = "INSERT INTO sendRequests(requester,title,episode,isn,showTime,status,source,localReplay,localISN,localSerial)" +
							" VALUES ('" + title + "','" + episode + "','" + originalTitle + "','" + sqlText(etype)  + "','" + recordTime  + "'," +
							"'Pending','Voopli','" + sqlText(requesterPlace) + "','" + sqlText(requesterRTV) + "','" + sqlText(localSerial) + "')";
					else
						sqlComd.CommandText = "UPDATE sendRequests SET status = 'Cancelled' where requester = '" + title + "' AND title = '" + episode + "' AND episode = '" + originalTitle + "' AND showTime like '%" + recordTime + "'";

					try
					{
						sqlComd.ExecuteNonQuery();
						retVal = true;
						WiRNSMain.newEmailReceived = true;
					}
					catch(Exception e)
					{
						if (e.ToString().IndexOf("are not unique") > 0)
						{
							WiRNSMain.WiRNSLogger.Log("Request already processed");
							retVal = true;
						}
						else
						{
							WiRNSMain.DebugLogger.Log("sendRequests error: " + e);
							WiRNSMain.WiRNSLogger.Log("Error processing email from " + title + " regarding " + episode);
						}
					}

					int pending = WiRNSMain.SendPending;
					try
					{
						sqlComd.CommandText = "SELECT count(*) from sendRequests where status = 'Pending'";
						IDataReader dr = sqlComd.ExecuteReader();
						if (dr.Read())
						{
							pending = dr.GetInt32(0);
						}
						dr.Close();
					}
					catch{}

					WiRNSMain.SendPending = pending;
					cnn.Close();
				}
			}
			catch(Exception e)
			{
				WiRNSMain.WiRNSLogger.Log("Error processing e-mail: " + e);
			}
			WiRNSMain.deQueue();
			WiRNS.EventProcessing.Events.TriggerEvents("Poopli Email", retVal);
			return retVal;
		}
		/// <summary>
		/// Doubles single quotes for SQL text literals and turns null into an empty string. For
		/// example, "it's" becomes "it''s".
		/// </summary>
		private static string sqlText(string value)
		{
			return value == null ? "" : value.Replace("'", "''");
		}
		#endregion
		#region POP3 Functions
		/// <summary>
		/// Opens a TCP connection and runs the greeting, USER, PASS and STAT exchange, checking
		/// each reply for "+OK". Returns the message count from STAT, or 0 on any refusal or
		/// exception. The outcome is logged either way.
		/// </summary>
		private static int ConnectPop3()
		{
			int msgCount = 0;

			TcpClient tcpClient=new TcpClient();
			tcpClient.SendTimeout = 30000;
			tcpClient.ReceiveTimeout = 30000;
			// NoDelay sends each small command at once instead of holding it for Nagle coalescing.
			tcpClient.NoDelay = true;

			try{
				tcpClient.Connect(host, port); //Open a stream
				NetStrm = tcpClient.GetStream(); //Setup stream
				// Writes go through NetStrm and reads through RdStrm, and both wrap the same
				// network stream.
				RdStrm  = new StreamReader(tcpClient.GetStream());

				dataIn  = RdStrm.ReadLine(); //This is handshake message
				if (dataIn.IndexOf("+OK") >= 0)
				{
					//Send account name
					Data     = "USER " + account + CRLF;
					sendData = Encoding.ASCII.GetBytes(Data.ToCharArray()); //Convert the data to bytes
					if(NetStrm.CanWrite)
						NetStrm.Write(sendData, 0, sendData.Length); //Send the data to the host
					else
						throw new SocketException();

					dataIn   = RdStrm.ReadLine(); //Get the respose
					if (dataIn.IndexOf("+OK") >= 0)
					{
						//Send password
						Data     = "PASS " + password + CRLF;
						sendData = Encoding.ASCII.GetBytes(Data.ToCharArray()); //Convert the data to bytes
						if(NetStrm.CanWrite)
							NetStrm.Write(sendData, 0, sendData.Length); //Send the data to the host
						else
							throw new SocketException();

						dataIn   = RdStrm.ReadLine(); //Get the respose
						if (dataIn.IndexOf("+OK") >= 0)
						{
							//check number of new mails
							Data     = "STAT" + CRLF;
							sendData = Encoding.ASCII.GetBytes(Data.ToCharArray()); //Convert the data to bytes
							if(NetStrm.CanWrite)
								NetStrm.Write(sendData, 0, sendData.Length); //Send the data to the host
							else
								throw new SocketException();

							dataIn   = RdStrm.ReadLine(); //Get the respose
							if (dataIn.IndexOf("+OK") >= 0)
							{
								// With a reply such as "+OK 3 4521", tempInt is 3 and tempInt2 is
								// 5. Substring gives " 3", and Convert.ToInt32 allows the leading
								// space, so the count is 3.
								int tempInt = dataIn.IndexOf(" ", dataIn.IndexOf("+OK") + 3);
								int tempInt2 = dataIn.IndexOf(" ", tempInt + 1);
								msgCount = Convert.ToInt32(dataIn.Substring(tempInt, tempInt2 - tempInt));
							}
							else
							{
								WiRNSMain.WiRNSLogger.Log("Error retrieving POP3 status:" + dataIn);
							}
						}
						else
						{
							WiRNSMain.WiRNSLogger.Log("POP3 password error: " + dataIn);
						}
					}
					else
					{
						WiRNSMain.DebugLogger.Log("POP3 user id error:" + dataIn);
					}
				}
				else
				{
					WiRNSMain.DebugLogger.Log("Unable to connect to POP3 server:" + dataIn);
				}
			}
			catch(Exception e)
			{
				WiRNSMain.WiRNSLogger.Log("Error: " + e.ToString());
			}
			return msgCount;
		}
		/// <summary>
		/// Sends QUIT, reads the reply and closes both streams. Any exception is swallowed,
		/// including one from a stream that was never opened.
		/// </summary>
		private static void DisconnectPop3()
		{
			try
			{
				//Send the quit command
				Data     = "QUIT" + CRLF;
				sendData = Encoding.ASCII.GetBytes(Data.ToCharArray());
				NetStrm.Write(sendData, 0, sendData.Length);

				dataIn   = RdStrm.ReadLine(); //Get the respose

				if (NetStrm != null) 
				{
					NetStrm.Close(); 
				}
				if (RdStrm != null) 
				{
					RdStrm.Close(); 
				}
			} 
			catch 
			{
			}
		}
		#endregion
		#region MAPI Functions
		/// <summary>
		/// Returns whether the MAPI Logon succeeded, logging a failure.
		/// </summary>
		private static bool ConnectMAPI(Win32Mapi.Mapi ma)
		{
			if( ma.Logon( IntPtr.Zero ) )
			{
				return true;
			}
			else
			{
				WiRNSMain.DebugLogger.Log("Unable to connect to MAPI application.");
				return false;
			}
		}
		#endregion

		/// <summary>
		/// Re-reads CheckEmail and CheckInterval. The interval is in minutes, so 5 becomes 300000
		/// ms. An existing timer is left as it is, so a new interval applies only after
		/// StopEmailTimer. A disabled setting or an interval of zero or less stops the timer.
		/// </summary>
		public static void StartEmailTimer()
		{
			registryKeyEmail = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\email", true);
			checkEmail     = Convert.ToBoolean((string)registryKeyEmail.GetValue("CheckEmail", "false"));
			checkInterval  = Convert.ToInt32((string)registryKeyEmail.GetValue("CheckInterval", "0"));
			registryKeyEmail.Close();
			if (checkEmail && checkInterval > 0)
			{
				if (emailTimer == null)
				{
					emailTimer = new Timer();
					emailTimer.Interval=checkInterval*60000;
					// Enabled already starts the timer. The handler is attached before the first
					// interval can elapse, because that interval is at least one minute.
					emailTimer.Enabled=true;
					// Hook up the Elapsed event for the timer. 
					emailTimer.Elapsed += new ElapsedEventHandler(TimedCheckEmail);
					emailTimer.Start();
					WiRNSMain.WiRNSLogger.Log("Configured to check for e-mail requests every " + checkInterval + " minute(s)");
				}
			}
			else
			{
				StopEmailTimer();
			}
		}
		/// <summary>
		/// Stops the timer and drops the reference, so the next StartEmailTimer builds a new timer
		/// with the current interval.
		/// </summary>
		public static void StopEmailTimer()
		{
			try
			{
				if (emailTimer != null)
				{
					emailTimer.Stop();
					emailTimer.Enabled = false;
					emailTimer = null;
					WiRNSMain.WiRNSLogger.Log("e-mail check halted");
				}
			}
			catch (Exception e)
			{
				WiRNSMain.WiRNSLogger.Log("Error stoppinge-mail timer: " + e);
			}
		}
	}
}
