namespace WiRNS
{
	/// <summary>
	/// The head of the web pages that the plugins answer with (the channel remap, remote-control
	/// and admin pages).
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// Opens the page and its status line (a DIV that the page closes), and defines
		/// contentTop(), which each page calls once its own head is written. The admin pages put
		/// their scripts in place of the SLIDER and RSS marks.
		/// </summary>
		public static string wirnsStatusHeader =
			"<HTML><HEAD><META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=iso-8859-1\">\n" +
			"<!--SLIDER--><!--RSS-->\n" +
			"<SCRIPT language=JavaScript>function contentTop() { window.scrollTo(0, 0); }</SCRIPT>\n" +
			"</HEAD>\n<DIV>";
	}
}
