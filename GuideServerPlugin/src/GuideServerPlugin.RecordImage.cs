using System;
using System.Web;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;

namespace WiRNS {
	public partial class GuideServerPlugin {
		/// <summary>
		/// Gets an image code reflecting the status of an existing record session but without providing the data it works on.
		/// </summary>
		/// <param name="replayName">The name of the Replay TV box.</param>
		/// <param name="programID">The program ID of the record session.</param>
		/// <param name="tmsid">The TMSID of the record session.</param>
		/// <param name="channel">The channel number of the record session.</param>
		/// <param name="unixtime">The start time of the record session in Unix time.</param>
		/// <param name="duration">The duration of the record session, in seconds.</param>
		/// <param name="provider">The input that Replay TV has to record from to complete the record session. Null indicates that any of the Replay TV box's inputs may match.</param>
		/// <param name="replayType">The descriptor holding the inputs to match. Null indicates that the Replay TV box's own descriptor is used.</param>
		/// <returns>A string containing an image code, or "none|none|" for no image.</returns>
		string GetRecordImage(string replayName, string programID, int tmsid, int channel, int unixtime, int duration, string provider, WiRNS.Replay.ReplayType replayType) {
			object[] todoData = null;
			return (GetRecordImage(replayName, programID, tmsid, channel, unixtime, duration, provider, replayType, ref todoData));
		}

		/// <summary>
		/// Gets an image code reflecting the status of an existing record session.
		/// </summary>
		/// <param name="replayName">The name of the Replay TV box.</param>
		/// <param name="programID">The program ID of the record session.</param>
		/// <param name="tmsid">The TMSID of the record session.</param>
		/// <param name="channel">The channel number of the record session.</param>
		/// <param name="unixtime">The start time of the record session in Unix time.</param>
		/// <param name="duration">The duration of the record session, in seconds.</param>
		/// <param name="provider">The input that Replay TV has to record from to complete the record session. Null indicates that any of the Replay TV box's inputs may match.</param>
		/// <param name="replayType">The descriptor holding the inputs to match. Null indicates that the Replay TV box's own descriptor is used.</param>
		/// <param name="todoData">Receives the data of the matching record session, if any.</param>
		/// <returns>A string containing an image code, or "none|none|" for no image.</returns>
		string GetRecordImage(string replayName, string programID, int tmsid, int channel, int unixtime, int duration, string provider, WiRNS.Replay.ReplayType replayType, ref object[] todoData) {
			
			// Return values
			string returnRecords = "none";
			string returnImage = "none|none|";

			// The Replay TV box
			WiRNS.Replay.ReplayType replay = (WiRNS.Replay.ReplayType) WiRNSMain.replays[replayName];

			// Values for program source
			string picRecInput1 = "";
			string picRecInput2 = "";
			string picRecInput3 = "";
			// A given provider narrows the match to that one input. Otherwise any of the three
			// inputs of the descriptor may match.
			if (provider == null) {
				if (replayType == null) {
					replayType = replay;
				}
				// Unused input slots keep the empty string, so a session whose input is empty
				// could still match.
				picRecInput1 = replayType.input1;
				picRecInput2 = replayType.input2;
				picRecInput3 = replayType.input3;
			} else {
				picRecInput1 = provider;
			}

			string picRecSerial = replay.serial;
			string picRecColor = replay.color;
			long picRecStart = unixtime;
			// The end is the start plus the duration in seconds, held as a long.
			long picRecEnd = unixtime + duration;
			try {
				for (int i=0; i<WiRNSMain.realTodo.Count; i++) {
					
					object[] realTodoData = (object[]) WiRNSMain.realTodo[i];
					string realTodoProgramID = (string) realTodoData[2];
					long realStartTime = (int) realTodoData[4];
					long realEndTime = realStartTime + (int) realTodoData[13];
					// A session matches only on the box serial, channel, one of the inputs and the
					// TMSID, plus one time rule: an exact start time with the same program ID, an
					// "MR" session whose span overlaps the requested span at either end or inside,
					// or an "SR" session that starts inside the requested span. For example, a
					// request from 1000 to 2800 matches an "MR" session running 2000 to 4000,
					// because it starts before the request ends.
					if (((string) realTodoData[0] == picRecSerial) 
							&& ((int) realTodoData[5] == channel)
							&& (((string) realTodoData[1] == picRecInput1) || ((string) realTodoData[1] == picRecInput2) || ((string) realTodoData[1] == picRecInput3))
							&& ((int) realTodoData[3] == tmsid)
							&& ((((realStartTime == unixtime) && (realTodoProgramID == programID))
							|| (realTodoProgramID.StartsWith("MR") && (((realStartTime <= picRecStart) && (realEndTime > picRecStart)) || ((realStartTime < picRecEnd) && (realEndTime >= picRecEnd)) || ((picRecStart <= realStartTime) && (picRecEnd > realStartTime)) || ((picRecStart < realEndTime) && (picRecEnd >= realEndTime))))
							|| (realTodoProgramID.StartsWith("SR") && (picRecStart <= realStartTime) && (picRecEnd > realStartTime))))) {

						string newRecords = GetRecordRecords(realTodoData);
						// The current best "records" value is passed so that GetRecordType can
						// return null and keep an earlier match. Once a "yes" match is stored, no
						// later session replaces it.
						string newReturnImage = GetRecordType(replayName, newRecords, returnRecords, picRecColor, duration, realTodoData);
						if (newReturnImage != null) {
							returnRecords = newRecords;
							returnImage = newReturnImage;
							todoData = realTodoData;
						}
					}
				}
			}
			catch(Exception ex) {
			}
			return returnImage;
		}

