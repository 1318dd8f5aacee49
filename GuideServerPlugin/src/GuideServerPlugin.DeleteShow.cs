/*
 * Removes one show's guide entry on a background thread, and toggles per-unit hiding of shows,
 * channels or categories in the SQLite guide database. TriggerDeleteShow runs on the thread
 * started by DeleteShowThread and reads its show, channel and address from the static fields
 * DshowID, DchannelID and DreplayIP, so those must be set before the thread starts. CynerexHider
 * parses an ampersand-separated request string, updates the PoopliHider table and the matching
 * replayguide rows, then calls WriteCynerexHider for the unit. Both reuse one command object per
 * connection, clearing its parameters through ResetParameters before each statement and binding
 * values with AddParameter.
 */
using System;
using System.Web;
using System.Data;
using System.Xml.Serialization;
using System.Threading;
using Finisar.SQLite;

namespace WiRNS
{
    public partial class GuideServerPlugin
    {
        /// <summary>
        /// Deletes a single show by launching a separate thread.
        /// </summary>
        private static void DeleteShowThread()
        {
            // The thread is kept in the static DelShowThread field, and the method returns at once
            // without waiting for the delete to finish.
            DelShowThread = new Thread(new ThreadStart(TriggerDeleteShow));
            DelShowThread.Start();
        }

        private static void TriggerDeleteShow()
        {
            // Paired with the deQueue call at the end; the catch below lets a failing delete still
            // reach Close and deQueue.
            WiRNSMain.waitForQueue(60);
            SQLiteConnection eGuideDB = WiRNSMain.OpenDatabase();
            SQLiteCommand sqlGuideCommand = eGuideDB.CreateCommand();
            try
            {
                // The subquery takes the serial number of the unit whose address is @ipaddress, so
                // only that unit's copy of the show is removed.
                sqlGuideCommand.CommandText = "DELETE FROM replayguide WHERE showid = @showid AND channelID = @channelID AND serialnumber = (SELECT serialnumber from replays WHERE ipaddress = @ipaddress)";
                ResetParameters(sqlGuideCommand);
                AddParameter(sqlGuideCommand, "@showid", DshowID);
                AddParameter(sqlGuideCommand, "@channelID", DchannelID);
                AddParameter(sqlGuideCommand, "@ipaddress", DreplayIP);
                sqlGuideCommand.ExecuteNonQuery();
            }
            catch (Exception) { }
            eGuideDB.Close();
            // Flags are recalculated only when Dflags is set, and only after the connection has
            // been closed.
            if (Dflags)
            {
                SQLStuff.UpdateReplayGuideFlags();
            }
            WiRNSMain.deQueue();
        }

