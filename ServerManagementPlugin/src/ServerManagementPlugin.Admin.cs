/*
 * Does the administration pages' work. Each page method reads its own fields from the raw query or
 * form body; when the field is present it acts on the database, a file or the registry, and
 * otherwise it returns an HTML form or list for the admin page. Database work opens a connection
 * through WiRNSMain.OpenDatabase, passes values through SetSqlParameters and closes the connection
 * before returning. BackupRegistry walks the configuration tree recursively into a .reg text file.
 * DowngradeWiRNS hands a chosen backup folder to WiRNSMon.exe.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Web;
using Microsoft.Win32;
using Finisar.SQLite;
using WiRNS.Replay;

namespace WiRNS
{
	/// <summary>
	/// The administration pages' own work: show paths, database and registry backups, the
	/// downgrade, the local shows a unit deletes, and the reply helpers.
	/// </summary>
	public partial class ServerManagementPlugin
	{
		/// <summary>
		/// Returns a zero-filled copy that is size bytes longer, with the original bytes at its
		/// start.
		/// </summary>
		private byte[] GrowArray(byte[] array, int size)
		{
			byte[] retBytes = new byte[array.Length + size];
			Array.Copy(array, retBytes, array.Length);
			return retBytes;
		}

		private static string getPaddedHex(long l)
		{
			// "X8" pads to at least eight upper-case hex digits: 255 gives "000000FF". Longer
			// values keep all their digits.
			return l.ToString("X8");
		}

		/// <summary>
		/// The page images asked for as /images/?name=...: blank placeholders of the page
		/// colour.
		/// </summary>
		private byte[] DoImage(string requestValues)
		{
			// Draws a 16x16 white GIF whatever requestValues holds. The Graphics object is
			// disposed before Save so its drawing is complete.
			Bitmap image = new Bitmap(16, 16);
			Graphics g = Graphics.FromImage(image);
			g.Clear(Color.White);
			g.Dispose();
			MemoryStream data = new MemoryStream();
			image.Save(data, ImageFormat.Gif);
			image.Dispose();
			return data.ToArray();
		}

		/// <summary>
		/// Deletes a local show's files and its row of localfiles; false when it is unknown or a
		/// file is in use.
		/// </summary>
		private bool DeleteShow(string showID)
		{
			// An empty real name means the ID is unknown, and nothing is touched.
			string realName = WiRNSMain.GetRealFileName(showID);
			if (realName == "")
				return false;
			try
			{
				// Backslashes become slashes before the Path calls. Every file in the folder whose
				// name is the base name plus ".*" is deleted, so all companion files of the show
				// go together.
				string folder = Path.GetDirectoryName(realName.Replace('\\', '/'));
				foreach (string file in Directory.GetFiles(folder, Path.GetFileName(realName.Replace('\\', '/')) + ".*"))
					File.Delete(file);
			}
			catch (IOException)
			{
				// An IOException stops the work before the database row is removed. Files deleted
				// before the failure stay deleted. Other exception types are not caught here.
				return false;
			}
			// The row lives in shows.db, not in the default database that OpenDatabase() opens.
			SQLiteConnection conn = WiRNSMain.OpenDatabase(WiRNSMain.aPath + @"\shows.db");
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "DELETE FROM localfiles WHERE ShowID = ?";
			WiRNSMain.SetSqlParameters(cmd, showID);
			cmd.ExecuteNonQuery();
			conn.Close();
			return true;
		}

		/// <summary>
		/// Writes every value under Software\WiRNS to WiRNS.reg in the data folder, in the
		/// registry editor's text form.
		/// </summary>
		private void BackupRegistry()
		{
			// This first line marks the text as a registry editor import file.
			StringBuilder reg = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS");
			AddRegistryKey(reg, key, @"HKEY_LOCAL_MACHINE\Software\WiRNS");
			key.Close();
			File.WriteAllText(WiRNSMain.aPath + @"\WiRNS.reg", reg.ToString(), Encoding.Default);
		}

		private void AddRegistryKey(StringBuilder reg, RegistryKey key, string path)
		{
			reg.Append("\r\n[" + path + "]\r\n");
			// Each value is written as a quoted string, whatever its registry type, with
			// backslashes and quotes escaped. A DWORD 5 becomes "name"="5", and C:\x becomes
			// "C:\\x".
			foreach (string name in key.GetValueNames())
				reg.Append("\"" + name + "\"=\"" + Convert.ToString(key.GetValue(name)).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"\r\n");
			foreach (string name in key.GetSubKeyNames())
			{
				// Depth-first: a subkey's whole subtree is written before its next sibling, and
				// each subkey is closed after its subtree.
				RegistryKey subKey = key.OpenSubKey(name);
				AddRegistryKey(reg, subKey, path + @"\" + name);
				subKey.Close();
			}
		}

		/// <summary>
		/// table=... refills that table of wirns.db from its backup (wirns.db.bak); without it,
		/// the form that picks the table.
		/// </summary>
		private string RestoreDatabase(string requestValues)
		{
			string table = null;
			// If "table=" appears more than once, the last one wins, unlike GetValue.
			foreach (string pair in (requestValues == null ? "" : requestValues).Split('&'))
			{
				if (pair.StartsWith("table="))
					table = HttpUtility.UrlDecode(pair.Substring(6));
			}
			if (table != null)
			{
				// wirns.db.startup exists only while the restore runs and is deleted right after
				// it.
				WiRNSMain.BackupDatabase("wirns.db.bak", "wirns.db.startup");
				// A false result is reported on the page as "there is no backup".
				bool restored = DBRestore.RestoreDatabase(table);
				File.Delete(WiRNSMain.aPath + @"\wirns.db.startup");
				return "<META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/index\"></DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Table " + HttpUtility.HtmlEncode(table)
					+ (restored ? " restored" : " not restored: there is no backup") + ".</FONT>";
			}
			string page = "<title>WiRNS - Restore Database</title></DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT>"
				+ "<FORM ACTION=\"/manage/RestoreDatabase\" METHOD=\"POST\"><FONT FACE=\"Verdana\" SIZE=\"2\">Restore table from the backup: </FONT><SELECT NAME=\"table\">";
			SQLiteConnection conn = WiRNSMain.OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			// Offers every table of the main database, in name order.
			cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name";
			SQLiteDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
				page += "<OPTION>" + HttpUtility.HtmlEncode(reader.GetString(0));
			reader.Close();
			conn.Close();
			return page + "</SELECT> <INPUT TYPE=\"SUBMIT\" VALUE=\"Restore\"></FORM>";
		}

		/// <summary>
		/// folder=... has the monitor put back the files of that update backup ("Backup ..."
		/// folders beside the program); without it, the list of backups.
		/// </summary>
		private string DowngradeWiRNS(string requestValues)
		{
			string install = Path.GetDirectoryName(typeof(WiRNSMain).Assembly.Location);
			string folder = null;
			foreach (string pair in (requestValues == null ? "" : requestValues).Split('&'))
			{
				if (pair.StartsWith("folder="))
					folder = HttpUtility.UrlDecode(pair.Substring(7));
			}
			// The folder must name an existing directory under the install folder; otherwise the
			// list of backups is shown.
			if (folder != null && Directory.Exists(install + @"\" + folder))
			{
				// Starts the monitor with "downgrade" and the quoted full path, then returns at
				// once without waiting for it.
				Process.Start(Path.Combine(install, "WiRNSMon.exe"), "downgrade \"" + install + @"\" + folder + "\"");
				return "</DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">WiRNS is going back to " + HttpUtility.HtmlEncode(folder) + " and will restart.</FONT>";
			}
			string page = "<title>WiRNS - Downgrade</title></DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT><BR>";
			// Only folders named "Backup ..." are listed, sorted by name.
			string[] backups = Directory.GetDirectories(install, "Backup *");
			Array.Sort(backups);
			foreach (string backup in backups)
			{
				string name = Path.GetFileName(backup);
				page += "<A HREF=\"/manage/Downgrade?folder=" + HttpUtility.UrlEncode(name) + "\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(name) + "</FONT></A><BR>";
			}
			return page + ((backups.Length == 0) ? "<FONT FACE=\"Verdana\" SIZE=\"2\">There are no update backups.</FONT>" : "");
		}

		/// <summary>
		/// The folders of local shows (table showPaths) and the units whose guide lists them
		/// (replayShowPaths): add=path, delete=key, or key=...&amp;serial=... to give a path to a unit.
		/// </summary>
		private string UpdateShowPathConfiguration(string requestValues)
		{
			string add = null, delete = null, key = null, serial = null;
			foreach (string pair in (requestValues == null ? "" : requestValues).Split('&'))
			{
				// Only the text between the first and second '=' is kept, so "add=C:\a=b" yields
				// "C:\a".
				string[] parts = pair.Split('=');
				if (parts.Length < 2)
					continue;
				string value = HttpUtility.UrlDecode(parts[1]);
				switch (parts[0])
				{
					case "add": add = value; break;
					case "delete": delete = value; break;
					case "key": key = value; break;
					case "serial": serial = value; break;
				}
			}
			SQLiteConnection conn = WiRNSMain.OpenDatabase();
			SQLiteCommand cmd = conn.CreateCommand();
			// Only one action runs per request, in this order of priority: add, then delete, then
			// key with serial.
			if (add != null || delete != null || (key != null && serial != null))
			{
				if (add != null)
				{
					cmd.CommandText = "INSERT INTO showPaths (path, enabled) VALUES (?, 'true')";
					WiRNSMain.SetSqlParameters(cmd, add);
				}
				else if (delete != null)
				{
					cmd.CommandText = "DELETE FROM showPaths WHERE pathkey = ?";
					WiRNSMain.SetSqlParameters(cmd, delete);
				}
				else
				{
					cmd.CommandText = "INSERT INTO replayShowPaths (serialnumber, pathkey) VALUES (?, ?)";
					WiRNSMain.SetSqlParameters(cmd, serial, key);
				}
				cmd.ExecuteNonQuery();
				conn.Close();
				// The connection is closed before BuildPathList rebuilds the path list from the
				// changed tables.
				WiRNSMain.BuildPathList();
				return "<META HTTP-EQUIV=Refresh CONTENT=\"2; URL=/manage/ConfigurePaths\"></DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Show paths updated.</FONT>";
			}
			// The list of units is built once and reused in every row's form.
			string units = "";
			for (int i = 0; i < WiRNSMain.replays.Count; i++)
			{
				ReplayType replay = (ReplayType)WiRNSMain.replays.GetByIndex(i);
				units += "<OPTION VALUE=\"" + HttpUtility.HtmlAttributeEncode(replay.serial) + "\">" + HttpUtility.HtmlEncode(replay.name);
			}
			string page = "<title>WiRNS - Show Paths</title></DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT>"
				+ "<TABLE BORDER=1 CELLPADDING=2><TR><TD>Path</TD><TD>Units</TD><TD></TD><TD></TD></TR>";
			// The subquery joins each path's unit serials into one comma-separated cell.
			cmd.CommandText = "SELECT a.pathkey, a.path, (SELECT group_concat(b.serialnumber, ', ') FROM replayShowPaths AS b WHERE b.pathkey = a.pathkey) FROM showPaths AS a";
			SQLiteDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				string pathKey = reader.GetString(0);
				page += "<TR><TD>" + HttpUtility.HtmlEncode(reader.GetString(1)) + "</TD><TD>" + HttpUtility.HtmlEncode(reader.GetString(2)) + "</TD>"
					+ "<TD><FORM ACTION=\"/manage/ConfigurePaths\" METHOD=\"POST\"><INPUT TYPE=\"HIDDEN\" NAME=\"key\" VALUE=\"" + pathKey + "\"><SELECT NAME=\"serial\">" + units + "</SELECT><INPUT TYPE=\"SUBMIT\" VALUE=\"Give to unit\"></FORM></TD>"
					+ "<TD><A HREF=\"/manage/ConfigurePaths?delete=" + pathKey + "\">Delete</A></TD></TR>";
			}
			reader.Close();
			conn.Close();
			return page + "</TABLE><FORM ACTION=\"/manage/ConfigurePaths\" METHOD=\"POST\">Folder: <INPUT TYPE=\"TEXT\" NAME=\"add\" SIZE=\"60\"><INPUT TYPE=\"SUBMIT\" VALUE=\"Add\"></FORM>";
		}
	}
}
