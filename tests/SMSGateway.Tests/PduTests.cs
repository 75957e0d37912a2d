/*
 * Checks PduSMSformat in both directions against fixed hex PDUs. It encodes SMS-SUBMIT messages in
 * 7-bit or UCS2, choosing the number type from the number, and decodes SMS-DELIVER messages and
 * status reports. Read asserts the type that ConvertToTextFormat returns: first octets 04 and 44
 * give 4, 06 gives 6 and 02 gives 2.
 */
using SMSService;
using Xunit;

namespace SMSGateway.Tests
{
    public class PduTests
    {
        private static PduSMSformat Read(string pdu, int type)
        {
            PduSMSformat sms = new PduSMSformat { SMSTextInPDUFormat = pdu };
            Assert.Equal(type, sms.ConvertToTextFormat());
            return sms;
        }

        [Fact]
        public void Submit_In7Bit_EncodesOnlyTheDigits_OfAnInternationalNumber()
        {
            PduSMSformat sms = new PduSMSformat { SenderNumber = "+46 708-251 358", SMSText = "hellohello" };
            // The returned length excludes the leading 00 service-centre octet: the expected hex
            // is 23 octets, so 22. The number's digits, 46708251358, number 11, hence 0B, and the
            // + gives type 91.
            Assert.Equal(22, sms.ConvertToPDUFormat());
            Assert.Equal("0021000B916407281553F800000AE8329BFD4697D9EC37", sms.SMSTextInPDUFormat);
        }

        [Fact]
        public void Submit_WithACharacterOutsideTheDefaultAlphabet_IsUcs2_AndANationalNumber()
        {
            PduSMSformat sms = new PduSMSformat { SenderNumber = "0905123456", SMSText = "deň [1]" };
            Assert.Equal(26, sms.ConvertToPDUFormat());
            // ň forces UCS2 (data coding 08) with 14 text octets, 0E, and a number without + gets
            // type 81. The second message keeps 7-bit because '[' is an escaped character taking
            // two septets, so '[1]' has length 05.
            Assert.Equal("0021000A81905021436500080E0064006501480020005B0031005D", sms.SMSTextInPDUFormat);

            sms = new PduSMSformat { SenderNumber = "123", SMSText = "[1]" };
            sms.ConvertToPDUFormat();
            Assert.EndsWith("0000051B5E6CE303", sms.SMSTextInPDUFormat);
        }

        [Fact]
        public void Deliver_In7Bit_GivesCentreSenderTimestampAndText()
        {
            PduSMSformat sms = Read("07911326040000F0040B911346610089F60000208062917314080CC8F71D14969741F977FD07", 4);
            Assert.Equal("+31624000000", sms.ServiceCenterAddress);
            Assert.Equal("+31641600986", sms.SenderNumber);
            Assert.Equal("2002-08-26 19:37:41", sms.ServiceTimeStamp);
            Assert.Equal("How are you?", sms.SMSText);
        }

        [Fact]
        public void Deliver_SkipsAUserDataHeader_In7BitAndUcs2()
        {
            // First octet 44 flags a user data header, which must not appear in the decoded text
            // in either coding.
            Assert.Equal("Part two", Read("00440C912491502143650000622110010203000F0500032A0201A061391D44BFBF01", 4).SMSText);
            Assert.Equal("deň", Read("00440A8190502143650008622110010203000C0500032A02010064006501 48".Replace(" ", ""), 4).SMSText);
        }

        [Fact]
        public void Deliver_In8Bit_FromAnAlphanumericSender()
        {
            // Address type D0 marks an alphanumeric sender, and data coding 04 makes the body
            // plain 8-bit bytes.
            PduSMSformat sms = Read("00040DD049B7F93D6D4E0100046221100102030003414243", 4);
            Assert.Equal("InfoSMS", sms.SenderNumber);
            Assert.Equal("ABC", sms.SMSText);
        }

        [Fact]
        public void StatusReport_GivesReferenceDischargeTimeAndStatusText()
        {
            PduSMSformat sms = Read("00062A0C91249150214365622110010203006221100102530000", 6);
            Assert.Equal(42, sms.MessageReferenceNumber);
            Assert.Equal("+421905123456", sms.SenderNumber);
            Assert.Equal("2026-12-01 10:20:35", sms.DeliverServiceTimeStamp);
            Assert.Equal(0, sms.SMSStatusReport);
            Assert.Equal("Short message received by the SME", sms.SMSStatusReportDescription);

            sms = Read("0002070C91249150214365622110010203006221100102030060", 2);
            // Status 0x60 has no known text, so the description falls back to the unknown one.
            Assert.Equal(0x60, sms.SMSStatusReport);
            Assert.Equal("Unknown delivery status", sms.SMSStatusReportDescription);
        }
    }
}
