using System;
using Microsoft.Win32;

namespace WiRNS
{
	/// <summary>
	/// The pieces every admin page is made of: the page head and menu in the user's colours
	/// (configuration\pageformat), the scripts the forms call, and the headers of file replies.
	/// </summary>
	public partial class WiRNSMain
	{
		/// <summary>
		/// The page format's colours as a new install has them (name, value).
		/// </summary>
		private static string[] pageColors = { "Background", "#FFFFFF", "Text", "#000000", "DarkRow", "#C0C0C0", "LightRow", "#FFFFFF",
			"PageHeader", "#29414A", "PageHeaderText", "#FFFFFF", "MenuLabelOn", "#73A2FF", "MenuLabelOff", "#336699", "MenuItemOn", "#D69A18",
			"MenuItemOff", "#336699", "MenuText", "#FFFFFF", "todoNo", "#FF0000", "todoMaybe", "#FFFF00", "todoAlready", "#64FA0A", "todoEarlier", "#F9972B" };

		/// <summary>
		/// Writes the colours the page format does not have yet, so that the pages and the colour
		/// page show them.
		/// </summary>
		private static void SetPageColors()
		{
			RegistryKey pageFormat = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration\pageformat");
			for (int i = 0; i < pageColors.Length; i += 2)
			{
				if (pageFormat.GetValue(pageColors[i]) == null)
					pageFormat.SetValue(pageColors[i], pageColors[i + 1]);
			}
			pageFormat.Close();
		}

		/// <summary>
		/// The page head, styles and menu; it leaves a DIV open that each page closes before
		/// calling contentTop(). "&lt;!--SLIDER--&gt;" and "&lt;!--RSS--&gt;" mark where a page adds
		/// its slider script and feed links.
		/// </summary>
		public static string wirnsStatusHeader
		{
			get
			{
				RegistryKey pageFormat = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration\pageformat");
				string header = "<HTML><HEAD><STYLE>"
					+ "BODY{background-color:" + pageFormat.GetValue("Background") + ";color:" + pageFormat.GetValue("Text") + "}"
					+ ".pageheader{background-color:" + pageFormat.GetValue("PageHeader") + ";color:" + pageFormat.GetValue("PageHeaderText") + "}"
					+ ".menu{background-color:" + pageFormat.GetValue("MenuItemOff") + "}"
					+ ".menu A{color:" + pageFormat.GetValue("MenuText") + ";font-family:Verdana;font-size:10pt}"
					+ ".darkrow{background-color:" + pageFormat.GetValue("DarkRow") + "}"
					+ ".lightrow{background-color:" + pageFormat.GetValue("LightRow") + "}"
					+ "</STYLE><!--SLIDER--><!--RSS-->"
					+ "<SCRIPT language=JavaScript>function contentTop(){window.scrollTo(0,0);}</SCRIPT></HEAD>"
					+ "<TABLE CLASS=\"menu\" WIDTH=\"100%\"><TR><TD>";
				pageFormat.Close();
				string[] menu = { "index", "Status", "ConfigureWirns", "WiRNS", "ConfigureReplays", "Replays", "ConfigureDataDirect", "Listings",
					"ConfigurePPV", "PPV", "ConfigureEmail", "Email", "ConfigureIVS", "IVS", "ConfigureEvents", "Events", "Recordings", "Recordings",
					"ConfigurePaths", "Show Paths", "ConfigurePage", "Page", "ConfigureUpdater", "Updater", "Favorites", "Favorites", "ViewLogFile", "Log" };
				for (int i = 0; i < menu.Length; i += 2)
					header += "<A HREF=\"/manage/" + menu[i] + "\">" + menu[i + 1] + "</A> ";
				return header + "</TD></TR></TABLE><DIV>";
			}
		}

		/// <summary>
		/// slider(init, tpl): a range control that writes its value into the form field
		/// init.s_name of form init.s_form.
		/// </summary>
		public static string sliderJavascript = "<SCRIPT language=JavaScript>function slider(a_init,a_tpl){"
			+ "document.write('<input type=\"range\" min=\"'+a_init.n_minValue+'\" max=\"'+a_init.n_maxValue+'\" step=\"'+a_init.n_step+'\" value=\"'+a_init.n_value+'\" style=\"width:'+a_tpl.n_controlWidth+'px\""
			+ " onchange=\"document.forms['+a_init.s_form+'].elements[\\''+a_init.s_name+'\\'].value=this.value\">');"
			+ "document.forms[a_init.s_form].elements[a_init.s_name].value=a_init.n_value;}</SCRIPT>";