        /// <summary>
        /// Blacklists or "hides" shows, categories and channels for a unit.
        /// </summary>
        /// <param name="requestValues"></param>
        private static void CynerexHider(string requestValues)
        {
            // Defaults for keys missing from the request: with no "action" key the request is
            // treated as "Hide", and with no "id" key the id is the literal text "showID".
            string serialnumber = "";
            string type = "";
            string id = "showID";
            string action = "Hide";
            string categoryName = "";

            //parse the http values provided
            if (requestValues != null)
            {
                foreach (string token in requestValues.Split('&'))
                {
                    // Values are used as sent, with no URL decoding; a token such as "id=a=b"
                    // yields "a", the text up to the second '='. Unknown keys are ignored.
                    string[] parts = token.Split('=');

                    switch (parts[0])
                    {
                        case "serialnumber":
                            serialnumber = parts[1];
                            break;
                        case "type":
                            type = parts[1];
                            break;
                        case "id":
                            id = parts[1];
                            break;
                        case "action":
                            action = parts[1];
                            break;
                    }
                }

                //in this case we have to get a category NAME based on its categoryID. Do this first.
                WiRNSMain.waitForQueue(5);
                SQLiteConnection eGuideDB = WiRNSMain.OpenDatabase();
                SQLiteCommand sqlGuideCommand = eGuideDB.CreateCommand();
                try
                {
                    // Categories are matched in replayguide by name, so the name is looked up
                    // first; if no row matches, categoryName stays empty.
                    if (type == "categoryID")
                    {
                        sqlGuideCommand.CommandText = "SELECT categoryName from categories where serialnumber=@serialnumber AND categoryID=@id";
                        ResetParameters(sqlGuideCommand);
                        AddParameter(sqlGuideCommand, "@serialnumber", serialnumber);
                        AddParameter(sqlGuideCommand, "@id", id);
                        IDataReader reader = sqlGuideCommand.ExecuteReader();
                        if (reader.Read())
                        {
                            categoryName = reader.GetString(0);
                        }
                        reader.Close();
                    }

                    //if we already have the hide flag, that means the user is saying Unhide.
                    if (action == "Hide")
                    {
                        // The action value "Hide" removes the unit's entry, and any other action
                        // value inserts one.
                        sqlGuideCommand.CommandText = "DELETE FROM PoopliHider WHERE id=@id AND serialnumber=@serialnumber AND type=@type";
                    }
                    else
                    {
                        sqlGuideCommand.CommandText = "INSERT INTO PoopliHider VALUES (@serialnumber, @type, @id)";
                    }
                    ResetParameters(sqlGuideCommand);
                    AddParameter(sqlGuideCommand, "@serialnumber", serialnumber);
                    AddParameter(sqlGuideCommand, "@type", type);
                    AddParameter(sqlGuideCommand, "@id", id);
                    sqlGuideCommand.ExecuteNonQuery();

                    //Whether we inserted or deleted, set the proper values for the replayguide table.
                    ResetParameters(sqlGuideCommand);
                    AddParameter(sqlGuideCommand, "@serialnumber", serialnumber);
                    if (action == "Hide")
                    {
                        if (type == "showID")
                        {
                            sqlGuideCommand.CommandText = "UPDATE replayguide set hidden='false' where serialnumber=@serialnumber AND showid=@id";
                            AddParameter(sqlGuideCommand, "@id", id);
                        }
                        else if (type == "channelID")
                        {
                            sqlGuideCommand.CommandText = "UPDATE replayguide set hidden='false' where serialnumber=@serialnumber AND channelID=@id";
                            AddParameter(sqlGuideCommand, "@id", id);
                        }
                        else
                        {
                            // Any type other than showID or channelID, including "unit", lands
                            // here and clears hidden by category name.
                            sqlGuideCommand.CommandText = "UPDATE replayguide set hidden='false' where serialnumber=@serialnumber AND Category=@categoryName";
                            AddParameter(sqlGuideCommand, "@categoryName", categoryName);
                        }
                        sqlGuideCommand.ExecuteNonQuery();
                    }
                    else
                    {
                        if (type == "showID")
                        {
                            sqlGuideCommand.CommandText = "UPDATE replayguide set hidden='true' where serialnumber=@serialnumber AND showid=@id";
                            AddParameter(sqlGuideCommand, "@id", id);
                        }
                        else if (type == "channelID")
                        {
                            sqlGuideCommand.CommandText = "UPDATE replayguide set hidden='true' where serialnumber=@serialnumber AND channelID=@id";
                            AddParameter(sqlGuideCommand, "@id", id);
                        }
                        else if (type == "categoryID")
                        {
                            sqlGuideCommand.CommandText = "UPDATE replayguide set hidden='true' where serialnumber=@serialnumber AND Category=@categoryName";
                            AddParameter(sqlGuideCommand, "@categoryName", categoryName);
                        }
                        // For type "unit" this branch sets no UPDATE, so the statement is skipped;
                        // the PoopliHider insert above has still run.
                        if (type != "unit")
                        {
                            sqlGuideCommand.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception)
                {
                }

                eGuideDB.Close();
                // Runs even if the statements above threw, using the parsed serial number.
                WiRNSMain.WriteCynerexHider(serialnumber);
                WiRNSMain.deQueue();
            }
        } //end CynerexHider

        private static void ResetParameters(IDbCommand command)
        {
            // Removes every binding so the reused command starts empty before new parameters are
            // added.
            command.Parameters.Clear();
        }

        private static void AddParameter(IDbCommand command, string name, string value)
        {
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A null value is bound as an empty string, so a null id matches rows whose id is ''.
            parameter.Value = value ?? string.Empty;
            command.Parameters.Add(parameter);
        }
    } //end GuideServerPlugin
}
