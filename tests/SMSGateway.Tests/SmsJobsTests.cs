using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SMSGateway.Tests
{
    public class StartedService : IDisposable
    {
        public readonly TestHost Host;

        public StartedService() : this(new TestHost())
        {
        }

        protected StartedService(TestHost host)
        {
            Host = host;
            // A host that fails to start fails the fixture and, with it, every test of the class.
            Assert.True(Host.Start());
        }

        public virtual void Dispose()
        {
            Host.Dispose();
        }
    }

    /// <summary>
    /// The SMS jobs, run as the loop runs them, through the database and the modem stand-in.
    /// </summary>
    public class SmsJobsTests : IClassFixture<StartedService>
    {
        private readonly TestHost host;

        public SmsJobsTests(StartedService service)
        {
            host = service.Host;
        }

        private string SentReference(string number, string text)
        {
            // A sent line holds reference, number and text, tab separated; Single fails on none or
            // on duplicates, and the first field is returned for comparison with smsMsgRef.
            string line = host.Sent().Single(l => l.EndsWith("\t" + number + "\t" + text));
            return line.Split('\t')[0];
        }

        private static string Stamp(int daysAgo)
        {
            return DateTime.Now.AddDays(-daysAgo).ToString("yyyy-MM-dd HH:mm:ss");
        }

        [Fact]
        public void SendGroupSMS_SendsToEachRecipientOfTheGroup_AndRecordsTheirStates()
        {
            // Cid has no number, so his send is expected to fail; Bob is in both groups 5 and 6.
            host.Scalar("INSERT INTO RecipientList (ID, usName, usPhoneNumber, usDeliveryMethod) VALUES (11, 'Ann', '+421 905 111 111', '1'), (12, 'Bob', '(0905) 222-222', '1'), (13, 'Cid', '', '1')");
            host.Scalar("INSERT INTO RecipientGroupRelations (groupID, recipientID) VALUES (5, 11), (5, 12), (5, 13), (6, 12)");
            // Record 102 names group 99, but its text starts with '6;', which selects group 6 and
            // is removed from the text. Record 100's text also holds a semicolon, but it does not
            // start with a number, so it goes to group 6 unchanged.
            host.Scalar("INSERT INTO GroupSMSList (ID, egTimestamp, egSMSText, recGroupID) VALUES (100, ?, 'See you; bye', 6), (101, ?, 'Meeting at 9', 5), (102, ?, '6;Prefixed text', 99)", Stamp(0), Stamp(0), Stamp(0));

            host.Modem.SendGroup();

            // The number goes out with spaces and punctuation removed: '+421 905 111 111' becomes
            // +421905111111 and '(0905) 222-222' becomes 0905222222.
            Assert.Equal(SentReference("+421905111111", "Meeting at 9"), host.Scalar("SELECT smsMsgRef FROM GroupSMSStates WHERE recordID = 101 AND usPhoneNumber = '+421 905 111 111' AND smsState = 0"));
            Assert.Equal(SentReference("0905222222", "Meeting at 9"), host.Scalar("SELECT smsMsgRef FROM GroupSMSStates WHERE recordID = 101 AND usPhoneNumber = '0905) 222-222' AND smsState = 0"));
            // An empty number gives state 1 and reference -1, with no sent line.
            Assert.Equal("-1", host.Scalar("SELECT smsMsgRef FROM GroupSMSStates WHERE recordID = 101 AND usPhoneNumber = '' AND smsState = 1"));
            Assert.Equal(SentReference("0905222222", "Prefixed text"), host.Scalar("SELECT smsMsgRef FROM GroupSMSStates WHERE recordID = 102 AND smsState = 0"));
            Assert.Equal(SentReference("0905222222", "See you; bye"), host.Scalar("SELECT smsMsgRef FROM GroupSMSStates WHERE recordID = 100 AND smsState = 0"));
            // Each record is marked sent, including 101 with its failed recipient.
            Assert.Equal(3L, host.Scalar("SELECT COUNT(*) FROM GroupSMSList WHERE ID IN (100, 101, 102) AND smsSent = 1"));
        }

        [Fact]
        public void SendSingleSMS_SendsTheText_AndRecordsStateReferenceAndComputer()
        {
            host.Scalar("INSERT INTO SimpleSMSList (ID, usSenderPhone, usSMSText, usComputerName, usTimeStamp) VALUES (31, '+421905333333', 'Single hello', 'DESK-1', ?)", Stamp(0));

            host.Modem.SendCustom();

            // The state row carries the computer name taken from the list row.
            Assert.Equal(SentReference("+421905333333", "Single hello"), host.Scalar("SELECT smsMsgRef FROM SimpleSMSStates WHERE recordID = 31 AND smsState = 0 AND usComputerName = 'DESK-1'"));
            Assert.Equal(1L, host.Scalar("SELECT smsSent FROM SimpleSMSList WHERE ID = 31"));
        }

        [Fact]
        public void StopBeforeTheClaimedMessagesAreSent_LeavesThemForTheNextStart()
        {
            host.Scalar("INSERT INTO RecipientList (ID, usName, usPhoneNumber, usDeliveryMethod) VALUES (14, 'Ida', '+421905888888', '1')");
            host.Scalar("INSERT INTO RecipientGroupRelations (groupID, recipientID) VALUES (7, 14)");
            host.Scalar("INSERT INTO GroupSMSList (ID, egTimestamp, egSMSText, recGroupID) VALUES (103, ?, 'Group after restart', 7)", Stamp(0));
            host.Scalar("INSERT INTO SimpleSMSList (ID, usSenderPhone, usSMSText, usComputerName, usTimeStamp) VALUES (33, '+421905333555', 'Single after restart', 'DESK-1', ?)", Stamp(0));

            // After StopSMSServer, the send passes must claim nothing, so smsSent stays 0 on both
            // rows.
            host.Modem.StopSMSServer();
            host.Modem.SendGroup();
            host.Modem.SendCustom();
            // The claim is read before the restart but asserted after Start, so a failing
            // assertion still leaves the shared service running for the other tests.
            object claimed = host.Scalar("SELECT (SELECT smsSent FROM GroupSMSList WHERE ID = 103) + (SELECT smsSent FROM SimpleSMSList WHERE ID = 33)");

            Assert.True(host.Start());
            Assert.Equal(0L, claimed);
            host.Modem.SendGroup();
            host.Modem.SendCustom();
            Assert.Single(host.Sent(), l => l.EndsWith("\t+421905888888\tGroup after restart"));
            Assert.Single(host.Sent(), l => l.EndsWith("\t+421905333555\tSingle after restart"));
        }

        [Fact]
        public void ReceiveSMS_StoresEachIncomingMessage_AndDeletesItFromTheModem_OnlyOnceStored()
        {
            // With the table renamed away, storing fails, so the first pass must leave both
            // messages on the modem; once it is renamed back, the second pass stores them and only
            // then empties the modem.
            host.Scalar("ALTER TABLE ReceivedSMSList RENAME TO ReceivedSMSListAway");
            System.IO.File.WriteAllText(System.IO.Path.Combine(host.Folder, "incoming.pdu"),
                "0791249100210300040C9124915021436500006221100102030016C8329BFD0699E5EF36888E2E83DC65FAFD2D5F03\n" +
                "00040A819050214365000862211001020300120044006F0062007200FD0020006400650148\n");

            host.Modem.ReadReceived();
            Assert.True(host.Modem.HasStoredSMS());
            host.Scalar("ALTER TABLE ReceivedSMSListAway RENAME TO ReceivedSMSList");
            host.Modem.ReadReceived();

            Assert.Equal(1L, host.Scalar("SELECT COUNT(*) FROM ReceivedSMSList WHERE recSenderPhoneNumber = '+421905123456' AND recSendTimeStamp = '2026-12-01 10:20:30' AND recSMSText = 'Hello from the network'"));
            Assert.Equal(1L, host.Scalar("SELECT COUNT(*) FROM ReceivedSMSList WHERE recSenderPhoneNumber = '0905123456' AND recSMSText = ?", "Dobrý deň"));
            Assert.False(host.Modem.HasStoredSMS());
        }

        [Fact]
        public void ReceiveSMS_AStoredMessageThatCannotBeRead_EndsThePass()
        {
            // A separate host keeps the unreadable message away from the shared fixture's modem.
            using (TestHost other = new TestHost())
            {
                Assert.True(other.Start());
                System.IO.File.WriteAllText(System.IO.Path.Combine(other.Folder, "incoming.pdu"), "00\n");
                // Wait returns false if the pass is still running after 30 seconds, so a pass that
                // loops on the unreadable '00' fails the test.
                Assert.True(Task.Run(() => other.Modem.ReadReceived()).Wait(30000));
            }
        }

        [Fact]
        public void DeliveryReport_OfASentSMS_SetsDeliveryTimeAndStatusOnItsStateRow()
        {
            host.Scalar("INSERT INTO SimpleSMSList (ID, usSenderPhone, usSMSText, usComputerName, usTimeStamp) VALUES (32, '+421905333444', 'Report me', 'DESK-1', ?)", Stamp(0));
            // The read pass that follows is expected to find a delivery report for this send and
            // update record 32's state row.
            host.Modem.SendCustom();

            host.Modem.ReadReceived();

            // This is the description PduSMSformat gives for status 0.
            Assert.Equal("Short message received by the SME", host.Scalar("SELECT smsDeliveryStatus FROM SimpleSMSStates WHERE recordID = 32"));
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)host.Scalar("SELECT smsDeliveryTimestamp FROM SimpleSMSStates WHERE recordID = 32"));
        }

        [Fact]
        public void Purge_RemovesRowsOlderThanTheIntervals_OnlyWhenAutomaticallyRemoveIsOn()
        {
            // Each table gets one row 40 days old and one 20 days old, so a 30-day interval
            // removes exactly the older row.
            host.Scalar("INSERT INTO GroupSMSList (ID, egTimestamp, egSMSText, recGroupID, smsSent) VALUES (201, ?, 'old', 5, 1), (202, ?, 'new', 5, 1)", Stamp(40), Stamp(20));
            host.Scalar("INSERT INTO GroupSMSStates (recordID, smsTimestamp, smsMsgRef) VALUES (201, ?, '-1'), (202, ?, '-1')", Stamp(40), Stamp(20));
            host.Scalar("INSERT INTO SimpleSMSList (ID, usTimeStamp, usSMSText, smsSent) VALUES (301, ?, 'old', 1), (302, ?, 'new', 1)", Stamp(40), Stamp(20));
            host.Scalar("INSERT INTO SimpleSMSStates (recordID, smsTimestamp, smsMsgRef) VALUES (301, ?, '-1'), (302, ?, '-1')", Stamp(40), Stamp(20));
            host.Scalar("INSERT INTO ReceivedSMSList (recSendTimeStamp, recSMSText) VALUES (?, 'old received'), (?, 'new received')", Stamp(40), Stamp(20));
            // The five counts are joined as text with ||, one digit per table, giving '22222' when
            // nothing was removed; the IDs and the ' received' suffix keep other tests' rows out
            // of the counts.
            string rows = "SELECT (SELECT COUNT(*) FROM GroupSMSList WHERE ID IN (201, 202)) || (SELECT COUNT(*) FROM GroupSMSStates WHERE recordID IN (201, 202)) || " +
                          "(SELECT COUNT(*) FROM SimpleSMSList WHERE ID IN (301, 302)) || (SELECT COUNT(*) FROM SimpleSMSStates WHERE recordID IN (301, 302)) || " +
                          "(SELECT COUNT(*) FROM ReceivedSMSList WHERE recSMSText LIKE '% received')";

            host.Modem.RemoveOld();
            // The ini as given has AutomaticallyRemove=false, so nothing may be removed.
            Assert.Equal("22222", host.Scalar(rows));

            string ini = System.IO.File.ReadAllText(host.Ini);
            // Removal is switched on with 30-day intervals for sent and received SMS; the ini is
            // restored before the asserts, so a failure cannot leave it changed for other tests.
            host.WriteIni(ini, "AutomaticallyRemove=false", "AutomaticallyRemove=true\nIntervalSentSMS=30\nIntervalReceivedSMS=30");
            host.Modem.RemoveOld();
            host.WriteIni(ini);
            // The 40-day rows are gone from all five tables, and the 20-day rows remain.
            Assert.Equal("11111", host.Scalar(rows));
            Assert.Equal("new received", host.Scalar("SELECT recSMSText FROM ReceivedSMSList WHERE recSMSText LIKE '% received'"));
        }
    }
}