		/// <summary>
		/// TCP.popup(field) opens the colour picker for a form field; resetColors() puts the page
		/// format's colours back to their defaults.
		/// </summary>
		public static string pickerJavascript
		{
			get
			{
				string colors = "";
				for (int i = 0; i < pageColors.Length; i += 2)
					colors += ((i > 0) ? "," : "") + pageColors[i] + ":'" + pageColors[i + 1] + "'";
				return "var TCP={field:null,popup:function(f){TCP.field=f;window.open('/manage/PickerPopup','picker','width=260,height=120');}};\n"
					+ "function resetColors(){var d={" + colors + "};var e=document.forms['picker'].elements;for(var n in d){if(e[n])e[n].value=d[n];}}\n";
			}
		}

		/// <summary>
		/// The picker window: a click on a colour writes it into the field the page opened it for.
		/// </summary>
		public static string pickerPopup
		{
			get
			{
				string page = "<HTML><BODY><TABLE CELLSPACING=1><TR>";
				string[] steps = { "00", "66", "CC", "FF" };
				int cell = 0;
				foreach (string r in steps)
					foreach (string g in steps)
						foreach (string b in steps)
						{
							page += "<TD BGCOLOR=\"#" + r + g + b + "\" WIDTH=12 HEIGHT=12 onclick=\"window.opener.TCP.field.value='#" + r + g + b + "';window.close()\"></TD>";
							if (++cell % 16 == 0)
								page += "</TR><TR>";
						}
				return page + "</TR></TABLE></BODY></HTML>";
			}
		}

		/// <summary>
		/// The pages' scripts: popUp(url) opens a window; popup(text, colour) and kill() show and
		/// hide a hover note; dlShow(id) flips a show's download button before its form posts;
		/// delShow and preserveShow ask /manage/ReplayGuideShow to delete or keep a show (200:
		/// done) and mark its button.
		/// </summary>
		public static string pupWindow = "<SCRIPT LANGUAGE=\"JavaScript\">function popUp(URL){window.open(URL,'popup','toolbar=0,scrollbars=1,resizable=1,width=760,height=535');}\n"
			+ "function popup(t,c){var d=document.getElementById('pup');if(!d){d=document.createElement('DIV');d.id='pup';d.style.position='absolute';document.body.appendChild(d);}"
			+ "d.style.background=c;d.innerHTML=t;d.style.display='block';document.onmousemove=function(e){e=e||window.event;d.style.left=(e.clientX+document.body.scrollLeft+10)+'px';d.style.top=(e.clientY+document.body.scrollTop+10)+'px';};}\n"
			+ "function kill(){var d=document.getElementById('pup');if(d)d.style.display='none';document.onmousemove=null;}\n"
			+ "function dlShow(id){var b=document.getElementById('B'+id);b.value=(b.value=='d/l later')?\"don't d/l\":'d/l later';}\n"
			+ "function showAction(a){var x=new XMLHttpRequest();x.open('POST','/manage/ReplayGuideShow',false);x.send(a);return x.status==200;}\n"
			+ "function delShow(id,t,c,s,ip,r,ch){if(c=='true'&&!confirm('Delete '+t+'?'))return;"
			+ "if(showAction('showID='+s+'&replayIP='+encodeURIComponent(ip)+'&replay='+encodeURIComponent(r)+'&channelID='+ch+'&action=2'))document.getElementById('E'+id).style.visibility='hidden';}\n"
			+ "function preserveShow(id,t,s,r,ch){if(showAction('showID='+s+'&replay='+encodeURIComponent(r)+'&channelID='+ch+'&action=7'))document.getElementById('E'+id).value='Kept';}</SCRIPT>";

		/// <summary>
		/// The search description browsers add as a search engine; --HOST-- is this server.
		/// </summary>
		public static string OpenSearch = "HTTP/1.1 200 OK\r\nContent-Type: application/opensearchdescription+xml\r\nConnection: close\r\n\r\n"
			+ "<?xml version=\"1.0\"?><OpenSearchDescription xmlns=\"http://a9.com/-/spec/opensearch/1.1/\"><ShortName>WiRNS Search</ShortName>"
			+ "<Description>Search the guide</Description><Url type=\"text/html\" template=\"http://--HOST--/manage/ShowSearch?option=title&amp;showtitle={searchTerms}\"/></OpenSearchDescription>";

		public static string WapIndex = "<?xml version=\"1.0\"?><wml><card title=\"WiRNS\"><p><a href=\"/manage/index\">WiRNS</a></p></card></wml>";

		/// <summary>
		/// The headers of a file sent in chunks (HTTP/1.1) or to the end of the connection (1.0).
		/// </summary>
		public static string HTTP11HeaderXUA
		{
			get { return "HTTP/1.1 200 OK\r\n" + XUserAgent + "Content-Type: application/octet-stream\r\nTransfer-Encoding: chunked\r\nConnection: close\r\n\r\n"; }
		}

		public static string HTTP10HeaderXUA
		{
			get { return "HTTP/1.0 200 OK\r\n" + XUserAgent + "Content-Type: application/octet-stream\r\nConnection: close\r\n\r\n"; }
		}
	}
}
