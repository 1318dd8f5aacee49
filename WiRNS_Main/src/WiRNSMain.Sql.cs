using System;
using System.Threading;

namespace WiRNS
{
	/// <summary>
	/// Text in SQL literals, and the database queue that keeps one long writer at a time.
	/// </summary>
	public partial class WiRNSMain
	{
		private static Semaphore databaseQueue = new Semaphore(1, 1);

		public static string sqlEscape(string text)
		{
			return QuoteSql(text);
		}

		public static string sqlUnEscape(string text)
		{
			return text.Replace("''", "'");
		}

		/// <summary>
		/// A unit's show title as the to-do compares it with substr(title,1,37): its first 37
		/// characters (a title the unit cut to 37 and "..." loses the dots), escaped.
		/// </summary>
		public static string sqlEscapeToDo(string title)
		{
			return sqlEscape((title.Length > 37) ? title.Substring(0, 37) : title);
		}

		/// <summary>
		/// Waits up to seconds for the database queue, then goes on either way.
		/// </summary>
		public static void waitForQueue(int seconds)
		{
			databaseQueue.WaitOne(seconds * 1000);
		}

		public static void deQueue()
		{
			try
			{
				databaseQueue.Release();
			}
			catch (SemaphoreFullException)
			{
			}
		}
	}
}