		/// <summary>
		/// Gets an image code reflecting a record session for which all of the information required has been collected.
		/// </summary>
		/// <param name="replayName">The name of the Replay TV box.</param>
		/// <param name="records">The "records" part of the codes.</param>
		/// <param name="realTodoData">The record session's data.</param>
		/// <returns>A string containing an image code, or null if none could be determined.</returns>
		string GetRecordImage(string replayName, string records, object[] realTodoData) {
			string tempReturnImage = null;
			try {
				// The duration comes from the session itself, at realTodoData[13]. "none" as the
				// previous value means the null checks on prior matches never refuse it.
				tempReturnImage = GetRecordType(replayName, records, "none", ((WiRNS.Replay.ReplayType) WiRNSMain.replays[replayName]).color, (int) realTodoData[13], realTodoData);
			}
			catch(Exception ex) {
			}
			return tempReturnImage;
		}

		/// <summary>
		/// Gets the "records" part of the record session's codes.
		/// </summary>
		/// <param name="realTodoData">The record session's data.</param>
		/// <returns>A string containing the records type.</returns>
		string GetRecordRecords(object[] realTodoData) {
			string records = "yes";
			// Determine record type
			switch((int) realTodoData[6]) {
				case 1:
					records = "no";
					break;
				case -1:
					records = "maybe";
					break;
				case -2:
					records = "already";
					break;
				case -3:
					records = "earlier";
					break;
			}
			return records;
		}

