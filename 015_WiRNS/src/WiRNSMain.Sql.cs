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
			return text.Replace("'", "''");
		}

		public static string sqlUnEscape(string text)
		{
			return text.Replace("''", "'");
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
