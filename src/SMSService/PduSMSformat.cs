using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SMSService
{
    /// <summary>
    /// Converts between text and the PDU hex string of 3GPP TS 23.040 that the modem takes and gives
    /// in PDU mode: an SMS-SUBMIT to send, an SMS-DELIVER or SMS-STATUS-REPORT read. Timestamps
    /// are the database's text, yyyy-MM-dd HH:mm:ss.
    /// </summary>
    public class PduSMSformat
    {
        /// <summary>
        /// The GSM 7-bit default alphabet (TS 23.038), indexed by septet; 0x1B escapes to the
        /// extension characters below.
        /// </summary>
        private const string defaultAlphabet =
            "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\x1bÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
            "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        private const string extensionCharacters = "^{}\\[~]|€";
        private static readonly byte[] extensionSeptets = { 0x14, 0x28, 0x29, 0x2F, 0x3C, 0x3D, 0x3E, 0x40, 0x65 };

        public string SenderNumber { get; set; }

        public string SMSText { get; set; }

        public string SMSTextInPDUFormat { get; set; }

        public string ServiceCenterAddress { get; private set; }

        public string ServiceTimeStamp { get; private set; }

        public string DeliverServiceTimeStamp { get; private set; }

        public int MessageReferenceNumber { get; private set; }

        public int SMSStatusReport { get; private set; }

        public string SMSStatusReportDescription { get; private set; }

        /// <summary>
        /// Makes an SMS-SUBMIT of SMSText to SenderNumber: the SIM's SMS centre, a status report
        /// requested, only the number's digits (a leading + makes it international), the 7-bit
        /// default alphabet or UCS2 when the text holds a character outside it. Returns the TPDU
        /// length in octets, which AT+CMGS takes.
        /// </summary>
        public int ConvertToPDUFormat()
        {
            string digits = new string(SenderNumber.Where(char.IsDigit).ToArray());
            List<byte> septets = ToSeptets(SMSText);
            StringBuilder pdu = new StringBuilder("00");
            // SMS-SUBMIT, status report requested, message reference given by the modem
            pdu.Append("2100");
            pdu.AppendFormat("{0:X2}{1}{2}", digits.Length, SenderNumber.TrimStart().StartsWith("+") ? "91" : "81", ToSemiOctets(digits));
            // protocol identifier, data coding scheme, user data length, user data
            if (septets != null)
            {
                pdu.AppendFormat("0000{0:X2}{1}", septets.Count, ToHex(Pack(septets)));
            }
            else
            {
                byte[] ucs2 = Encoding.BigEndianUnicode.GetBytes(SMSText);
                pdu.AppendFormat("0008{0:X2}{1}", ucs2.Length, ToHex(ucs2));
            }
            SMSTextInPDUFormat = pdu.ToString();
            return SMSTextInPDUFormat.Length / 2 - 1;
        }

        /// <summary>
        /// Decodes SMSTextInPDUFormat, an SMS-DELIVER or an SMS-STATUS-REPORT. Returns the TP-MTI and
        /// TP-MMS bits of the first TPDU octet, so a status report gives 2 or 6.
        /// </summary>
        public int ConvertToTextFormat()
        {
            byte[] pdu = Enumerable.Range(0, SMSTextInPDUFormat.Length / 2).Select(i => Convert.ToByte(SMSTextInPDUFormat.Substring(i * 2, 2), 16)).ToArray();
            int position = pdu[0] + 1;
            ServiceCenterAddress = (pdu[0] > 0) ? ReadNumber(pdu, 2, pdu[1], (pdu[0] - 1) * 2) : string.Empty;
            int firstOctet = pdu[position++];

            if ((firstOctet & 0x03) == 0x02)
            {
                MessageReferenceNumber = pdu[position++];
                SenderNumber = ReadAddress(pdu, ref position);
                ServiceTimeStamp = ReadTimeStamp(pdu, position);
                DeliverServiceTimeStamp = ReadTimeStamp(pdu, position + 7);
                SMSStatusReport = pdu[position + 14];
                SMSStatusReportDescription = SMSService.Properties.Resources.ResourceManager.GetString("status_report_" + SMSStatusReport.ToString("X2"))
                                             ?? SMSService.Properties.Resources.status_report_unknown;
            }
            else
            {
                SenderNumber = ReadAddress(pdu, ref position);
                int dataCoding = pdu[position + 1];
                ServiceTimeStamp = ReadTimeStamp(pdu, position + 2);
                position += 9;
                int length = pdu[position++];
                int header = ((firstOctet & 0x40) != 0) ? pdu[position] + 1 : 0;
                switch (Alphabet(dataCoding))
                {
                    case 1:
                        SMSText = Encoding.GetEncoding(28591).GetString(pdu, position + header, length - header);
                        break;
                    case 2:
                        SMSText = Encoding.BigEndianUnicode.GetString(pdu, position + header, length - header);
                        break;
                    default:
                        SMSText = Unpack(pdu, position, (header * 8 + 6) / 7, length);
                        break;
                }
            }
            return firstOctet & 0x07;
        }

        /// <summary>
        /// 0 for the 7-bit default alphabet, 1 for 8-bit data, 2 for UCS2 (TS 23.038).
        /// </summary>
        private static int Alphabet(int dataCoding)
        {
            if ((dataCoding & 0x80) == 0)
            {
                return (dataCoding >> 2) & 0x03;
            }
            if ((dataCoding & 0xF0) == 0xF0)
            {
                return (dataCoding >> 2) & 0x01;
            }
            return ((dataCoding & 0xF0) == 0xE0) ? 2 : 0;
        }

        private static List<byte> ToSeptets(string text)
        {
            List<byte> septets = new List<byte>();
            foreach (char c in text)
            {
                int index = (c == '\x1b') ? -1 : defaultAlphabet.IndexOf(c);
                int extension = extensionCharacters.IndexOf(c);
                if (index >= 0)
                {
                    septets.Add((byte)index);
                }
                else if (extension >= 0)
                {
                    septets.Add(0x1B);
                    septets.Add(extensionSeptets[extension]);
                }
                else
                {
                    return null;
                }
            }
            return septets;
        }

        private static byte[] Pack(List<byte> septets)
        {
            byte[] octets = new byte[(septets.Count * 7 + 7) / 8];
            for (int i = 0; i < septets.Count; i++)
            {
                int bit = i * 7;
                octets[bit / 8] |= (byte)(septets[i] << (bit % 8));
                if (bit % 8 > 1)
                {
                    octets[bit / 8 + 1] |= (byte)(septets[i] >> (8 - bit % 8));
                }
            }
            return octets;
        }

        /// <summary>
        /// Decodes the septets first..count-1 of the 7-bit data starting at octet start.
        /// </summary>
        private static string Unpack(byte[] octets, int start, int first, int count)
        {
            StringBuilder text = new StringBuilder();
            bool escape = false;
            for (int i = first; i < count; i++)
            {
                int bit = i * 7;
                int septet = octets[start + bit / 8] >> (bit % 8);
                if (bit % 8 > 1)
                {
                    septet |= octets[start + bit / 8 + 1] << (8 - bit % 8);
                }
                septet &= 0x7F;
                int extension = Array.IndexOf(extensionSeptets, (byte)septet);
                if (escape)
                {
                    text.Append((extension >= 0) ? extensionCharacters[extension] : defaultAlphabet[septet]);
                }
                else if (septet != 0x1B)
                {
                    text.Append(defaultAlphabet[septet]);
                }
                escape = !escape && septet == 0x1B;
            }
            return text.ToString();
        }

        /// <summary>
        /// Reads an address field (length in digits, type, value) and moves past it.
        /// </summary>
        private static string ReadAddress(byte[] pdu, ref int position)
        {
            int digits = pdu[position];
            string number = ReadNumber(pdu, position + 2, pdu[position + 1], digits);
            position += 2 + (digits + 1) / 2;
            return number;
        }

        private static string ReadNumber(byte[] pdu, int start, int type, int digits)
        {
            if ((type & 0x70) == 0x50)
            {
                return Unpack(pdu, start, 0, digits * 4 / 7);
            }
            string number = FromSemiOctets(pdu, start, (digits + 1) / 2).Substring(0, digits).TrimEnd('F');
            return ((type & 0x70) == 0x10) ? "+" + number : number;
        }

        private static string ReadTimeStamp(byte[] pdu, int start)
        {
            string s = FromSemiOctets(pdu, start, 6);
            return String.Format("20{0}-{1}-{2} {3}:{4}:{5}", s.Substring(0, 2), s.Substring(2, 2), s.Substring(4, 2), s.Substring(6, 2), s.Substring(8, 2), s.Substring(10, 2));
        }

        private static string FromSemiOctets(byte[] pdu, int start, int octets)
        {
            StringBuilder s = new StringBuilder();
            for (int i = start; i < start + octets; i++)
            {
                s.AppendFormat("{0:X}{1:X}", pdu[i] & 0x0F, pdu[i] >> 4);
            }
            return s.ToString();
        }

        private static string ToSemiOctets(string digits)
        {
            StringBuilder s = new StringBuilder();
            string padded = (digits.Length % 2 == 0) ? digits : digits + "F";
            for (int i = 0; i < padded.Length; i += 2)
            {
                s.Append(padded[i + 1]).Append(padded[i]);
            }
            return s.ToString();
        }

        private static string ToHex(byte[] octets)
        {
            return BitConverter.ToString(octets).Replace("-", string.Empty);
        }
    }
}