		/// <summary>
		/// Gets the type of image that should be displayed for a given record session.
		/// </summary>
		/// <param name="replayName">The name of the Replay TV box.</param>
		/// <param name="records">The "records" part of the codes.</param>
		/// <param name="prevRecords">The previous "records" part of the codes, with everything the same except the source and type, or none.</param>
		/// <param name="color">The color of the Replay TV box.</param>
		/// <param name="duration">The duration in seconds of the record session.</param>
		/// <param name="realTodoData">The data on the record session.</param>
		/// <returns>A string containing an image code string, or null if the session is not to be shown.</returns>
		string GetRecordType(string replayName, string records, string prevRecords, string color, int duration, object[] realTodoData) {
			string returnReturn = "none|none";
			string typeText = "|";
			string returnImage = "";
			
			// Determine whether the record session was prepared.
			bool recordPrepared = true;
			// A value of 1 at realTodoData[11] means the session is not prepared. Every other
			// value counts as prepared.
			if ((int) realTodoData[11] == 1) {
				recordPrepared = false;
			}

			// A null return keeps the match already found. Any later session is refused after a
			// "yes", and one that is not "yes" is refused once any earlier match exists, unless
			// realTodoData[11] is 1.
			if ((prevRecords == "yes") || ((prevRecords != "none") && (records != "yes") && (recordPrepared != false))) {
				return (null);
			}

			// The start offset is realTodoData[14] less the prepad, taken in minutes and turned
			// into seconds. For example, 600 with a 2 minute prepad gives 480. The end offset is
			// in minutes: a 1800 second show with pads of 2 and 3 gives 35.
			int recordStartOffset = ((int) realTodoData[14]) - (((int) realTodoData[8]) * 60);
			int recordEndOffset = (duration / 60) + ((int) realTodoData[8]) + ((int) realTodoData[9]);
			int recordType = (int) realTodoData[10];
			string hrefParams = null;
			switch (recordType) {
				case 1:
					hrefParams = "type=double";
					// A zero in realTodoData[26] marks the session as open. That element is cast
					// to long, unlike its neighbours.
					if ((long) realTodoData[26] == 0) {
						hrefParams += "&open=open";
					}
					if (recordPrepared) {
						// Prepared sessions show their own start time and length in minutes
						// instead of the padded offsets.
						recordStartOffset = (int) realTodoData[4];
						recordEndOffset = (int) ((int) realTodoData[12] / 60);
						hrefParams += "&manual=manual";
					} else {
						if (((int) realTodoData[8] != 0) || ((int) realTodoData[9] != 0)) {
							hrefParams += "&padded=padded";
						}
						// realTodoData[28] being 0 sends recordtype 2 in place of 1.
						typeText += "&Action=Change&channelID=" + ((int) realTodoData[19]) + "&daysofweek=" + ((int) realTodoData[20]) + "&prepad=" + ((int) realTodoData[8]) + "&postpad=" + ((int) realTodoData[9]) + "&keep=" + ((int) realTodoData[22]) + "&replayid=" + replayName + "&guaranteed=" + ((long) realTodoData[26]) + "&category=" + ((int) realTodoData[21]) + "&quality=" + ((int) realTodoData[27]) + "&recordtype=" + (((int) realTodoData[28] == 0) ? 2 : recordType) + "&tmsid=" + ((int) realTodoData[3]);
					}
					break;
				case 2:
					hrefParams = "type=theme";
					typeText += "&Action=Change&channelID=" + ((int) realTodoData[19]) + "&replayid=" + replayName + "&channeltype=" + recordType;
					break;
				case 3:
					hrefParams = "type=single";
					if ((long) realTodoData[26] == 0) {
						hrefParams += "&open=open";
					}
					if (recordPrepared) {
						recordStartOffset = (int) realTodoData[4];
						recordEndOffset = (int) ((int) realTodoData[12] / 60);
						hrefParams += "&manual=manual";
					} else {
						if (((int) realTodoData[8] != 0) || ((int) realTodoData[9] != 0)) {
							hrefParams += "&padded=padded";
						}
						typeText += "&Action=Change&channelID=" + ((int) realTodoData[19]) + "&daysofweek=" + ((int) realTodoData[20]) + "&prepad=" + ((int) realTodoData[8]) + "&postpad=" + ((int) realTodoData[9]) + "&keep=" + ((int) realTodoData[22]) + "&replayid=" + replayName + "&guaranteed=" + ((long) realTodoData[26]) + "&category=" + ((int) realTodoData[21]) + "&quality=" + ((int) realTodoData[27]) + "&recordtype=" + recordType + "&tmsid=" + ((int) realTodoData[3]);
					}
					break;
				case 4:
					hrefParams = "type=zone";
					typeText += "&Action=Change&channelID=" + ((int) realTodoData[19]) + "&replayid=" + replayName + "&channeltype=" + recordType;
					break;
				// Unknown record types produce no image at all, so the caller keeps its previous
				// result.
				default:
					return (null);
			}

			if (hrefParams != null) {
				returnReturn = "color=" + color + "&" + hrefParams + "|" + records;
			}

			// The finished code reads returnReturn, then the change parameters after a bar, then
			// the start and end offsets after bars.
			returnImage = "|" + recordStartOffset + "|" + recordEndOffset;
			return (returnReturn + typeText + returnImage);
		}

		/// <summary>
		/// Gets a ReplayGuideEntry from an existing replay descriptor using a replay name and channel number.
		/// </summary>
		/// <param name="replayName">The name of the Replay TV box.</param>
		/// <param name="channelID">The ID of the channel to look in.</param>
		/// <returns>The ReplayGuideEntry object describing the channel.</returns>
		WiRNS.Replay.ReplayGuideEntry GetGuideEntry(string replayName, int channelID) {
			WiRNS.Replay.ReplayType replayType = (WiRNS.Replay.ReplayType) (WiRNSMain.replays[replayName]);
			// A box name that is not in the table gives null instead of an exception.
			if (replayType != null) {
				return (GetGuideEntry(replayType, channelID));
			}
			return (null);
		}

		/// <summary>
		/// Gets a ReplayGuideEntry from a replay descriptor using a replay type and channel number.
		/// </summary>
		/// <param name="replayType">The object describing a Replay TV box.</param>
		/// <param name="channelID">The ID of the channel to look in.</param>
		/// <returns>The ReplayGuideEntry object describing the channel.</returns>
		WiRNS.Replay.ReplayGuideEntry GetGuideEntry(WiRNS.Replay.ReplayType replayType, int channelID) {
			// The first entry with the channel ID wins. Null is returned when none matches.
			for (int i=0; i<replayType.guideEntries.Count; i++) {
				WiRNS.Replay.ReplayGuideEntry replayGuideEntry = (WiRNS.Replay.ReplayGuideEntry) replayType.guideEntries[i];
				if (replayGuideEntry.channelID == channelID) {
					return (replayGuideEntry);
				}
			}
			return (null);
		}
	}
}
