/*
 * Builds the HTML page for a program search by parsing a URL-encoded query string, turning its
 * "option" and "field" values into a SQLite SELECT, running it and writing one table row for each
 * showing that has not yet ended. The sort and group choices from the request go into the registry
 * key first and are read back from it in the same call. The ORDER BY clause and the sort form are
 * both built from that stored list, so one request both changes and shows the preference.
 * Record-status icons for each row come from every replay unit that has a guide, through
 * GetRecordImage and GetGuideEntry. The sort form is built separately and put in place of a
 * placeholder at the end, and only when rows were found.
 */
using System;
using System.Web;
using System.Text;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Finisar.SQLite;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WiRNS
{
public partial class GuideServerPlugin
{


	/// <summary>
	/// Returns the whole page as a string. When requestValues is null, only the status header, the
	/// script block and the opening and closing HTML tags are produced.
	/// </summary>
	private string DoShowSearch(string requestValues)
	{
		// The key is opened writable because the sort preferences are saved into it below. It must
		// exist, since OpenSubKey returns null otherwise and the next line would throw.
		RegistryKey rkApp = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration", true);
		// Convert.ToBoolean accepts "true" or "false" in any letter case and throws on any other
		// text. A missing value defaults to suppressing repeated start times.
		bool regSuppressTimes = Convert.ToBoolean((string)rkApp.GetValue("SuppressTimes", "true"));
		// Holds the decoded search text until the option switch replaces it with the full SQL
		// statement, or with null when no query is run.
		string specificTitle = "";
		// Joins five tables with no join conditions here. The search predicate is appended
		// straight after "where ", and the join conditions, filters and ORDER BY are added after
		// it further down.
		string specificTitleBase = "SELECT DISTINCT a.title as title,b.unixduration, b.unixtime as unixtime,c.channel as channel,c.name as name,c.station,a.subtitle as subtitle,a.description as description,e.callSign as callSign,a.id,b.partNumber,b.partTotal, b.repeat, a.originalAirDate, a.starRating, a.year, b.tvRating, a.mpaaRating from programs as a, schedules as b, lineupmaps as c, stations as e, lineups as f where ";
		// The crew variant also joins productionCrew and already ends in "AND ", so a name
		// predicate on d.fullname can follow directly.
		string specificTitleCrewBase = "SELECT DISTINCT a.title as title,b.unixduration, b.unixtime as unixtime,c.channel as channel,c.name as name,c.station,a.subtitle as subtitle,a.description as description,e.callSign as callSign,a.id,b.partNumber,b.partTotal, b.repeat, a.originalAirDate, a.starRating, a.year, b.tvRating, a.mpaaRating from programs as a, schedules as b, lineupmaps as c, productionCrew as d, stations as e, lineups as f where d.id = a.id AND ";
		// Keeps the raw search text for crew-name predicates and for display, because
		// specificTitle is overwritten with SQL.
		string showTitle = "";
		string searchOption = "";
		string fieldOption = "";

		StringBuilder output = new StringBuilder();
		output.Append(WiRNSMain.wirnsStatusHeader);
		output.Append("<HTML><HEAD>");
		output.Append("<title>WiRNS - Show Search Results</title>");
		// popUp names each new window after the current millisecond timestamp, so every click
		// opens a separate window instead of reusing one.
		output.Append("<SCRIPT LANGUAGE=\"JavaScript\">function popUp(URL) {\n" +
	                      "day = new Date();\n" +
	                      "id = day.getTime();\n" +
	                      "eval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=0,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=1,width=530,height=420,left = 262,top = 134');\");}\n" +
	                      "</script>");
		output.Append("</HEAD><BODY>\n");
		if (requestValues != null)
		{
			// Each pair is split on '=', so only the text between the first and second '=' is used
			// as the value. For example "a=b=c" yields "b".
			string[] varPairs = requestValues.Split('&');
			int i;
			int sortNumber = 0;
			StringBuilder showSearchSort = new StringBuilder();
			string showSearchGroup = "false";
			for (i = 0; i < varPairs.Length; i++)
			{
				string[] varKV = varPairs[i].Split('=');
				string varName = varKV[0];
				// Sort keys carry a numeric suffix, such as "sort0" or "sort1". The suffix decides
				// whether a comma goes before the value, and the name is then folded to plain
				// "sort" for the switch.
				if (varName.IndexOf("sort") == 0)
				{
					sortNumber = Convert.ToInt32(varName.Substring(4));
					varName = "sort";
				}
				// "DescN" is only sent when its checkbox is ticked. The form places it after
				// "sortN", so " DESC" attaches to the column just appended. For example,
				// "sort0=unixtime&sort1=title&Desc1=DESC" builds "unixtime,title DESC".
				if (varName.IndexOf("Desc") == 0)
				{
					sortNumber = Convert.ToInt32(varName.Substring(4));
					varName = "Desc";
				}
				switch (varName)
				{
				case "showtitle":
					specificTitle = System.Web.HttpUtility.UrlDecode(varKV[1]).Trim();
					showTitle = System.Web.HttpUtility.UrlDecode(varKV[1]).Trim();
					break;
				case "field":
					fieldOption = System.Web.HttpUtility.UrlDecode(varKV[1]);
					break;
				case "option":
					searchOption = System.Web.HttpUtility.UrlDecode(varKV[1]);
					break;
				case "sort":
					if (sortNumber > 0)
					{
						showSearchSort.Append(",");
					}
					showSearchSort.Append(System.Web.HttpUtility.UrlDecode(varKV[1]));
					break;
				case "Desc":
					showSearchSort.Append(" ");
					showSearchSort.Append(System.Web.HttpUtility.UrlDecode(varKV[1]));
					break;
				// Only the presence of "Grouped" matters, so its value is never read. Without it,
				// grouping is stored as "false" whenever a sort is sent.
				case "Grouped":
					showSearchGroup = "true";
					break;
				}
			}
			// Preferences are saved only when the request carried sort or group fields. A plain
			// search from elsewhere leaves the stored layout untouched.
			if ((showSearchSort.Length > 0) || (Convert.ToBoolean(showSearchGroup) == true))
			{
				rkApp.SetValue("ShowSearchSort", showSearchSort.ToString());
				rkApp.SetValue("GroupShowSearch", showSearchGroup);
			}
			string stars = "";
			// A star-rating search always uses prefix matching. The text is read as a number from
			// 1 to 5 and becomes that many asterisks. Any other number, or text that does not
			// parse, leaves stars empty, so the pattern becomes "%" and matches every non-null
			// rating.
			if (fieldOption == "starRating")
			{
				searchOption = "startswith";
				int numStars = 0;
				try
				{
					numStars = Convert.ToInt32(specificTitle);
				}
				catch
				{
				}
				switch (numStars)
				{
				case 1:
					stars = "*";
					break;
				case 2:
					stars = "**";
					break;
				case 3:
					stars = "***";
					break;
				case 4:
					stars = "****";
					break;
				case 5:
					stars = "*****";
					break;
				default:
					break;
				}
			}
			// Keeps the original text so the code can tell later whether any branch below built a
			// query. A combination with no branch, such as "soundex" with "channel", leaves
			// specificTitle unchanged, and the query is skipped.
			string searchText = specificTitle;
			switch (searchOption)
			{
			// "contains" wraps the escaped text in % on both sides. Crew fields use showTitle,
			// which holds the same decoded text, and add a role filter. "actor" also matches the
			// role 'Judge', and "guest" matches any role containing "Guest".
			case "contains":
				switch (fieldOption)
				{
				case "title":
					specificTitle = specificTitleBase + "title LIKE '%" + sqlEscape(specificTitle) + "%'";
					break;
				case "description":
					specificTitle = specificTitleBase + "description LIKE '%" + sqlEscape(specificTitle) + "%'";
					break;
				case "both":
					specificTitle = specificTitleBase + "(title LIKE '%" + sqlEscape(specificTitle) + "%' OR description LIKE '%" + sqlEscape(specificTitle) + "%')";
					break;
				case "subtitle":
					specificTitle = specificTitleBase + "a.subtitle LIKE '%" + sqlEscape(specificTitle) + "%'";
					break;
				case "cast":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '%" + sqlEscape(showTitle) + "%'";
					break;
				case "director":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '%" + sqlEscape(showTitle) + "%' AND d.role = 'Director'";
					break;
				case "producer":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '%" + sqlEscape(showTitle) + "%' AND d.role = 'Producer'";
					break;
				case "actor":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '%" + sqlEscape(showTitle) + "%' AND (d. role = 'Actor' OR d.role = 'Judge')";
					break;
				case "guest":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '%" + sqlEscape(showTitle) + "%' AND d.role LIKE '%Guest%'";
					break;
				case "channel":
					specificTitle = specificTitleBase + "c.channel LIKE '%" + sqlEscape(specificTitle) + "%'";
					break;
				case "callsign":
					specificTitle = specificTitleBase + "e.callSign LIKE '%" + sqlEscape(specificTitle) + "%'";
					break;
				case "year":
					specificTitle = specificTitleBase + "cast (year as string) LIKE '%" + sqlEscape(specificTitle) + "%'";
					break;
				}
				break;
			// "startswith" puts the wildcard only after the text. The starRating branch uses the
			// asterisk string built above instead of the user's text.
			case "startswith":
				switch (fieldOption)
				{
				case "title":
					specificTitle = specificTitleBase + "title LIKE '" + sqlEscape(specificTitle) + "%'";
					break;
				case "description":
					specificTitle = specificTitleBase + "description LIKE '" + sqlEscape(specificTitle) + "%'";
					break;
				case "both":
					specificTitle = specificTitleBase + "(title LIKE '" + sqlEscape(specificTitle) + "%' OR description LIKE '" + sqlEscape(specificTitle) + "%')";
					break;
				case "subtitle":
					specificTitle = specificTitleBase + "a.subtitle LIKE '" + sqlEscape(specificTitle) + "%'";
					break;
				case "cast":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '" + sqlEscape(showTitle) + "%'";
					break;
				case "director":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '" + sqlEscape(showTitle) + "%' AND d.role = 'Director'";
					break;
				case "producer":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '" + sqlEscape(showTitle) + "%' AND d.role = 'Producer'";
					break;
				case "actor":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '" + sqlEscape(showTitle) + "%' AND (d. role = 'Actor' OR d.role = 'Judge')";
					break;
				case "guest":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '" + sqlEscape(showTitle) + "%' AND d.role LIKE '%Guest%'";
					break;
				case "channel":
					specificTitle = specificTitleBase + "c.channel LIKE '" + sqlEscape(specificTitle) + "%'";
					break;
				case "callsign":
					specificTitle = specificTitleBase + "e.callSign LIKE '" + sqlEscape(specificTitle) + "%'";
					break;
				case "year":
					specificTitle = specificTitleBase + "cast (year as string) LIKE '" + sqlEscape(specificTitle) + "%'";
					break;
				case "starRating":
					specificTitle = specificTitleBase + "a.starRating LIKE '" + stars + "%'";
					break;
				}
				break;
			// "endswith" puts the wildcard only before the text, so "Trek" matches "Star Trek" but
			// not "Trekkies".
			case "endswith":
				switch (fieldOption)
				{
				case "title":
					specificTitle = specificTitleBase + "title LIKE '%" + sqlEscape(specificTitle) + "'";
					break;
				case "description":
					specificTitle = specificTitleBase + "description LIKE '%" + sqlEscape(specificTitle) + "'";
					break;
				case "both":
					specificTitle = specificTitleBase + "(title LIKE '%" + sqlEscape(specificTitle) + "' OR description LIKE '%" + sqlEscape(specificTitle) + "')";
					break;
				case "subtitle":
					specificTitle = specificTitleBase + "a.subtitle LIKE '%" + sqlEscape(specificTitle) + "'";
					break;
				case "cast":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '%" + sqlEscape(showTitle) + "'";
					break;
				case "director":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '%" + sqlEscape(showTitle) + "' AND d.role = 'Director'";
					break;
				case "producer":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '%" + sqlEscape(showTitle) + "' AND d.role = 'Producer'";
					break;
				case "actor":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '%" + sqlEscape(showTitle) + "' AND (d. role = 'Actor' OR d.role = 'Judge')";
					break;
				case "guest":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '%" + sqlEscape(showTitle) + "' AND d.role LIKE '%Guest%'";
					break;
				case "channel":
					specificTitle = specificTitleBase + "c.channel LIKE '%" + sqlEscape(specificTitle) + "'";
					break;
				case "callsign":
					specificTitle = specificTitleBase + "e.callSign LIKE '%" + sqlEscape(specificTitle) + "'";
					break;
				case "year":
					specificTitle = specificTitleBase + "cast (year as string) LIKE '%" + sqlEscape(specificTitle) + "'";
					break;
				}
				break;
			// "is" uses LIKE with no added wildcards. That gives a whole-value match which, under
			// SQLite's default LIKE, ignores ASCII letter case. Channel is the exception and uses
			// "=".
			case "is":
				switch (fieldOption)
				{
				case "title":
					specificTitle = specificTitleBase + "title LIKE '" + sqlEscape(specificTitle) + "'";
					break;
				case "description":
					specificTitle = specificTitleBase + "description LIKE '" + sqlEscape(specificTitle) + "'";
					break;
				case "both":
					specificTitle = specificTitleBase + "(title LIKE '" + sqlEscape(specificTitle) + "' OR description LIKE '" + sqlEscape(specificTitle) + "')";
					break;
				case "subtitle":
					specificTitle = specificTitleBase + "a.subtitle LIKE '" + sqlEscape(specificTitle) + "'";
					break;
				case "cast":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '" + sqlEscape(showTitle) + "'";
					break;
				case "director":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '" + sqlEscape(showTitle) + "' AND d.role = 'Director'";
					break;
				case "producer":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '" + sqlEscape(showTitle) + "' AND d.role = 'Producer'";
					break;
				case "actor":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '" + sqlEscape(showTitle) + "' AND (d. role = 'Actor' OR d.role = 'Judge')";
					break;
				case "guest":
					specificTitle = specificTitleCrewBase + "d.fullname LIKE '" + sqlEscape(showTitle) + "' AND d.role LIKE '%Guest%'";
					break;
				case "channel":
					specificTitle = specificTitleBase + "c.channel = '" + sqlEscape(specificTitle) + "'";
					break;
				case "callsign":
					specificTitle = specificTitleBase + "e.callSign LIKE '" + sqlEscape(specificTitle) + "'";
					break;
				case "year":
					specificTitle = specificTitleBase + "cast (year as string) LIKE '" + sqlEscape(specificTitle) + "'";
					break;
				}
				break;
			// "exactly" uses "=", so the letter case and the whole value must match.
			case "exactly":
				switch (fieldOption)
				{
				case "title":
					specificTitle = specificTitleBase + "title = '" + sqlEscape(specificTitle) + "'";
					break;
				case "description":
					specificTitle = specificTitleBase + "description = '" + sqlEscape(specificTitle) + "'";
					break;
				case "both":
					specificTitle = specificTitleBase + "(title = '" + sqlEscape(specificTitle) + "' OR description = '" + sqlEscape(specificTitle) + "')";
					break;
				case "subtitle":
					specificTitle = specificTitleBase + "a.subtitle = '" + sqlEscape(specificTitle) + "'";
					break;
				case "cast":
					specificTitle = specificTitleCrewBase + "d.fullname = '" + sqlEscape(showTitle) + "'";
					break;
				case "director":
					specificTitle = specificTitleCrewBase + "d.fullname = '" + sqlEscape(showTitle) + "' AND d.role = 'Director'";
					break;
				case "producer":
					specificTitle = specificTitleCrewBase + "d.fullname = '" + sqlEscape(showTitle) + "' AND d.role = 'Producer'";
					break;
				case "actor":
					specificTitle = specificTitleCrewBase + "d.fullname = '" + sqlEscape(showTitle) + "' AND (d. role = 'Actor' OR d.role = 'Judge')";
					break;
				case "guest":
					specificTitle = specificTitleCrewBase + "d.fullname = '" + sqlEscape(showTitle) + "' AND d.role LIKE '%Guest%'";
					break;
				case "channel":
					specificTitle = specificTitleBase + "c.channel = '" + sqlEscape(specificTitle) + "'";
					break;
				case "callsign":
					specificTitle = specificTitleBase + "e.callSign = '" + sqlEscape(specificTitle) + "'";
					break;
				case "year":
					specificTitle = specificTitleBase + "cast (year as string) = '" + sqlEscape(specificTitle) + "'";
					break;
				}
				break;
			// "matches" pads the column and the search text with spaces so only whole words match.
			// For example, " Star Trek " LIKE "% Trek %" succeeds, while a title "Trekkies" does
			// not. Multi-word text must appear as one contiguous phrase.
			case "matches":
				switch (fieldOption)
				{
				case "title":
					specificTitle = specificTitleBase + "' ' || a.title || ' ' LIKE '% " + sqlEscape(specificTitle) + " %'";
					break;
				case "description":
					specificTitle = specificTitleBase + "' ' || a.description || ' ' LIKE '% " + sqlEscape(specificTitle) + " %'";
					break;
				case "both":
					specificTitle = specificTitleBase + "(' ' || a.title || ' ' LIKE '% " + sqlEscape(specificTitle) + " %' OR ' ' || a.description || ' ' LIKE '% " + sqlEscape(specificTitle) + " %')";
					break;
				case "subtitle":
					specificTitle = specificTitleBase + "' ' || a.subtitle || ' ' LIKE '% " + sqlEscape(specificTitle) + " %'";
					break;
				case "cast":
					specificTitle = specificTitleCrewBase + "' ' || d.fullname || ' ' LIKE '% " + sqlEscape(showTitle) + " %'";
					break;
				case "director":
					specificTitle = specificTitleCrewBase + "' ' || d.fullname || ' ' LIKE '% " + sqlEscape(showTitle) + " %' AND d.role = 'Director'";
					break;
				case "producer":
					specificTitle = specificTitleCrewBase + "' ' || d.fullname || ' ' LIKE '% " + sqlEscape(showTitle) + " %' AND d.role = 'Producer'";
					break;
				case "actor":
					specificTitle = specificTitleCrewBase + "' ' || d.fullname || ' ' LIKE '% " + sqlEscape(showTitle) + " %' AND (d. role = 'Actor' OR d.role = 'Judge')";
					break;
				case "guest":
					specificTitle = specificTitleCrewBase + "' ' || d.fullname || ' ' LIKE '% " + sqlEscape(showTitle) + " %' AND d.role LIKE '%Guest%'";
					break;
				case "channel":
					specificTitle = specificTitleBase + "' ' || c.channel || ' ' LIKE '% " + sqlEscape(specificTitle) + " %'";
					break;
				case "callsign":
					specificTitle = specificTitleBase + "' ' || e.callSign || ' ' LIKE '% " + sqlEscape(specificTitle) + " %'";
					break;
				case "year":
					specificTitle = specificTitleBase + "' ' || cast (a.year as string) || ' ' LIKE '% " + sqlEscape(specificTitle) + " %'";
					break;
				}
				break;
			// "soundex" compares the soundex code of the column with that of the search text. Only
			// the text and crew fields have branches here.
			case "soundex":
				switch (fieldOption)
				{
				case "title":
					specificTitle = specificTitleBase + "soundex(title)=soundex('" + sqlEscape(specificTitle) + "')";
					break;
				case "description":
					specificTitle = specificTitleBase + "soundex(description)=soundex('" + sqlEscape(specificTitle) + "')";
					break;
				case "both":
					specificTitle = specificTitleBase + "(soundex(title)=soundex('" + sqlEscape(specificTitle) + "') OR soundex(description)=soundex('" + sqlEscape(specificTitle) + "'))";
					break;
				case "subtitle":
					specificTitle = specificTitleBase + "soundex(a.subtitle)=soundex('" + sqlEscape(specificTitle) + "')";
					break;
				case "cast":
					specificTitle = specificTitleCrewBase + "soundex(d.fullname)=soundex('" + sqlEscape(showTitle) + "')";
					break;
				case "director":
					specificTitle = specificTitleCrewBase + "soundex(d.fullname)=soundex('" + sqlEscape(showTitle) + "') and d.role='Director'";
					break;
				case "producer":
					specificTitle = specificTitleCrewBase + "soundex(d.fullname)=soundex('" + sqlEscape(showTitle) + "') and d.role='Producer'";
					break;
				case "actor":
					specificTitle = specificTitleCrewBase + "soundex(d.fullname)=soundex('" + sqlEscape(showTitle) + "') and (d. role = 'Actor' or d.role = 'Judge')";
					break;
				case "guest":
					specificTitle = specificTitleCrewBase + "soundex(d.fullname)=soundex('" + sqlEscape(showTitle) + "') and d.role like '%Guest%'";
					break;
				}
				break;
			case "theme":
				// For "theme", the field value is a bit mask. If it does not parse, it stays 0, no
				// branch matches and no query is run.
				int fieldVal = 0;
				try
				{
					fieldVal = Convert.ToInt16(fieldOption);
				}
				catch
				{
				}
				// Bit value 8 takes precedence over all other bits and gives an exact title match.
				// For example, 9 and 11 both search by title equality.
				if (((fieldVal >> 3) & 1) == 1)
				{
					specificTitle = specificTitleBase + "title = '" + sqlEscape(specificTitle) + "'";
				}
				else if ((fieldVal & 3) != 0)
				{
					specificTitle = specificTitleCrewBase;
					if ((fieldVal & 3) == 3)
					{
						specificTitle = specificTitle + "REPLAYLIKE('" + sqlEscape(showTitle) + "',d.fullname) AND (d.role = 'Actor' OR d.role = 'Judge' OR d.role LIKE '%Guest%' OR d.role = 'Director')";
					}
					else if ((fieldVal & 1) == 1)
					{
						specificTitle = specificTitle + "REPLAYLIKE('" + sqlEscape(showTitle) + "',d.fullname) AND (d.role = 'Actor' OR d.role = 'Judge' OR d.role LIKE '%Guest%')";							
					}
					else
					{
						specificTitle = specificTitle + "REPLAYLIKE('" + sqlEscape(showTitle) + "',d.fullname) AND d.role = 'Director'";							
					}
				}
				else if (((fieldVal >> 2) & 5) != 0)
				{
					if (((fieldVal >> 2) & 5) == 5)
					{
						specificTitle = specificTitleBase + "(REPLAYLIKE('" + sqlEscape(specificTitle) + "',a.title) OR REPLAYLIKE('" + sqlEscape(specificTitle) + "',a.subtitle) OR REPLAYLIKE('" + sqlEscape(specificTitle) + "',a.description))";
					}
					else if (((fieldVal >> 2) & 1) == 1)
					{
						specificTitle = specificTitleBase + "REPLAYLIKE('" + sqlEscape(specificTitle) + "',a.title)";
					}
					else if (((fieldVal >> 4) & 1) == 1)
					{
						specificTitle = specificTitleBase + "(REPLAYLIKE('" + sqlEscape(specificTitle) + "',a.subtitle) OR REPLAYLIKE('" + sqlEscape(specificTitle) + "',a.description))";
					}
				}
				break;
			// Wraps b.suzuki in commas and searches for ",text," so the text must equal one whole
			// element of a comma-separated list. For example, ",3,12,40," matches "12" but not
			// "1".
			case "zone":
				specificTitle = specificTitleBase + "','||b.suzuki||',' LIKE '%," + sqlEscape(specificTitle) + ",%'";
				break;
			}
			// Reads back the list that may have just been saved, or the default order. The same
			// list drives both the ORDER BY clause and the sort form.
			string[] sortBy = ((string)rkApp.GetValue("ShowSearchSort", "unixtime,title,name,CHANNEL")).Split(',');
			bool showSearchGroupBool = Convert.ToBoolean((string)rkApp.GetValue("GroupShowSearch", "true"));
			if (specificTitle != searchText)
			{
				// Each stored entry, after removing " DESC", must appear in this list, or it is
				// left out of ORDER BY.
				string[] sortColumns = { "title", "lower(title)", "subtitle", "lower(subtitle)", "unixtime", "name", "callSign", "CHANNEL" };
				StringBuilder orderBy = new StringBuilder();
				for (i = 0; i < sortBy.Length; i++)
				{
					if (Array.IndexOf(sortColumns, sortBy[i].Replace(" DESC", "")) < 0)
					{
						continue;
					}
					if (orderBy.Length > 0)
					{
						orderBy.Append(",");
					}
					// "CHANNEL" becomes "channel+0" so SQLite orders channels as numbers rather
					// than text. For example, "CHANNEL DESC" becomes "channel+0 DESC", which puts
					// 100 after 20 in ascending order.
					if (sortBy[i].Contains("CHANNEL"))
					{
						orderBy.Append(sortBy[i].Replace("CHANNEL", "channel+0"));
					}
					else
					{
						orderBy.Append(sortBy[i]);
					}
				}
				// If every stored entry was dropped, results still have a defined order by start
				// time.
				if (orderBy.Length == 0)
				{
					orderBy.Append("unixtime");
				}
				// Adds the join conditions that the base SELECT left out, keeps only included
				// lineups and maps, drops programs whose ids begin with "MR" or "SR" and caps the
				// result at 5000 rows. Rows removed later because they have already ended still
				// count toward that cap.
				specificTitle = specificTitle + " AND c.station=b.station AND a.id=b.program AND e.id=c.station AND c.Included='true' AND f.name = c.name AND f.included = 'true' AND b.program NOT LIKE 'MR%' AND b.program NOT LIKE 'SR%' ORDER BY " + orderBy.ToString() + " LIMIT 5000";
			}
			else
			{
				specificTitle = null;
			}
			// The header shows showTitle HTML-encoded. It still holds the search text at this
			// point, because the row loop overwrites it later.
			output.Append("<TABLE CLASS=\"pageheader\" BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR><TD><IMG SRC=\"/img/guideimage/?color=banner1&type=WiRNS\"><FONT FACE=\"Verdana\" SIZE=\"3\">Program Search</FONT></TD><TD align=\"right\"><FONT FACE=\"Verdana\" SIZE=\"2\">Search String: " + System.Web.HttpUtility.HtmlEncode(sqlUnEscape(showTitle)) + "</FONT></TD><TD>&nbsp;</TD></TR></TABLE>");
			output.Append("</DIV>");
			output.Append(WiRNSMain.pupWindow);
			output.Append("<SCRIPT language=JavaScript>contentTop();</SCRIPT>");

			output.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">Search results for: <b>" + System.Web.HttpUtility.HtmlEncode(showTitle) + "</b> (5000 Results Max)</FONT><BR>");
			output.Append("<A HREF=\"javascript:self.close();\"><FONT FACE=\"Verdana\" SIZE=\"2\">Close this window.</FONT></A><FONT FACE=\"Verdana\" SIZE=\"1\"></FONT><BR>\n");
			output.Append("<TABLE CELLPADDING=0 CELLSPACING=0 BORDER=1><TR VALIGN=\"TOP\">");
			output.Append("<TD rowspan=\"2\"><TABLE BORDER=0 CELLSPACING=0 CELLPADDING=1><TR VALIGN=\"MIDDLE\"><TD ALIGN=\"LEFT\" colspan=\"2\"><FONT FACE=\"Verdana\" SIZE=\"1\"><b>Legend</b></TD></TR><TR>");
			bool added = false;
			// The legend lists each enabled replay except those with rtvtype 4998 or 4999,
			// followed by the four fixed record-status icons. The blank spacer row appears only
			// when at least one replay was listed.
			for (i = 0; i < WiRNSMain.replays.Count; i++)
			{
				Replay.ReplayType replay = (Replay.ReplayType) WiRNSMain.replays.GetByIndex(i);
				if ((replay.rtvtype != 4998) && (replay.rtvtype != 4999) && (replay.enabled))
				{
					output.Append("<TD ALIGN=\"CENTER\"><FONT FACE=\"Verdana\" SIZE=\"1\"><IMG SRC=\"/img/guideimage/?color=" + replay.color + "\"></TD><TD ALIGN=\"LEFT\"><FONT FACE=\"Verdana\" SIZE=\"1\">" + replay.name + "</TD></TR><TR>");
					added = true;
				}
			}
			if (added)
			{
				output.Append("<TD ALIGN=\"CENTER\"><FONT FACE=\"Verdana\" SIZE=\"1\">&nbsp;</TD></TR><TR>");
			}
			output.Append("<TD ALIGN=\"CENTER\"><FONT FACE=\"Verdana\" SIZE=\"1\"><IMG SRC=\"/img/guideimage/?color=no&type=record\" WIDTH=\"10\" HEIGHT=\"10\"></TD><TD ALIGN=\"LEFT\"><FONT FACE=\"Verdana\" SIZE=\"1\">Will&nbsp;Not&nbsp;Record</TD></TR><TR>");
			output.Append("<TD ALIGN=\"CENTER\"><FONT FACE=\"Verdana\" SIZE=\"1\"><IMG SRC=\"/img/guideimage/?color=already&type=record\" WIDTH=\"10\" HEIGHT=\"10\"></TD><TD ALIGN=\"LEFT\"><FONT FACE=\"Verdana\" SIZE=\"1\">Already&nbsp;Recorded</TD></TR><TR>");
			output.Append("<TD ALIGN=\"CENTER\"><FONT FACE=\"Verdana\" SIZE=\"1\"><IMG SRC=\"/img/guideimage/?color=earlier&type=record\" WIDTH=\"10\" HEIGHT=\"10\"></TD><TD ALIGN=\"LEFT\"><FONT FACE=\"Verdana\" SIZE=\"1\">Records&nbsp;Earlier</TD></TR><TR>");
			output.Append("<TD ALIGN=\"CENTER\"><FONT FACE=\"Verdana\" SIZE=\"1\"><IMG SRC=\"/img/guideimage/?color=maybe&type=record\" WIDTH=\"10\" HEIGHT=\"10\"></TD><TD ALIGN=\"LEFT\"><FONT FACE=\"Verdana\" SIZE=\"1\">May&nbsp;Record</TD></TR><TR>");
			output.Append("</TR></TABLE></TD><TD>");

			// This marker is replaced at the end, either by the sort form or by nothing.
			output.Append("<!--SORT TABLE-->");
			StringBuilder forms = new StringBuilder();
			// The hidden fields carry the current option, field and search text, so pressing Sort
			// runs the same search again with the new order.
			forms.Append("<TABLE BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\" ALIGN=\"CENTER\"><TR ALIGN=\"CENTER\"><TD><TABLE BORDER=0 CELLPADDING=0 CELLSPACING=5 WIDTH=\"50%\"><TR STYLE=\"font-size: 8pt; font-weight: 500; font-family: verdana; text-align:center;\"><FORM METHOD=\"LINK\" ACTION=\"/manage/ShowSearch\"><INPUT TYPE=\"HIDDEN\" NAME=\"option\" VALUE=\"" + System.Web.HttpUtility.HtmlEncode(searchOption) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"field\" VALUE=\"" + System.Web.HttpUtility.HtmlEncode(fieldOption) + "\"><INPUT TYPE=\"HIDDEN\" NAME=\"showtitle\" VALUE=\"" + System.Web.HttpUtility.HtmlEncode(showTitle) + "\">");
			forms.Append("<TD STYLE=\"width:40px;\"><INPUT TYPE=\"submit\" STYLE=\"width:33px;\" VALUE=\"Sort\"></TD>");
			string checkedString = "";
			// One select and one Desc checkbox are made for each stored sort entry, named "sortN"
			// and "DescN". These are the names the parser above expects.
			for (i = 0; i < sortBy.Length; i++)
			{
				string select = "<option value=\"title\">Title cs</option><option value=\"lower(title)\">Title</option><option value=\"subtitle\">Episode cs</option><option value=\"lower(subtitle)\">Episode</option><option value=\"unixtime\">Time</option><option value=\"name\">Provider</option><option value=\"callSign\">Call Sign</option><option value=\"CHANNEL\">Channel</option></select>";
				checkedString = "";
				// An entry counts as descending when " DESC" appears after its first character.
				int desc = sortBy[i].IndexOf(" DESC");
				string sortOption = sortBy[i].Replace(" DESC", "");
				string selWidth = "15%";
				if (i == 0)
				{
					selWidth = "20%";
				}
				if (desc > 0)
				{
					checkedString = " CHECKED";
				}
				// The current column is pre-selected by rewriting its option tag in place. The
				// closing quote after the value stops "title" from also matching the
				// "lower(title)" option.
				select = select.Replace("option value=\"" + sortOption + "\"", "option SELECTED=\"selected\" VALUE=\"" + sortOption + "\" ");
				forms.Append("<TD NOWRAP STYLE=\"width:" + selWidth + ";\"><SELECT NAME=\"sort" + i + "\" style=\"vertical-align:middle; font-size: 8pt; font-weight: 500; font-family: verdana;\">" + select + "");
				forms.Append("<INPUT TYPE=\"CHECKBOX\" NAME=\"Desc" + i + "\" " + checkedString + " VALUE=\"DESC\" style=\"vertical-align:bottom; \">Desc");
				// Only the first column gets the wider cell and the Group checkbox, because
				// grouping always follows the first sort key.
				if (i == 0)
				{
					checkedString = "";
					if (showSearchGroupBool == true)
					{
						checkedString = " CHECKED ";
					}
					forms.Append("<INPUT TYPE=\"CHECKBOX\" NAME=\"Grouped\"" + checkedString + " VALUE=\"TRUE\" style=\"vertical-align:middle;\">Group");
				}
				forms.Append("</TD>");
			}
			forms.Append("</FORM></TR></TABLE></TD></TR></TABLE>");
			output.Append("<TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2 WIDTH=\"AUTO\">");

			// cntFound counts rendered rows across the whole page and decides at the end whether
			// the sort form appears. Together with the per-group showCnt, it forms each row's DIV
			// id.
			int cntFound = 0;
			if (specificTitle != null)
			{
				SQLiteConnection db = WiRNSMain.OpenDatabase();
				SQLiteCommand cmd = db.CreateCommand();
				// Reads run inside a reader transaction, which is committed only after the reader
				// is closed, before the connection is closed.
				IDbTransaction dbTrans = db.BeginReaderTransaction();
				cmd.CommandText = specificTitle;
				IDataReader reader = cmd.ExecuteReader();
				int showCnt = 0;
				// yesterday holds the start time of the previously rendered row, not a calendar
				// day. Starting it a day back means the first row can never match it.
				DateTime currentTime = DateTime.Now;
				DateTime yesterday = currentTime.AddDays(-1);
				string showCategory = "";
				string cellColor = "darkrow";
				while (reader.Read())
				{
					string showColor = "black";
					string showSubtitle = "";
					string showDescription = "";
					string showAsterisks = "";
					int replayRecorded = 0;
					int rtvNumber = 0;
					// The text used for the row's link starts as the title and is replaced by the
					// subtitle when there is one.
					string showTitleLeading = sqlUnEscape(reader.GetString(0));
					int showTime = reader.GetInt32(2);
					// showTimeLocal drives display and the ended-show check. showTimeGMT skips the
					// local conversion and supplies the date parts in the SlotRequest link.
					DateTime showTimeLocal = WiRNSMain.MakeTime(showTime).ToLocalTime();
					DateTime showTimeGMT = WiRNSMain.MakeTime(reader.GetInt32(2));
					int showDuration = reader.GetInt32(1);
					int showDurationMin = showDuration / 60;
					// A showing is rendered only while its start plus duration in seconds is still
					// in the future. Ended showings are skipped and are not counted.
					if (showTimeLocal.AddSeconds(showDuration) > DateTime.Now)
					{
						// The station column goes into showTMSID, the channel number into
						// showIndex, and the lineup name into showChannel. The replay inputs are
						// compared with showChannel.
						int showTMSID = reader.GetInt32(5);
						string showChannel = reader.GetString(4);
						int showIndex = reader.GetInt32(3);
						// From here on, showTitle holds the current row's title, not the search
						// text. Everything that needed the search text has already been written.
						showTitle = sqlUnEscape(reader.GetString(0));
						string showPartName = "";
						// The part suffix appears only when partTotal is above 0, for example "
						// (Part 2 of 3)".
						if (reader.GetInt32(11) > 0)
						{
							showPartName = " (Part " + reader.GetInt32(10) + " of " + reader.GetInt32(11) + ")";
						}
						if (reader.GetString(6).Length > 0)
						{
							showSubtitle = sqlUnEscape(reader.GetString(6)) + showPartName;
							showTitleLeading = sqlUnEscape(reader.GetString(6));
						}
						string showRepeat = "";
						if (reader.GetString(12) == "true")
						{
							showRepeat = " (Repeat)";
						}
						// In away mode, the description is left out of the SlotRequest link. The
						// hover text below reads column 7 directly.
						if (WiRNSMain.config.awayMode == false)
						{
							if (reader.GetString(7).Length > 0)
							{
								showDescription = sqlUnEscape(reader.GetString(7)) + showRepeat;
							}
						}
						// Column 13 is the original air date. Columns 14 to 17 are star rating,
						// year, TV rating and MPAA rating, in that order.
						string displayYear = reader.IsDBNull(13) ? "" : sqlUnEscape(reader.GetString(13));
						string repeatstar = "";
						// Builds a suffix such as " (Repeat, First Aired: <short date>)". The date
						// is parsed from text and formatted with the shared date format, and
						// either part may be absent.
						if ((showRepeat.Length > 0) || (displayYear.Length > 0))
						{
							repeatstar = " (";
							if (showRepeat.Length > 0)
							{
								repeatstar += "Repeat";
								if (displayYear.Length > 0)
								{
									repeatstar += ", ";
								}
							}
							if (displayYear.Length > 0)
							{
								repeatstar += "First Aired: " + Convert.ToDateTime(displayYear).ToString("d", WiRNSMain.dtf);
							}
							repeatstar += ")";
						}
						// The hover text combines subtitle, part, description, the repeat and
						// air-date suffix, and the length in whole minutes. For example, 1800
						// seconds shows as "30m".
						showAsterisks += " " + sqlUnEscape(reader.GetString(6)) + showPartName + " <i>" + sqlUnEscape(reader.GetString(7)) + repeatstar + " " + showDurationMin + "m</i>";
						string matchin = "&nbsp;";
						string guideURL = "";
						for (int i1 = 0; i1 < WiRNSMain.replays.Count; i1++)
						{
							Replay.ReplayType replay = (Replay.ReplayType) WiRNSMain.replays.GetByIndex(i1);
							// Each replay with a guide, other than rtvtype 4998 or 4999, can add
							// an icon. The tuning is the channel number plus the offset of
							// whichever input matches the lineup name, for example 5 + 100 = 105.
							// If no input matches, the offset is 0.
							if ((replay.rtvtype != 4998) && (replay.rtvtype != 4999) && (WiRNSMain.hasGuide(replay)))
							{
								int showOffset = 0;
								if (replay.input1 == showChannel)
								{
									showOffset = WiRNSMain.config.Offset1;
								}
								else if (replay.input2 == showChannel)
								{
									showOffset = WiRNSMain.config.Offset2;
								}
								else if (replay.input3 == showChannel)
								{
									showOffset = WiRNSMain.config.Offset3;
								}
								int showTuning = showIndex + showOffset;
								object[] slot = null;
								// GetRecordImage also fills slot by reference. Elements 19 and 27
								// of slot are read below as the anchor and the quality value.
								string[] recordImage = GetRecordImage(replay.name, reader.GetString(9), showTMSID, showTuning, reader.GetInt32(2), reader.GetInt32(1), showChannel, null, ref slot).Split('|');
								/* recordImage[0] -> background image query, [1] -> box color, [2] -> guide link parameters, [3] -> anchor time, [4] -> anchor duration */
								if (recordImage[0] != "none")
								{
									// Guide link parameters of more than 5 characters are kept and
									// added to the row's main link. When several replays return
									// them, the last one wins.
									if ((recordImage[2] != null) && (recordImage[2].Length > 5))
									{
										guideURL = recordImage[2];
									}
									// The anchor time is in the same seconds format that MakeTime
									// converts, and the anchor duration is in minutes for the
									// tooltip.
									rtvNumber = Convert.ToInt32(recordImage[3]);
									replayRecorded = Convert.ToInt32(recordImage[4]);
									DateTime rtvTimeLocal =  WiRNSMain.MakeTime(rtvNumber).ToLocalTime();
									string padding = "";
									if (recordImage[0].Contains("padded=padded"))
									{
										padding = " (padded)";
									}
									// Produces tooltip text such as "8:00 PM, 30m (padded)", which
									// is followed by " on 105" and the quality phrase.
									string helpText = String.Format("{0}, {1}m{2}", rtvTimeLocal.ToString("h:mm tt"), replayRecorded, padding);
									string quality = String.Format(" at {0} quality", WiRNSMain.GetQuality((int)slot[27], true));
									string recordGraphic = recordImage[0];
									string recordColor = recordImage[1];
									string slotReqImage = "<IMG SRC=\"/img/guideimage/?color=" + recordColor + "&type=record\" BORDER=\"0\" style=\"background-image: url(/img/guideimage/?" + recordGraphic + "); background-repeat: no-repeat; background-position:center center\" TITLE=\"" + helpText + " on " + showTuning + quality + "\">";
									int slotAnchor = (int) slot[19];
									// A null entry leaves the icon without a link.
									Replay.ReplayGuideEntry guideEntry = GetGuideEntry(replay, slotAnchor);
									if (guideEntry != null)
									{
										string url = null;
										int chantype = guideEntry.channelType;
										// Channel types 1 and 3 get a form link with date parts
										// and padding. A type-1 entry whose repeat value is 0 is
										// sent as record type 2, and an autorecord value of 0 adds
										// "manual=1".
										if ((chantype == 1) || (chantype == 3))
										{
											string recordType = chantype.ToString();
											if ((chantype == 1) && (guideEntry.repeat == 0))
											{
												recordType = "2";
											}
											bool man = false;
											if (guideEntry.autorecord == 0)
											{
												man = true;
											}
											DateTime firstShowTime = WiRNSMain.MakeTime(guideEntry.showTime);
											url = "javascript:popUp('/manage/SlotRequest?ShowTime=" + guideEntry.showTime + "&year=" + firstShowTime.Year + "&month=" + firstShowTime.Month + "&day=" + firstShowTime.Day + "&hour=" + firstShowTime.Hour + "&minute=" + firstShowTime.Minute + "&duration=" + guideEntry.showDuration + "&title=" + WiRNSMain.EncodeHex(guideEntry.showTitle) + "&Action=Change&channelID=" + slotAnchor + "&daysofweek=" + guideEntry.daysOfWeek + "&category=" + guideEntry.category + "&prepad=" + guideEntry.beforePadding + "&postpad=" + guideEntry.afterPadding + "&keep=" + guideEntry.keep + "&replayid=" + replay.name + "&guaranteed=" + guideEntry.spaceAllocated + "&quality=" + guideEntry.Quality + "&recordtype=" + recordType + "&programID=recording&tuning=" + guideEntry.guideIndex + (man ? "&manual=1" : "") + "&tmsid=" + guideEntry.tmsid + "&stored=" + guideEntry.stored + "')";
										}
										// Channel types 2 and 4 get a link with the label, theme
										// flags and minutes in place of date fields. Any other
										// type leaves url null and the icon unlinked.
										if ((chantype == 2) || (chantype == 4))
										{
											url = "javascript:popUp('/manage/SlotRequest?title=" + WiRNSMain.EncodeHex(guideEntry.showTitle) + "&Action=Change&channelID=" + slotAnchor + "&replayid=" + replay.name + "&guaranteed=" + guideEntry.spaceAllocated + "&quality=" + guideEntry.Quality + "&channeltype=" + chantype + "&programID=recording&category=" + guideEntry.category + "&label=" + WiRNSMain.EncodeHex(guideEntry.showTitle) + "&themeflags=" + guideEntry.channelTuning + "&suzuki=" + guideEntry.suzuki + "&minutes=" + guideEntry.minutes + "&clawfoot=" + guideEntry.themePriority + "&stored=" + guideEntry.stored + "')";
										}
										if (url != null)
										{
											slotReqImage = "<A HREF=\"" + url + "\">" + slotReqImage + "</A>";
										}
									}
									// Icons from every matching replay are joined into one cell,
									// which starts with a non-breaking space so it is never empty.
									matchin = matchin + slotReqImage;


								}
							}
						}
						// The short date-and-time pattern is used, with the space before AM or PM
						// removed to narrow the column.
						string showTimeCell = showTimeLocal.ToString("g", WiRNSMain.dtf);
						showTimeCell = showTimeCell.Replace(" AM", "AM");
						showTimeCell = showTimeCell.Replace(" PM", "PM");
						if (showSearchGroupBool == true)
						{
							// 0title 1unixduration 2unixtime 3channel 4name 5station 6subtitle 7description 8callsign 9id 10partnum 11partofwhom 12repeat
							string groupBy = "";
							// Grouping follows the first sort key, with " DESC" and "lower(...)"
							// removed. For example, "lower(title) DESC" groups by title. A key
							// with no case leaves groupBy empty, which equals the starting
							// category, so no header is ever written.
							string tempsortby = sortBy[0].Replace(" DESC", "").Replace("lower(", "").Replace(")", "");
							switch (tempsortby)
							{
							case "name":
								groupBy = reader.GetString(4);
								break;
							case "title":
								groupBy = showTitle;
								break;
							case "subtitle":
								groupBy = showTitleLeading;
								break;
							case "unixtime":
								groupBy = showTimeLocal.ToString("dddd, MMMM d yyyy");
								showTimeCell = showTimeLocal.ToString("h:mm tt");
								break;
							case "callSign":
								groupBy = reader.GetString(8);
								break;
							case "CHANNEL":
								groupBy = showIndex.ToString();
								break;
							}
							// The rows are ordered by the same key, so a header is written each
							// time the value changes. The time sentinel is reset there so the
							// first row in each group shows its time.
							if (groupBy != showCategory)
							{
								output.Append("<TR><TD COLSPAN=\"7\" BGCOLOR=\"#214563\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"3\" COLOR=\"WHITE\"><b>" + groupBy + "</b></FONT></TD></TR>");
								showCategory = groupBy;
								showCnt = 0;
								yesterday = currentTime.AddDays(-1);
							}
						}
						// A row that starts at the same time as the row before it gets a blank
						// time cell when SuppressTimes is on.
						if (showTimeLocal == yesterday)
						{
							if (regSuppressTimes == true)
							{
								showTimeCell = "&nbsp;";
							}
						}
						// The template is a format string, so braces in database text are doubled.
						// The link text and the icon cell go in as {2} and {3}. Year info is added
						// only for values longer than 3 characters. Crew lists are added only when
						// the program id has an entry. The whole moreInfo value is URL-encoded
						// after hex encoding.
						output.AppendFormat("<TR CLASS=\"" + cellColor + "\"><TD><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + showColor + "\">" + reader.GetString(4).Replace("{", "{{").Replace("}", "}}") + "</FONT></TD><TD><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + showColor + "\">" + reader.GetString(8).Replace("{", "{{").Replace("}", "}}") + "</TD><TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + showColor + "\">" + showIndex + "</FONT></TD><TD><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + showColor + "\">" + showTitle.Replace("{", "{{").Replace("}", "}}") + "</FONT></TD><TD><DIV ID=\"D" + cntFound + "" + showCnt + "\"><A onmouseover=\"popup('" + showAsterisks.Replace("'", "\\'").Replace("\"", "\\'\\'").Replace("{", "{{").Replace("}", "}}") + "','lavender')\" onmouseout=\"kill()\" HREF=\"javascript:popUp('/manage/SlotRequest?ShowTime=" + showTime + "&tmsid=" + showTMSID + "&year=" + showTimeGMT.Year + "&month=" + showTimeGMT.Month + "&day=" + showTimeGMT.Day + "&hour=" + showTimeGMT.Hour + "&minute=" + showTimeGMT.Minute + "&duration=" + showDurationMin + "&tuning=" + showIndex + "&title=" + WiRNSMain.EncodeHex(sqlUnEscape(showTitle)) + "&subtitle=" + WiRNSMain.EncodeHex(showSubtitle) + "&description=" + WiRNSMain.EncodeHex(showDescription) + "&starRating=" + WiRNSMain.EncodeHex(reader.GetString(14)) + "&firstAired=" + WiRNSMain.EncodeHex(displayYear) + "&moreInfo=" + System.Web.HttpUtility.UrlEncode((reader.GetString(15).Length > 3 ? WiRNSMain.EncodeHex("<B>Year: </B>" + reader.GetString(15) + "<BR>\n") : "") + (reader.GetString(16).Length > 0 ? WiRNSMain.EncodeHex("<B>TV Rating: </B>" + reader.GetString(16) + "<BR>\n") : "") + (reader.GetString(17).Length > 0 ? WiRNSMain.EncodeHex("<B>MPAA Rating: </B>" + reader.GetString(17) + "<BR>\n") : "")) + ((WiRNSMain.actorsList[reader.GetString(9)] != null) ? "&actors=" + WiRNSMain.EncodeHex((string)WiRNSMain.actorsList[reader.GetString(9)]) : "") + ((WiRNSMain.guestsList[reader.GetString(9)] != null) ? "&guests=" + WiRNSMain.EncodeHex((string)WiRNSMain.guestsList[reader.GetString(9)]) : "") + ((WiRNSMain.producersList[reader.GetString(9)] != null) ? "&producers=" + WiRNSMain.EncodeHex((string)WiRNSMain.producersList[reader.GetString(9)]) : "") + ((WiRNSMain.directorsList[reader.GetString(9)] != null) ? "&directors=" + WiRNSMain.EncodeHex((string)WiRNSMain.directorsList[reader.GetString(9)]) : "") + "&programID=" + reader.GetString(9) + guideURL + "')\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + showColor + "\">{2}</FONT></A></DIV></TD><TD ALIGN=\"RIGHT\">{3}</TD><TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + showColor + "\">" + showTimeCell + "</FONT></TD></TR>", sqlUnEscape(reader.GetString(0)), showTitle, showTitleLeading, matchin);
						if (cellColor == "darkrow")
						{
							cellColor = "lightrow";
						}
						else
						{
							cellColor = "darkrow";
						}
						cntFound++;
						showCnt++;
						// Records this row's start time so the next row can blank a repeated time.
						yesterday = showTimeLocal;
					}
					
				}
				reader.Close();
				dbTrans.Commit();
				db.Close();
			}
			// The sort form is inserted only when at least one row was rendered. Otherwise the
			// marker is removed.
			output.Replace("<!--SORT TABLE-->", ((cntFound == 0) ? "" : forms.ToString()));		
			output.Append("</TABLE></TD></TR></TABLE>");
		}
		output.Append("</HTML>");
		return output.ToString();
	}
}
}
