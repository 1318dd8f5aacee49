/*
 * Holds the connection settings, the list of HTTP paths handed to the host, and small helpers for
 * this plugin class. The RNS address, port and delimiter setters write static fields, so every
 * instance in the process shares one value. NullGuideData resets the instance's guide list, and
 * the one-argument DoToDo forwards to its two-argument overload.
 */
using System;
using System.Threading;
using System.Timers;
using System.Net.Sockets;
using System.Collections;
using WiRNS;
using WiRNS.Replay;

namespace WiRNS {
	public partial class GuideServerPlugin {
		private static string rnsip;
		private static int rnsport;
		private static string delimeter;
		private static int todoStart = 14;
		private static int todoDur = 7;
		private System.Collections.SortedList guideData = null;
		private static Thread loadCastThread;
		private static Thread DelShowThread;
		private static System.Collections.SortedList ShowSizeList;
		private static WiRNS.Replay.FileStuff fileStuff;
		private System.Timers.Timer todoUpdate;
		private System.Timers.Timer replayUpdate;

		public int GetHTTPCapabilities() {
			return CAP_HANDLES_BOTH;
		}
		public bool GetSecondaryWeb() {
			return secondaryWeb;
		}
		public int GetHTTPVersion() {
			return VERSION_HANDLES_BOTH;
		}
		public string[] GetHTTPRequests() {
			// Each call builds a new array, so a caller that changes the returned array does not
			// change what later calls return.
			return new string[] { "/manage/GuideServer",
				"/manage/EmptyGuideServer",
				"/manage/RebuildToDo",
				"/manage/ReplayGuideUpdate",
				"/manage/ShowSearch",
				"/manage/DoShowSearch",
				"/img/guideimage/",
				"/manage/SlotRequest",
				"/manage/DoSlotRecord",
				"/manage/ToDoList",
				"/manage/ToDoListFull",
				"/manage/ToDoListCompact",
				"/manage/ToDoListConflict",
				"/manage/ToDoEmail",
				"/manage/RecordingSchedule",
				"/manage/ReplayGuide",
				"/manage/ManageReplayShow",
				"/manage/ReplayGuideShow",
				"/manage/Login",
				"/manage/RddnsLookup",
				"/manage/ScreenShot",
				"/manage/CurrentRecording",
				"/manage/CurrentRecording2",
				"/GetShowData",
				"/manage/RecordingGuideUpdate",
				"/manage/ReplayGuideRefresh",
				"/manage/RecordingScheduleRefresh",
				"/manage/ToDoRefresh",
				"/manage/isnUpdate",
				"/manage/IVSTracker",
				"/manage/EmailTracker",
				"/manage/DoIVSTracker",
				"/manage/StartDownloadQueue",
				"/manage/StopDownloadQueue",
				"/manage/GetScreenShot",
				"/replayShow.mpg",
				"/manage/StopStream",
				"/manage/Photos",
				"/manage/Shows",
				"/manage/Queue",
				"/manage/JITlist",
				"/manage/AddToDNRA",
				"/manage/GetWiRNSlist",
				"/manage/GetReplayList",
				"/manage/ChangeReplay",
				"/manage/ChangeFolder",
				"/favicon.ico",
				"/robots.txt",
				"/manage/UpdateHider"};
		}
		/// <summary>
		/// The value goes into a static field, so the last call from any instance wins.
		/// </summary>
		public void SetRNSIP(string l_rnsIp) {
			rnsip = l_rnsIp;
		}
		public void SetRNSPort(int l_rnsPort) {
			rnsport = l_rnsPort;
		}
		public void SetDelimeter(string l_delimeter) {
			delimeter = l_delimeter;
		}

		private byte[] ReplayIntToByte(int val, int size) {
			// The bytes are written big-endian. For example, val 258 with size 2 puts 258 & 255 =
			// 2 in the last slot and (258 >> 8) & 255 = 1 in the first, giving {1, 2}. A size of 0
			// gives an empty array.
			byte[] tempByte = new byte[size];
			int x = size - 1;
			int y = 0;
			while (x >= 0) {
				tempByte[x] = (byte)(val >> (y * 8) & 255);
				x--;
				y++;
			}
			return tempByte;
		}
		private bool IsOdd(int i) {
			return ((i % 2) == 1);
		}

		//This will clear the mem space for the guideData structure
		private void NullGuideData() {
			// After this runs, guideData is an empty list rather than null, even though the field
			// starts as null. Any exception from building the list is swallowed.
			try {
				guideData = new System.Collections.SortedList();
			} catch (Exception) {
			}
			// Forcing a collection lets the memory of the old list be reclaimed now rather than
			// later.
			GC.Collect();
		}

		private string DoToDo(int days) {
			// The one-argument form always passes false as the second argument.
			return DoToDo(days, false);
		}
	}
}
