/*
 * Probes each listed table with a query that returns no rows but names the service's columns, so a
 * missing table or column shows up as a query error. The passed connection is opened here and
 * closed again in every outcome.
 */
using System;
using System.Data.OleDb;

namespace SMSService
{
    /// <summary>
    /// Checks that the database holds every table and column that the service reads or writes.
    /// </summary>
    public static class ValidDatabase
    {
        /// <summary>
        /// Each row pairs a table name with its comma-separated column list, which is put into the
        /// SELECT exactly as written.
        /// </summary>
        private static readonly string[,] tables =
        {
            { "UserAccountsTbl", "ID, usName, usSurname, usEmail" },
            { "RecipientList", "ID, usName, usSurname, usPhoneNumber, usEmail, usDeliveryMethod, usDescription" },
            { "RecipientGroupRelations", "groupID, recipientID" },
            { "GroupSMSList", "ID, egTimestamp, egSMSText, recGroupID, smsSent, userID" },
            { "GroupSMSStates", "ID, recordID, usPhoneNumber, smsState, smsTimestamp, smsMsgRef, smsDeliveryMethod, smsDeliveryTimestamp, smsDeliveryStatus" },
            { "SimpleSMSList", "ID, usSenderPhone, usSMSText, usComputerName, usTimeStamp, usRecipientEmail, usDeliveryMethod, smsSent, userID" },
            { "SimpleSMSStates", "ID, recordID, usComputerName, smsState, smsTimestamp, smsMsgRef, smsDeliveryMethod, smsDeliveryTimestamp, smsDeliveryStatus" },
            { "ReceivedSMSList", "ID, recSenderPhoneNumber, recSendTimeStamp, recSMSText, smsDeliveryMethod" }
        };

        /// <summary>
        /// True when every table answers a query of its columns; a missing table or column, or a
        /// connection that can't open, is logged and gives false.
        /// </summary>
        public static bool Validate(OleDbConnection connection)
        {
            // Stays null until the first table is tried, so the catch can tell a failed Open from
            // a failed table.
            string table = null;
            try
            {
                connection.Open();
                for (int i = 0; i < tables.GetLength(0); i++)
                {
                    table = tables[i, 0];
                    OleDbCommand command = connection.CreateCommand();
                    // WHERE 1 = 0 returns no rows but still makes the provider resolve every named
                    // column. For GroupSMSList this runs "SELECT ID, egTimestamp, egSMSText,
                    // recGroupID, smsSent, userID FROM GroupSMSList WHERE 1 = 0".
                    command.CommandText = String.Format("SELECT {1} FROM {0} WHERE 1 = 0", table, tables[i, 1]);
                    // The reader is closed before the next command runs on the same connection.
                    command.ExecuteReader().Close();
                }
                LogFile.AddLog("ValidDatabase", "Validate", SMSService.Properties.Resources.log_msg_text_32, LogEvents.normal);
                return true;
            }
            catch (Exception ex)
            {
                // A null table means Open itself failed; otherwise the message names the table
                // whose query failed.
                string text = (table == null) ? String.Format(SMSService.Properties.Resources.log_msg_text_30, ex.Message)
                                              : String.Format(SMSService.Properties.Resources.log_msg_text_31, table, ex.Message);
                LogFile.AddLog("ValidDatabase", "Validate", text, LogEvents.error);
                return false;
            }
            finally
            {
                // Runs after success, after a failed table and after a failed Open alike.
                connection.Close();
            }
        }
    }
}
