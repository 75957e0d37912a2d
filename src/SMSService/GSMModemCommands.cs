/*
 * Builds each AT command as a plain string with no line ending, so callers must add the terminator
 * when sending. No method holds state, so commands can be built in any order and any number of
 * times.
 */
namespace SMSService
{
    /// <summary>
    /// The AT commands GSMModem sends (3GPP TS 27.007 and 27.005). SerialPort.WriteLine ends each.
    /// </summary>
    public static class GSMModemCommands
    {
        public static string ModemReset()
        {
            return "ATZ";
        }

        public static string Echo(bool on)
        {
            return on ? "ATE1" : "ATE0";
        }

        /// <summary>
        /// 1 gives numeric +CME/+CMS errors, which ShowLastError parses.
        /// </summary>
        public static string ReportMobileEquipementErrors(bool on)
        {
            return on ? "AT+CMEE=1" : "AT+CMEE=0";
        }

        public static string IsPINCodeNeeded()
        {
            // The trailing question mark makes this the read form: the modem reports whether it is
            // waiting for a PIN instead of being given one.
            return "AT+CPIN?";
        }

        public static string SetPINCode(string pin)
        {
            // The PIN is inserted between double quotes as given; for example, 1234 gives
            // AT+CPIN="1234".
            return string.Format("AT+CPIN=\"{0}\"", pin);
        }

        public static string IsServiceCenterAddressNeeded()
        {
            return "AT+CSCA?";
        }

        public static string SetServiceCenterAddress(string address)
        {
            // The address is quoted as given, so a leading + reaches the modem; +4912345 gives
            // AT+CSCA="+4912345".
            return string.Format("AT+CSCA=\"{0}\"", address);
        }

        /// <summary>
        /// "0" is PDU mode, "1" text mode.
        /// </summary>
        public static string PreferredMessageFormat(string format)
        {
            // The format goes in unquoted; "0" gives AT+CMGF=0.
            return "AT+CMGF=" + format;
        }

        public static string IsModemAvailable()
        {
            return "AT";
        }

        public static string ModemManufacturerIdentification()
        {
            return "AT+CGMI";
        }

        public static string ModemModelIdentification()
        {
            return "AT+CGMM";
        }

        public static string ModemIntensitySignal()
        {
            return "AT+CSQ";
        }

        public static string ReadSMS(int index)
        {
            // The index is the modem's storage slot; 3 gives AT+CMGR=3.
            return "AT+CMGR=" + index;
        }

        public static string DeleteSMS(int index)
        {
            return "AT+CMGD=" + index;
        }

        /// <summary>
        /// Lists every stored message (4 = all in PDU mode).
        /// </summary>
        public static string SMSIndex()
        {
            return "AT+CMGL=4";
        }
    }
}
