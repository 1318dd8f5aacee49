using System;

namespace WiRNS
{
	/// <summary>
	/// What the remote-control page (/remote/ShowRemote) takes from the server: its buttons
	/// when aPath\WirnsRemote.csv does not give them.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// The button rows of the remote-control form without WirnsRemote.csv: the digit keys
		/// (codes 180-189, as the page's keyboard map sends them), space (932) and delete (134).
		/// </summary>
		public static string remoteHtml =
			"\t\t<TR ALIGN=\"CENTER\">" + RemoteButton("K181", "1") + RemoteButton("K182", "2") + RemoteButton("K183", "3") + "</TR>\r\n" +
			"\t\t<TR ALIGN=\"CENTER\">" + RemoteButton("K184", "4") + RemoteButton("K185", "5") + RemoteButton("K186", "6") + "</TR>\r\n" +
			"\t\t<TR ALIGN=\"CENTER\">" + RemoteButton("K187", "7") + RemoteButton("K188", "8") + RemoteButton("K189", "9") + "</TR>\r\n" +
			"\t\t<TR ALIGN=\"CENTER\">" + RemoteButton("K932", "Space") + RemoteButton("K180", "0") + RemoteButton("K134", "Delete") + "</TR>\r\n";

		private static string RemoteButton(string code, string label)
		{
			return "<TD WIDTH=\"10%\"><input type=\"submit\" name=\"" + code + "\" style=\"font-family:Verdana; font-weight:bold; font-size:14px; width:100%\" value=\"" + label + "\"></TD>";
		}
	}
}
