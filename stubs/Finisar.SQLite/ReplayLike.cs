// Stand-in for the SQLite provider the code was written against, over Mono.Data.Sqlite.
// The SQL function REPLAYLIKE(pattern, text) that the code's theme searches call, registered
// on every connection by SQLiteConnection.
using System;
using System.Globalization;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	/// <summary>
	/// REPLAYLIKE(pattern, text) is 1 when text holds pattern as whole words, 0 otherwise.
	/// The pattern is a theme's plain text: no wildcards ('%', '_' and '*' are ordinary
	/// characters), case does not count, and it may be several words, matched as they stand.
	/// Whole words: where the pattern begins or ends with a letter or digit, the text must not
	/// carry on with another letter or digit there. So "Law" matches "Law & Order" and
	/// "Order: SVU" matches "Law & Order: SVU", but "Law" does not match "Lawman". An empty
	/// pattern, or a NULL on either side, matches nothing.
	/// </summary>
	[SqliteFunction(Name = "REPLAYLIKE", Arguments = 2, FuncType = FunctionType.Scalar)]
	internal class ReplayLike : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			if (args.Length < 2 || args[0] == null || args[0] is DBNull || args[1] == null || args[1] is DBNull)
			{
				return 0L;
			}
			string pattern = Convert.ToString(args[0], CultureInfo.InvariantCulture);
			string text = Convert.ToString(args[1], CultureInfo.InvariantCulture);
			return Matches(pattern, text) ? 1L : 0L;
		}

		internal static bool Matches(string pattern, string text)
		{
			if (pattern.Length == 0)
			{
				return false;
			}
			bool wordStart = Char.IsLetterOrDigit(pattern[0]);
			bool wordEnd = Char.IsLetterOrDigit(pattern[pattern.Length - 1]);
			int at = text.IndexOf(pattern, 0, StringComparison.OrdinalIgnoreCase);
			while (at >= 0)
			{
				int after = at + pattern.Length;
				bool startOk = !wordStart || at == 0 || !Char.IsLetterOrDigit(text[at - 1]);
				bool endOk = !wordEnd || after == text.Length || !Char.IsLetterOrDigit(text[after]);
				if (startOk && endOk)
				{
					return true;
				}
				at = text.IndexOf(pattern, at + 1, StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}
	}
}
