using System;
using System.Data;
using System.Net.Sockets;
using System.Web;
using Microsoft.Win32;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace WiRNS
{
	public partial class ServerManagementPlugin
	{
 /// <summary>
 /// Returns HTML in both branches: a short confirmation page after an update, or the settings form
 /// when requestValues is null. requestValues is read as a URL-encoded form body such as
 /// "ConfirmDelete=TRUE&amp;guideHours=4&amp;Background=%23FFFFFF". The switch matches keys without
 /// regard to case, but the default branch writes them verbatim. The locals read below only feed
 /// the form; the update branch ignores them and writes straight to the keys.
 /// </summary>
 string UpdatePageConfiguration(string requestValues) { 
	// Opened writable because the update branch writes back through this handle. GetValue returns
	// its second argument when a value is absent, so before the first save the form shows these
	// defaults; for example, SuppressTimes reads as "true".
	RegistryKey rkConfiguration = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
	// Booleans are stored as the strings "true" or "false". Posted checkbox values of "TRUE" are
	// lower-cased on write, so Convert.ToBoolean can parse them back here.
	bool confirmDeletes = Convert.ToBoolean((string)rkConfiguration.GetValue("ConfirmDelete", "false"));
	bool simpleInterface = Convert.ToBoolean((string)rkConfiguration.GetValue("SimpleInterface", "false"));
	bool suppressTimes = Convert.ToBoolean((string)rkConfiguration.GetValue("SuppressTimes", "true"));
	// Attribute-encoded because the stored text is echoed inside VALUE="..." of a text input. An
	// empty stored format means the regional settings apply.
	string dateFormat = HttpUtility.HtmlAttributeEncode((string)rkConfiguration.GetValue("DateFormat", ""));
	string timeFormat = HttpUtility.HtmlAttributeEncode((string)rkConfiguration.GetValue("TimeFormat", ""));
	// Kept as raw strings because they are only matched against option values in the dropdowns
	// below. GuideHourSegments counts blocks per hour; it is not a number of minutes.
	string guideHours = (string)rkConfiguration.GetValue("GuideHours", "6");
	string guideSegments = (string)rkConfiguration.GetValue("GuideHourSegments", "2");
	bool guideSnap = Convert.ToBoolean((string)rkConfiguration.GetValue("GuideSnap", "false"));
	
	// Each color is attribute-encoded because it is written into STYLE and VALUE attributes. The
	// registry value names equal the form field names exactly, which is how the default branch of
	// the update switch stores them back.
	RegistryKey rkPageFormat = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration\pageformat", true);
	string backgroundColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("Background", "#000000"));
	string textColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("Text", "#000000"));
	string darkRowColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("DarkRow", "#000000"));
	string lightRowColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("LightRow", "#000000"));
	string deletedShowColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("Deleted", "#000000"));
	string downloadedShowColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("Downloaded", "#000000"));
	string downloadingColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("Downloading", "#000000"));
	string downloadLaterColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("dlLater","#000000"));
	string duplicateColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("Duplicate", "#000000"));
	string duplicateDLColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("DuplicateDL", "#000000"));
	string pageHeaderColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("PageHeader", "#29414A"));
	string pageHeaderTextColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("PageHeaderText", "#FFFFFF"));
	string menuLabelOn = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("MenuLabelOn", "#73A2FF"));
	string menuLabelOff = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("MenuLabelOff", "#336699"));
	string menuItemOn = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("MenuItemOn", "#D69A18"));
	string menuItemOff = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("MenuItemOff", "#336699"));
	string menuTextColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("MenuText", "#FFFFFF"));
	// Unlike its neighbours, this value is passed to Convert.ToBoolean without a string cast; the
	// object overload handles the stored string.
	bool customToDo = Convert.ToBoolean(rkPageFormat.GetValue("CustomToDo", "false"));
	string todoNoColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("todoNo", "#FF0000"));
	string todoMaybeColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("todoMaybe", "#FFFF00"));
	string todoAlreadyColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("todoAlready", "#64FA0A"	));
	string todoEarlierColor = HttpUtility.HtmlAttributeEncode((string)rkPageFormat.GetValue("todoEarlier", "#F9972B"));
	
	bool updateTodo = false;
	// A help icon whose TITLE shows as the browser tooltip. Each row substitutes its own text for
	// REPLACE_ME, and that text is inserted unencoded, so it must contain no double quotes.
	string tooltip = @"<IMG BORDER=""0"" SRC=""/img/guideimage/?color=help&type=questionmark"" TITLE=""REPLACE_ME"">";
	
	// A null body means the form is being requested. Any non-null string takes the update path and
	// resets all checkbox-backed settings before reading the pairs.
	if(requestValues != null) {
		
		// CustomToDo is a checkbox as well, so it is cleared here. If it is posted, no case
		// matches its name, and the default branch rewrites it with "TRUE".
		rkPageFormat.SetValue("CustomToDo", "false".ToLower());
		//first uncheck all the checkboxes (they will be checked if they are
		//on the POST)
		rkConfiguration.SetValue("ConfirmDelete", "false".ToLower());
		rkConfiguration.SetValue("SimpleInterface", "false".ToLower());
		rkConfiguration.SetValue("SuppressTimes", "false".ToLower());
		rkConfiguration.SetValue("GuideSnap", "false".ToLower());
		// These flags follow the same clear-then-set rule as the registry checkboxes, but they
		// live on WiRNSMain.config and are persisted by Save after the loop.
		WiRNSMain.config.awayMode = false;
		WiRNSMain.config.showPriorities = false;
		WiRNSMain.config.showClawfoot = false;
		WiRNSMain.config.showCGtodo = false;
		WiRNSMain.config.showRecent = false;
		WiRNSMain.config.updateFlags = false;
		
		// Holds the URL-decoded value for the date and time cases.
		string s = "";
		// Pairs are applied in order, so a key posted twice keeps its last value. Keys are never
		// URL-decoded; values are decoded only in the date, time and default cases.
		foreach(string thisPair in requestValues.Split('&')) {
			string[] splitPair = thisPair.Split('=');
			switch(splitPair[0].ToLower()) {
				// The submit button posts its own name, UPDATE. Skipping it keeps it from being
				// stored as a pageformat value by the default branch.
				case "update": break;
				case "confirmdelete":
					rkConfiguration.SetValue("ConfirmDelete", splitPair[1].ToLower());
					break;
				case "simpleinterface":
					rkConfiguration.SetValue("SimpleInterface", splitPair[1].ToLower());
					break;
				case "suppresstimes":
					rkConfiguration.SetValue("SuppressTimes", splitPair[1].ToLower());
					break;
				case "dateformat":
					// The format is written to the registry even when empty, so clearing the field
					// removes a custom format. WiRNSMain.dtf is updated in place as well, so the
					// new pattern applies without waiting for a reload.
					s = HttpUtility.UrlDecode(splitPair[1]);
					rkConfiguration.SetValue("DateFormat", s);
					// An empty format falls back to the short date pattern from WiRNSMain.ci's
					// DateTimeFormat.
					if(s == "")
						WiRNSMain.dtf.ShortDatePattern = WiRNSMain.ci.DateTimeFormat.ShortDatePattern;
					else
						WiRNSMain.dtf.ShortDatePattern = s;
					// In .NET patterns "/" stands for the DateSeparator. Forcing the separator to
					// "/" makes a pattern such as "dd/MM/yyyy" print literal slashes even when the
					// culture uses another separator. A pattern without "/" leaves the separator
					// unchanged.
					if(WiRNSMain.dtf.ShortDatePattern.IndexOf("/") >= 0)
						WiRNSMain.dtf.DateSeparator = "/";
					break;
				case "timeformat":
					s = HttpUtility.UrlDecode(splitPair[1]);
					rkConfiguration.SetValue("TimeFormat", s);
					// An empty format restores both the long and short time patterns from
					// WiRNSMain.ci.
					if(s == "") {
						WiRNSMain.dtf.LongTimePattern = WiRNSMain.ci.DateTimeFormat.LongTimePattern;
						WiRNSMain.dtf.ShortTimePattern = WiRNSMain.ci.DateTimeFormat.ShortTimePattern;
					} else {
						// One posted format drives both patterns, and the short one drops the
						// seconds; for example, "HH:mm:ss" gives the short pattern "HH:mm". A
						// format without ":ss" is used unchanged for both.
						WiRNSMain.dtf.LongTimePattern = s;
						WiRNSMain.dtf.ShortTimePattern = s.Replace(":ss","");
					}
					break;
				case "guidehours":
					// Stored as posted, neither decoded nor range-checked. The form's dropdowns
					// offer only 1 to 6 hours and 2 to 6 segments.
					rkConfiguration.SetValue("GuideHours", splitPair[1]);
					break;
				case "guidesegments":
					rkConfiguration.SetValue("GuideHourSegments", splitPair[1]);
					break;
				// For these flag cases only the key's presence matters, since every flag was reset
				// to false above; the posted value is ignored.
				case "showpriorities":
					WiRNSMain.config.showPriorities = true;
					break;
				case "showcfp":
					WiRNSMain.config.showClawfoot = true;
					break;
				case "awaymode":
					WiRNSMain.config.awayMode = true;
					break;
				case "showcgtodo":
					WiRNSMain.config.showCGtodo = true;
					break;
				case "showrecentrec":
					WiRNSMain.config.showRecent = true;
					break;
				case "updateflags":
					WiRNSMain.config.updateFlags = true;
					break;
				case "guidesnap":
					// Unlike the flags above, GuideSnap is kept in the registry, so it is not
					// affected by the Save and reload below.
					rkConfiguration.SetValue("GuideSnap", splitPair[1].ToLower());
					break;
				default: 
					// Catches every color field and CustomToDo, storing the decoded value under
					// the posted name; for example, "Background=%23336699" stores Background =
					// "#336699". Any other unrecognised key also ends up as a pageformat value.
					rkPageFormat.SetValue(splitPair[0], HttpUtility.UrlDecode(splitPair[1]));
					if(splitPair[0].IndexOf("todo") == 0) {
						updateTodo=true;
					}
					break;
			}
		}
		//finished update, close reg key
		rkPageFormat.Close();
		//save to disk and reload
		WiRNSMain.config.Save();
		// Replaces the shared instance, so later readers of WiRNSMain.config get the new object
		// and not the one whose fields were just set.
		WiRNSMain.config = new Configuration();
		// Called only after the replacement, so it runs once the new configuration instance is in
		// place.
		WiRNSMain.SetSecurity();
		
		//build new ToDo strike-through bitmaps if required
		if(updateTodo) {
			WiRNSMain.BuildToDoBitmaps();
		}
		
		return "<HTML><META HTTP-EQUIV=\"Pragma\" CONTENT=\"no-cache\">"
							+"<META HTTP-EQUIV=Refresh CONTENT=\"4; URL=/manage/ConfigurePage\">"
							+ "</DIV><BR><FONT FACE=\"Verdana\" SIZE=\"2\">Page Configuration updated.</FONT></HTML>";
		
	} else {
		
		// The form posts to the URL this method serves. contentTop() and the color picker come
		// from client-side script; the picker code is inlined from WiRNSMain.pickerJavascript.
		// Settings are laid out two per table row. Each takes a label cell plus a colspan=2 input
		// cell, so a row has six columns.
		string page = "<title>WiRNS - Edit Page Configuration</title>"
				+ "</DIV>"
				+ "<SCRIPT language=JavaScript>" + WiRNSMain.pickerJavascript + "</SCRIPT>"
				+ "<SCRIPT language=JavaScript>contentTop();</SCRIPT>"
				+ "<FORM ACTION=\"/manage/ConfigurePage\" NAME=\"picker\" METHOD=\"POST\">"
				+ "<TABLE bgcolor=\"#ffffff\" BORDER=0 CELLPADDING=0 CELLSPACING=0>"
				+ "<TR VALIGN=\"TOP\"><TD>"
				+ "<TABLE BORDER=1 CELLPADDING=3 CELLSPACING=3>";
		
		// An inline width applied to every color text input. The surrounding spaces separate it
		// from the NAME and VALUE attributes it sits between.
		string imgFormat=" STYLE=\"width:75px;\" ";
		// cbStr is shared by every checkbox, so each checkbox sets it to "CHECKED" or clears it
		// before use.
		string cbStr = "";
		string ttStr = "";
		
		// cbStr is still empty from its declaration, so only the true case needs handling here.
		if(simpleInterface) cbStr = "CHECKED";
		ttStr = "For browsers having problems with standard interface.";
		page +="<TR><TD>" + tooltip.Replace("REPLACE_ME", ttStr)
				+ "Use Alternate Interface:</TD><TD colspan=2><INPUT TYPE=\"CHECKBOX\" NAME=\"SimpleInterface\" " + cbStr + " VALUE=\"TRUE\"></TD>";
		if(WiRNSMain.config.awayMode) cbStr = "CHECKED";
		else cbStr = "";
		ttStr = "Serve smaller, low bandwidth pages.";
		page+= "<TD>" + tooltip.Replace("REPLACE_ME", ttStr)
			+ "Away / Low Bandwidth Mode:</TD><TD colspan=2><INPUT TYPE=\"CHECKBOX\" NAME=\"AwayMode\" " + cbStr + " VALUE=\"TRUE\"></TD></TR>";
		
		if(suppressTimes) cbStr = "CHECKED";
		else cbStr = "";
		ttStr = "To Do and Show Search.";
		page+="<TR><TD>" + tooltip.Replace("REPLACE_ME",ttStr)
				+ "Suppress Repeating Show Times:</TD><TD colspan=2><INPUT TYPE=\"CHECKBOX\" NAME=\"SuppressTimes\" " + cbStr + " VALUE=\"TRUE\"></TD>";
		if(confirmDeletes) cbStr = "CHECKED";
			else cbStr = "";
		page+="<TD>Confirm Show Deletes:</TD><TD colspan=2><INPUT TYPE=\"CHECKBOX\" NAME=\"ConfirmDelete\" " + cbStr + " VALUE=\"TRUE\"></TD></TR>";
		if(WiRNSMain.config.showPriorities) cbStr = "CHECKED";
		else cbStr = "";
		ttStr = "Display the WiRNS Calculated show recording priority in ToDo.";
		page+="<TR><TD>" + tooltip.Replace("REPLACE_ME", ttStr)
				+ "Show Priority Values in ToDo:</TD><TD colspan=2><INPUT TYPE=\"CHECKBOX\" NAME=\"ShowPriorities\" " + cbStr + " VALUE=\"TRUE\"></TD>";
		if(WiRNSMain.config.showClawfoot) cbStr = "CHECKED";
			else cbStr = "";
		ttStr = "Display a recording's conflict priority in ToDo.";
		page+="<TD>" + tooltip.Replace("REPLACE_ME", ttStr)
				+ "Show Conflict Priority in ToDo:</TD><TD colspan=2><INPUT TYPE=\"CHECKBOX\" NAME=\"ShowCFP\" " + cbStr + " VALUE=\"TRUE\"></TD></TR>";
		// The stored guideHours text selects an option by string replacement. For example, "4"
		// turns option value="4" into option SELECTED="selected" VALUE="4". A stored value outside
		// 1 to 6 matches nothing, so the browser falls back to the first option. The closing
		// select tag is part of this string.
		string sc = "<option value=\"1\">1</option><option value=\"2\">2</option><option value=\"3\">3</option><option value=\"4\">4</option><option value=\"5\">5</option><option value=\"6\">6</option></select>";
		ttStr = "How many hours of Channel Guide to display.";
		page+="<TR><TD>" + tooltip.Replace("REPLACE_ME", ttStr) + "Channel Guide Hours to Display:"
				+ "</TD><TD colspan=2><SELECT NAME=\"guideHours\">"
				+ sc.Replace( "option value=\"" + guideHours + "\"", "option SELECTED=\"selected\" VALUE=\"" + guideHours + "\"" )
				+ "</TD>";
		if(WiRNSMain.config.showCGtodo) cbStr = "CHECKED";
		else cbStr = "";
		ttStr = "Personal ToDo is a ToDo summary for Channel Guide";
		page+="<TD>" + tooltip.Replace("REPLACE_ME", ttStr)
				+ "Show Personal ToDo in Channel Guide:</TD><TD colspan=2><INPUT TYPE=\"CHECKBOX\" NAME=\"showCGtodo\" " + cbStr + " VALUE=\"TRUE\"></TD></TR>";
		
		// Option values are blocks per hour, while labels are minutes, each label being 60 divided
		// by the value: 2 shows 30, 4 shows 15 and 6 shows 10. The stored default "2" therefore
		// displays as 30.
		sc = "<option value=\"2\">30</option><option value=\"3\">20</option><option value=\"4\">15</option><option value=\"5\">12</option><option value=\"6\">10</option></select>";
		ttStr = "Divide a channel guide hour into blocks of this length.";
		page+="<TR><TD>" + tooltip.Replace("REPLACE_ME", ttStr) + "Channel Guide Block Length (minutes) :"
				+ "</TD><TD colspan=2><SELECT NAME=\"guideSegments\">"
				+ sc.Replace( "option value=\"" + guideSegments + "\"", "option SELECTED=\"selected\" VALUE=\"" + guideSegments + "\"" )
				+ "</TD>";
		if(guideSnap) cbStr = "CHECKED";
		else cbStr = "";
		ttStr = "Block Channel Guide to time grid.";
		page+="<TD>" + tooltip.Replace("REPLACE_ME", ttStr)
				+ "Align Channel Guide with time grid:</TD><TD colspan=2><INPUT TYPE=\"CHECKBOX\" NAME=\"GuideSnap\" " + cbStr + " VALUE=\"TRUE\"></TD></TR>";
		
		// The text boxes echo the stored formats, which may be empty. The parenthesised text shows
		// the pattern actually in effect from WiRNSMain.dtf, HTML-encoded. The date and time cells
		// span two rows, so the next row's single setting lands in the right-hand half.
		ttStr = "Leave blank to use current System Regional settings.";
		page+="<TR><TD rowspan=2>" + tooltip.Replace("REPLACE_ME", ttStr) + "Date & Time Formats:"
				+ "<BR><A HREF=\"http://msdn.microsoft.com/en-us/library/8kb3ddd4(v=vs.80).aspx\" target=\"_blank\">  Valid Date and Time Format Reference</TD>"
				+ "<TD rowspan=2><INPUT TYPE=\"TEXT\" NAME=\"dateformat\" VALUE=\"" + dateFormat + "\" STYLE=\"width:90px;\"><BR>(" + HttpUtility.HtmlEncode(WiRNSMain.dtf.ShortDatePattern) + ")</TD>"
				+ "<TD rowspan=2><INPUT TYPE=\"TEXT\" NAME=\"timeformat\" VALUE=\"" + timeFormat + "\" STYLE=\"width:90px;\"><BR>(" + HttpUtility.HtmlEncode(WiRNSMain.dtf.LongTimePattern) + ")</TD>";
		if(WiRNSMain.config.showRecent) cbStr = "CHECKED";
		else cbStr = "";
		page+="<TD>Show recently recorded in What's Happening:</TD><TD colspan=2><INPUT TYPE=\"CHECKBOX\" NAME=\"showRecentRec\" " + cbStr + " VALUE=\"TRUE\"></TD></TR>";
		// This checkbox fills the right half of the second row spanned by the date and time cells
		// above.
		if(WiRNSMain.config.updateFlags) cbStr = "CHECKED";
		else cbStr = "";
		ttStr = "Update ReplayGuide flags when a show is deleted";
		page+="<TR><TD>" + tooltip.Replace("REPLACE_ME", ttStr) + "Update ReplayGuide flags after show delete:</TD><TD colspan=2>"
			+ "<INPUT TYPE=\"CHECKBOX\" NAME=\"updateFlags\" " + cbStr + " VALUE=\"TRUE\"></TD></TR>";
		
		ttStr = "WiRNS page banner text and background colors";
		// Each color setting pairs preview cells that have IDs with a text input. The input's
		// onchange copies the typed value into those cells' style, and the link beside it opens
		// TCP.popup on that field. The two banner inputs repaint all three PageHeader cells, one
		// setting the background and the other the text color.
		page+="<TR><TD ID=\"PageHeader-1\" STYLE=\"color: " + pageHeaderTextColor + "; background: " + pageHeaderColor + "\">"
			+ tooltip.Replace("REPLACE_ME", ttStr) + "<IMG SRC=\"/img/guideimage/?color=banner1&type=WiRNS\">"
			+ "Banner Text / Background:</TD><TD ID=\"PageHeader-2\" STYLE=\"color: " + pageHeaderTextColor + "; background: " + pageHeaderColor + "\">"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"PageHeader\"" + imgFormat + "VALUE=\"" + pageHeaderColor + "\" "
			+ "onchange=\"document.getElementById('PageHeader-1').style.background = document.getElementById('PageHeader-2').style.background = document.getElementById('PageHeader-3').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['PageHeader'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a>"
			+ "<BR>Background</TD>"
			+ "<TD ID=\"PageHeader-3\" STYLE=\"color: " + pageHeaderTextColor + "; background: " + pageHeaderColor + "\">"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"PageHeaderText\"" + imgFormat + "VALUE=\"" + pageHeaderTextColor + "\" "
			+ "onchange=\"document.getElementById('PageHeader-1').style.color = document.getElementById('PageHeader-2').style.color = document.getElementById('PageHeader-3').style.color = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['PageHeaderText'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a>"
			+ "<BR>Text</TD>"
			+ "<TD ID=\"Background-1\" STYLE=\"background: " + backgroundColor + "; color: " + textColor + "\">"
			+ "Page Background & Text Colors:</TD>"
			+ "<TD ID=\"Background-2\" STYLE=\"background: " + backgroundColor + "; color: " + textColor + "\">"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"Background\"" + imgFormat + "VALUE=\"" + backgroundColor + "\" "
			+ "onchange=\"document.getElementById('Background-1').style.background = document.getElementById('Background-2').style.background = document.getElementById('Background-3').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['Background'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a>"
			+ "<BR>Background</TD>"
			+ "<TD ID=\"Background-3\" STYLE=\"background: " + backgroundColor + "; color: " + textColor + "\">"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"Text\"" + imgFormat + "VALUE=\"" + textColor + "\" "
			+ "onchange=\"document.getElementById('Background-1').style.color = document.getElementById('Background-2').style.color = document.getElementById('Background-3').style.color = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['Text'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a>"
			+ "<BR>Text</TD></TR>";
		
		ttStr = "Background colors for main menu and the page header.";
		// Only the mouse-over cell previews MenuLabelOn. The MenuLabelOff input also repaints the
		// MenuText cells, because they use menuLabelOff as their background.
		page+="<TR><TD ID=\"MenuLabel-1\" STYLE=\"color: " + menuTextColor + "; background: " + menuLabelOff + "\">"
			+ tooltip.Replace("REPLACE_ME", ttStr) + "Main Menu Background Colors:</TD>"
			+ "<TD ID=\"MenuLabelOn\" STYLE=\"color: " + menuTextColor + "; background: " + menuLabelOn + "\">"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"MenuLabelOn\"" + imgFormat + "VALUE=\"" + menuLabelOn + "\" "
			+ "onchange=\"document.getElementById('MenuLabelOn').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['MenuLabelOn'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a>"
			+ "<BR>Mouse Over</TD>"
			+ "<TD ID=\"MenuLabel-2\" STYLE=\"color: " + menuTextColor + "; background: " + menuLabelOff + "\">"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"MenuLabelOff\"" + imgFormat + "VALUE=\"" + menuLabelOff + "\" "
			+ "onchange=\"document.getElementById('MenuLabel-1').style.background = document.getElementById('MenuLabel-2').style.background = document.getElementById('MenuText-1').style.background = document.getElementById('MenuText-2').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['MenuLabelOff'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a>"
			+ "<BR>Page Header</TD>";
		ttStr = "Menu Item background colors. eg. WiRNS Styles, Channel Guide";
		// Works like the label row: MenuItemOff repaints both MenuItem cells, while MenuItemOn
		// repaints only its own cell.
		page+="<TD ID=\"MenuItem-1\" STYLE=\"color: " + menuTextColor + "; background: " + menuItemOff + "\">"
			+ tooltip.Replace("REPLACE_ME", ttStr) + "Menu Item Background Colors:</TD>"
			+ "<TD ID=\"MenuItemOn\" STYLE=\"color: " + menuTextColor + "; background: " + menuItemOn + "\">"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"MenuItemOn\"" + imgFormat + "VALUE=\"" + menuItemOn + "\" "
			+ "onchange=\"document.getElementById('MenuItemOn').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['MenuItemOn'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a>"
			+ "<BR>Mouse Over</TD>"
			+ "<TD ID=\"MenuItem-2\" STYLE=\"color: " + menuTextColor + "; background: " + menuItemOff + "\">"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"MenuItemOff\"" + imgFormat + "VALUE=\"" + menuItemOff + "\" "
			+ "onchange=\"document.getElementById('MenuItem-1').style.background = document.getElementById('MenuItem-2').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['MenuItemOff'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a>"
			+ "<BR>Normal</TD></TR>";
		
		ttStr = "The light color used as background color in alternating color table rows.  Eg. ToDo.";
		page+="<TR><TD ID=\"LightRow-1\" STYLE=\"background: " + lightRowColor + "\">"
			+ tooltip.Replace("REPLACE_ME", ttStr) + "Light Row Color:"
			+ "</TD><TD ID=\"LightRow-2\" STYLE=\"background: " + lightRowColor + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"LightRow\"" + imgFormat + "VALUE=\"" + lightRowColor + "\" "
			+ "onchange=\"document.getElementById('LightRow-1').style.background = document.getElementById('LightRow-2').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['LightRow'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a>"
			+ "</TD>";
		// MenuText sets the text color of every menu preview cell in this row and the two above,
		// so renaming any of those cell IDs means updating this handler too.
		ttStr = "The color of all Menu Label & Menu Item Text";
		page+="<TD ID=\"MenuText-1\" STYLE=\"color: " + menuTextColor + "; background: " + menuLabelOff + "\">"
			+ tooltip.Replace("REPLACE_ME", ttStr) + "Menu Text Color:"
			+ "</TD><TD ID=\"MenuText-2\" STYLE=\"color: " + menuTextColor + "; background: " + menuLabelOff + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"MenuText\"" + imgFormat + "VALUE=\"" + menuTextColor + "\" "
			+ "onchange=\"document.getElementById('MenuText-1').style.color = document.getElementById('MenuText-2').style.color = "
			+ "document.getElementById('MenuLabel-1').style.color = document.getElementById('MenuLabelOn').style.color = document.getElementById('MenuLabel-2').style.color = "
			+ "document.getElementById('MenuItem-1').style.color = document.getElementById('MenuItemOn').style.color = document.getElementById('MenuItem-2').style.color = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['MenuText'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a>"
			+ "</TD></TR>";
		
		ttStr = "The dark color used as background color in alternating color table rows.  Eg. ToDo.";
		page+="<TR><TD ID=\"DarkRow-1\" STYLE=\"background: " + darkRowColor + "\">"
			+ tooltip.Replace("REPLACE_ME", ttStr) + "Dark Row Color:"
			+ "</TD><TD ID=\"DarkRow-2\" STYLE=\"background: " + darkRowColor + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"DarkRow\"" + imgFormat + "VALUE=\"" + darkRowColor + "\" "
			+ "onchange=\"document.getElementById('DarkRow-1').style.background = document.getElementById('DarkRow-2').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['DarkRow'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a></TD>";
		
		// The simple colors from here on follow one pattern: a label cell and an input cell, both
		// repainted on change.
		ttStr = "In ReplayGuide, indicates a show has been recorded on multiple Replays.";
		page+="<TD ID=\"Duplicate-1\" STYLE=\"background: " + duplicateColor + "\">"
			+ tooltip.Replace("REPLACE_ME", ttStr)
			+ "Duplicate Recording Color:</TD><TD ID=\"Duplicate-2\" STYLE=\"background: " + duplicateColor + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"Duplicate\"" + imgFormat + "VALUE=\"" + duplicateColor + "\" "
			+ "onchange=\"document.getElementById('Duplicate-1').style.background = document.getElementById('Duplicate-2').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['Duplicate'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a></TD></TR>";
	
		// CustomToDo is the only checkbox stored in the pageformat subkey, through the update
		// branch's default case.
		if(customToDo) cbStr = "CHECKED";
		else cbStr = "";
		ttStr = "Enable customized Strike-Through graphics in ToDo.";
		page+="<TR><TD>" + tooltip.Replace("REPLACE_ME", ttStr)
				+ "Enable Custom ToDo Graphics:</TD><TD colspan=2><INPUT TYPE=\"CHECKBOX\" NAME=\"CustomToDo\" VALUE=\"TRUE\" " + cbStr + "></TD>";
	
		ttStr = "In ReplayGuide, indicates a show has been Downloaded to WiRNS Replay.";
		page+="<TD ID=\"Downloaded-1\" STYLE=\"background: " + downloadedShowColor + "\">"
			+ tooltip.Replace("REPLACE_ME", ttStr)
			+ "Downloaded Show Color:</TD><TD ID=\"Downloaded-2\" STYLE=\"background: " + downloadedShowColor + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"Downloaded\"" + imgFormat + "VALUE=\"" + downloadedShowColor + "\" "
			+ "onchange=\"document.getElementById('Downloaded-1').style.background = document.getElementById('Downloaded-2').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['Downloaded'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a></TD></TR>";
	
		ttStr = "In ToDo, indicates a show will not be recorded.";
		page+="<TR><TD ID=\"todoNo\" STYLE=\"color: " + todoNoColor + "; background: " + lightRowColor 
			+ "; background-image: url('/img/guideimage/?color=no&type=record'); background-repeat: no-repeat; background-position: right;\">"
			+ tooltip.Replace("REPLACE_ME", ttStr)
			+ "Will Not Record:</TD><TD STYLE=\"color: " + todoNoColor + ";background: " + lightRowColor + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"todoNo\"" + imgFormat + "VALUE=\"" + todoNoColor + "\" "
			+ "onchange=\"document.getElementById('todoNo').style.color=this.value;document.getElementById('todoNo').style.backgroundImage='url(/img/guideimage/?color=' + this.value.substring(1) + '&type=strike)'\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['todoNo'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a></TD>";

		ttStr = "In ReplayGuide, indicates a show has been scheduled to Download Later.";
		page+="<TD ID=\"dlLater-1\" STYLE=\"background: " + downloadLaterColor + "\">"
			+ tooltip.Replace("REPLACE_ME", ttStr) + "Download Later Color:</TD>"
			+ "<TD ID=\"dlLater-2\" STYLE=\"background: " + downloadLaterColor + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"dlLater\"" + imgFormat + "VALUE=\"" + downloadLaterColor + "\" " 
			+ "onchange=\"document.getElementById('dlLater-1').style.background = document.getElementById('dlLater-2').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['dlLater'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a></TD></TR>";

		ttStr = "In ToDo, indicates a show was already recorded.";
		// Same preview scheme as Will Not Record, on the dark row background.
		page+="<TR><TD ID=\"todoAlready\" STYLE=\"color: " + todoAlreadyColor + "; background: " + darkRowColor
			+ "; background-image: url('/img/guideimage/?color=already&type=record'); background-repeat: no-repeat; background-position: right;\">"
			+ tooltip.Replace("REPLACE_ME", ttStr)
			+ "Already Recorded:</TD><TD STYLE=\"color: " + todoAlreadyColor + ";background: " + darkRowColor + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"todoAlready\"" + imgFormat + "VALUE=\"" + todoAlreadyColor + "\" "
			+ "onchange=\"document.getElementById('todoAlready').style.color=this.value;document.getElementById('todoAlready').style.backgroundImage='url(/img/guideimage/?color=' + this.value.substring(1) + '&type=strike)'\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['todoAlready'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a></TD>";
	
		ttStr = "In ReplayGuide, indicates a show is currently Downloading.";
		page+="<TD ID=\"Downloading-1\" STYLE=\"background: " + downloadingColor + "\">"
			+ tooltip.Replace("REPLACE_ME", ttStr)
			+ "Show Downloading Color:</TD><TD ID=\"Downloading-2\" STYLE=\"background: " + downloadingColor + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"Downloading\"" + imgFormat + "VALUE=\"" + downloadingColor + "\" "
			+ "onchange=\"document.getElementById('Downloading-1').style.background = document.getElementById('Downloading-2').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['Downloading'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a></TD></TR>";

		ttStr = "In ToDo, indicates a show records earlier.";
		// Same preview scheme as Will Not Record, on the light row background.
		page+="<TR><TD ID=\"todoEarlier\" STYLE=\"color: " + todoEarlierColor + "; background: " + lightRowColor 
			+ "; background-image: url('/img/guideimage/?color=earlier&type=record'); background-repeat: no-repeat; background-position: right;\">"
			+ tooltip.Replace("REPLACE_ME", ttStr)
			+ "Records Earlier:</TD><TD STYLE=\"color: " + todoEarlierColor + ";background: " + lightRowColor + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"todoEarlier\"" + imgFormat + "VALUE=\"" + todoEarlierColor + "\" "
			+ "onchange=\"document.getElementById('todoEarlier').style.color=this.value;document.getElementById('todoEarlier').style.backgroundImage='url(/img/guideimage/?color=' + this.value.substring(1) + '&type=strike)'\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['todoEarlier'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a></TD>";
	
		ttStr = "In ReplayGuide, indicates a show has been recorded on multiple Replays and has been Downloaded.";
		page+="<TD ID=\"DuplicateDL-1\" STYLE=\"background: " + duplicateDLColor + "\">"
			+ tooltip.Replace("REPLACE_ME", ttStr)
			+ "Duplicate Recording & Downloaded Color:</TD>"
			+ "<TD ID=\"DuplicateDL-2\" STYLE=\"background: " + duplicateDLColor + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"DuplicateDL\"" + imgFormat + "VALUE=\"" + duplicateDLColor + "\" "
			+ "onchange=\"document.getElementById('DuplicateDL-1').style.background = document.getElementById('DuplicateDL-2').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['DuplicateDL'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a></TD></TR>";

		ttStr = "In ToDo, indicates a show may be recorded.";
		page+="<TR><TD ID=\"todoMaybe\" STYLE=\"color: " + todoMaybeColor + "; background: " + darkRowColor 
			+ "; background-image: url('/img/guideimage/?color=maybe&type=record'); background-repeat: no-repeat; background-position: right;\">"
			+ tooltip.Replace("REPLACE_ME", ttStr)
			+ "May Record:</TD><TD STYLE=\"color: " + todoMaybeColor + ";background: " + darkRowColor + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"todoMaybe\"" + imgFormat + "VALUE=\"" + todoMaybeColor + "\" "
			+ "onchange=\"document.getElementById('todoMaybe').style.color=this.value;document.getElementById('todoMaybe').style.backgroundImage='url(/img/guideimage/?color=' + this.value.substring(1) + '&type=strike)'\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['todoMaybe'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a></TD>";

		ttStr = "In ReplayGuide, indicates a show has been Deleted from the Replay.";
		page+="<TD ID=\"Deleted-1\" STYLE=\"background: " + deletedShowColor + "\">"
			+ tooltip.Replace("REPLACE_ME", ttStr) + "Deleted Show Color:</TD>"
			+ "<TD ID=\"Deleted-2\" STYLE=\"background: " + deletedShowColor + "\" colspan=2>"
			+ "<INPUT TYPE=\"TEXT\" NAME=\"Deleted\"" + imgFormat + "VALUE=\"" + deletedShowColor + "\" "
			+ "onchange=\"document.getElementById('Deleted-1').style.background = document.getElementById('Deleted-2').style.background = this.value\">"
			+ "<a href=\"javascript:TCP.popup(document.forms['picker'].elements['Deleted'])\">"
			+ "<img width=\"15\" height=\"13\" border=\"0\" TITLE=\"Click Here to choose the color\" SRC=\"/img/guideimage/?color=color&type=picker\"></a></TD></TR>";

		// Default Colors is a plain button that calls the client-side resetColors(), so it is not
		// submitted. Only UPDATE posts the form, and its name hits the "update" case, which skips
		// it.
		ttStr = "Reset all colors to default values, click UPDATE to apply.";
		page+="\n</TABLE></TD></TR><TR><TD COLSPAN=\"2\" ALIGN=\"CENTER\">" + tooltip.Replace("REPLACE_ME", ttStr)
				+ "<INPUT TYPE=\"BUTTON\" NAME=\"DEFAULTS\" VALUE=\"Default Colors\" onclick=\"resetColors();\">";
		page+="\n<INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR>";
		page+="\n</TABLE></FORM>";
		// Returns markup that starts with a title and a closing DIV rather than a complete HTML
		// document, unlike the confirmation page returned after an update.
		return page;
	}
 }
	}
}
