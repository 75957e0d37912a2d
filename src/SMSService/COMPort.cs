using System.IO.Ports;

namespace SMSService
{
    /// <summary>
    /// The serial port settings from the ini file. Stop bits and parity keep the ini's numbers:
    /// StopBits 0/1/2 are one/one and a half/two stop bits, Parity 0-4 none/odd/even/mark/space.
    /// </summary>
    public class COMPort
    {
        private static readonly StopBits[] stopBitsByNumber = { StopBits.One, StopBits.OnePointFive, StopBits.Two };
        private int stopBits;
        private int parity;

        public string PortName { get; set; }

        public int BaudRate { get; set; }

        public int DataBits { get; set; }

        public void SetStopBits(int number)
        {
            stopBits = number;
        }

        public void SetParity(int number)
        {
            parity = number;
        }

        public StopBits GetStopBits()
        {
            return stopBitsByNumber[stopBits];
        }

        public Parity GetParity()
        {
            return (Parity)parity;
        }
    }
}
