using System;

namespace WiRNS.EventProcessing
{
	/// <summary>
	/// The events a user sets up in table triggerEvents (event, result "Success"/"Failed",
	/// sequence, process, arguments, ...), run when the server reports that event.
	/// </summary>
	public class Events
	{
		/// <summary>
		/// Reports an event ("Refresh Replay", "Poopli Email", ...) and whether it went well.
		/// Running the processes of the matching rows belongs to the events part; until then a
		/// report runs nothing.
		/// </summary>
		public static void TriggerEvents(string eventName, bool success)
		{
		}
	}
}
