using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace WiRNS.Replay
{
	/// <summary>
	/// A unit's file system over HTTP: /httpfs-volinfo, -ls, -fstat, -readfile, -rm, -mkdir,
	/// -create and -writefile, each given the file's name. A reply starts with a status line,
	/// 00000000 when done (the server's own unit writes it "0" for volinfo, fstat and ls), else an
	/// error code such as 80820005 (no such file); then key=value or name lines, or for readfile
	/// the file's bytes. One show file at a time downloads in the background (DownloadThread).
	/// </summary>
	public class FileStuff
	{
		public static Thread DownloadThread;
		/// <summary>
		/// The unit's file being downloaded (/Video/showid.mpg), the local file's name and the
		/// unit's IP.
		/// </summary>
		public static string file = "";
		public static string name = "";
		public static string replayIP = "";
		private static bool cancel;

		private string ip;
		private string remoteFile;
		private string localFile;
		private long size;

		public FileStuff(string ip)
		{
			this.ip = ip;
		}

		/// <summary>
		/// remoteFile and localFile; for DeleteShow, the show's id and its channel's id.
		/// </summary>
		public FileStuff(string remoteFile, string ip, string localFile) : this(remoteFile, ip, localFile, 0)
		{
		}

		public FileStuff(string remoteFile, string ip, string localFile, long size)
		{
			this.remoteFile = remoteFile;
			this.ip = ip;
			this.localFile = localFile;
			this.size = size;
		}

		/// <summary>
		/// The call's values ("name=path&pos=0") travel as __Q_, the lower-case hex of their
		/// HTTPFSEncrypt.
		/// </summary>
		private static string Url(string ip, string command, string query)
		{
			return "http://" + ip + "/httpfs-" + command + "?__Q_=" + ReplayCrypt.ByteArrayToHexString(ReplayCrypt.HTTPFSEncrypt(query)).ToLower();
		}

		/// <summary>
		/// The reply's lines; the first is the status.
		/// </summary>
		private static string[] Call(string ip, string command, string path)
		{
			return HTTPClient.GetAsString(Url(ip, command, "name=" + path)).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		private static string Value(string[] reply, string key)
		{
			foreach (string line in reply)
			{
				if (line.StartsWith(key + "="))
					return line.Substring(key.Length + 1);
			}
			return "";
		}

		/// <summary>
		/// "capacity,in use" in bytes of the volume holding path.
		/// </summary>
		public static string httpfsvolinfo(string path, string ip)
		{
			string[] reply = Call(ip, "volinfo", path);
			if (reply[0].TrimStart('0') != "")
				throw new IOException("volinfo " + path + ": " + reply[0]);
			return Convert.ToInt64(Value(reply, "cap")) + "," + Convert.ToInt64(Value(reply, "inuse"));
		}

		/// <summary>
		/// The unit's /Video volume as httpfsvolinfo gives it.
		/// </summary>
		public string GetVolInfo()
		{
			return httpfsvolinfo("/Video", ip);
		}

		/// <summary>
		/// The size of a file on the unit, or 0 when it is not there.
		/// </summary>
		public static long GetFileSize(string path, string ip)
		{
			try
			{
				string[] reply = Call(ip, "fstat", path);
				return (reply[0].TrimStart('0') == "") ? Convert.ToInt64(Value(reply, "size")) : 0;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Adds the files under path (its folders searched too) to photos as full names,
		/// "/Photo/Trip/a.jpg". Returns how many it added.
		/// </summary>
		public static int GetPhotos(string path, string ip, ref ArrayList photos)
		{
			int found = 0;
			string[] reply = Call(ip, "ls", path);
			for (int i = 1; reply[0].TrimStart('0') == "" && i < reply.Length; i++)
			{
				string entry = path + "/" + reply[i];
				if (Value(Call(ip, "fstat", entry), "type") == "d")
				{
					found += GetPhotos(entry, ip, ref photos);
				}
				else
				{
					photos.Add(entry);
					found++;
				}
			}
			return found;
		}

		/// <summary>
		/// Copies replayDir/fileName from the unit to wirnsDir\fileName. Returns the status.
		/// </summary>
		public static string httpfsreadfile(string fileName, string replayDir, string wirnsDir, string ip)
		{
			byte[] data = HTTPClient.Get(Url(ip, "readfile", "name=" + replayDir + "/" + fileName));
			File.WriteAllBytes(wirnsDir + @"\" + fileName, data);
			return "00000000";
		}

		public static string httpfsrm(string path, string ip)
		{
			return Call(ip, "rm", path)[0];
		}

		public static string httpfsmkdir(string path, string ip)
		{
			return Call(ip, "mkdir", path)[0];
		}

		/// <summary>
		/// Copies wirnsDir\fileName to the unit as replayDir/fileName. Returns the status.
		/// </summary>
		public static string uploadPhoto(string fileName, string replayDir, string wirnsDir, string ip)
		{
			string path = replayDir + "/" + fileName;
			string status = Call(ip, "create", path)[0];
			if (status != "00000000")
				return status;
			WebClient client = new WebClient();
			byte[] reply = client.UploadData(Url(ip, "writefile", "name=" + path + "&pos=0"), File.ReadAllBytes(wirnsDir + @"\" + fileName));
			return Encoding.Default.GetString(reply).Split('\n')[0];
		}

		/// <summary>
		/// Deletes the show (this object's show and channel ids) from the unit; "00000000" when
		/// done.
		/// </summary>
		public string DeleteShow()
		{
			return HTTPClient.GetAsString(String.Format("http://{0}/http_replay_guide-delete_show?channel_id={1:x}&show_id={2:x}&serial_no={3}",
				ip, Convert.ToInt32(localFile), Convert.ToInt32(remoteFile), WiRNSMain.config.serialNumber)).Split('\n')[0];
		}

		/// <summary>
		/// Downloads remoteFile to localFile, going on from where an earlier try stopped, until
		/// done or cancelled.
		/// </summary>
		public void DownLoadFile()
		{
			file = remoteFile;
			name = Path.GetFileName(localFile.Replace('\\', '/'));
			replayIP = ip;
			cancel = false;
			FileStream output = new FileStream(localFile, FileMode.Append);
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url(ip, "readfile", "name=" + remoteFile + "&pos=" + output.Length));
				Stream input = request.GetResponse().GetResponseStream();
				byte[] buffer = new byte[65536];
				int read;
				while (!cancel && (read = input.Read(buffer, 0, buffer.Length)) > 0)
					output.Write(buffer, 0, read);
				input.Close();
				WiRNSMain.WiRNSLogger.Log((cancel ? "Cancelled download of " : "Downloaded ") + name + " (" + output.Length + ((size > 0) ? " of " + size : "") + " bytes).");
			}
			catch (Exception e)
			{
				WiRNSMain.WiRNSLogger.Log("Download of " + name + " failed.");
				WiRNSMain.DebugLogger.Log("DownLoadFile: " + e);
			}
			output.Close();
		}

		public void StartThread()
		{
			DownloadThread = new Thread(new ThreadStart(DownloadShow));
			DownloadThread.IsBackground = true;
			DownloadThread.Start();
		}

		/// <summary>
		/// A show's download on its own thread: once the file is whole, the unit's recording is
		/// marked downloaded (replayguide), the show's details (which the show page writes
		/// meanwhile to temp\name.xml in its folder) join it and the local shows are read again.
		/// </summary>
		private void DownloadShow()
		{
			DownLoadFile();
			string show = localFile.Replace('\\', '/');
			string details = Path.GetDirectoryName(show) + "/temp/" + Path.GetFileNameWithoutExtension(show) + ".xml";
			if (cancel || (size > 0 && new FileInfo(show).Length < size))
				return;
			// On this thread an error would end the server: it is logged, as DownLoadFile's are.
			try
			{
				Finisar.SQLite.SQLiteConnection conn = WiRNSMain.OpenDatabase();
				Finisar.SQLite.SQLiteCommand cmd = conn.CreateCommand();
				cmd.CommandText = "UPDATE replayguide SET downloaded = 'true' WHERE showid = ? AND serialnumber IN (SELECT serialnumber FROM replays WHERE ipaddress = ?)";
				WiRNSMain.SetSqlParameters(cmd, Path.GetFileNameWithoutExtension(remoteFile), ip);
				cmd.ExecuteNonQuery();
				conn.Close();
				for (int wait = 0; wait < 10 && !File.Exists(details); wait++)
					Thread.Sleep(1000);
				if (File.Exists(details))
				{
					File.Move(details, Path.ChangeExtension(show, ".xml"));
					WiRNSMain.RefreshWiRNS();
				}
			}
			catch (Exception e)
			{
				WiRNSMain.DebugLogger.Log("DownloadShow: " + e);
			}
		}

		public static bool IsFileDownloading()
		{
			return DownloadThread != null && DownloadThread.IsAlive;
		}

		/// <summary>
		/// Stops the download of the local file showName (without extension).
		/// </summary>
		public static void CancelThread(string showName)
		{
			if (IsFileDownloading() && Path.GetFileNameWithoutExtension(name) == showName)
			{
				cancel = true;
				DownloadThread.Join();
			}
		}
	}
}
