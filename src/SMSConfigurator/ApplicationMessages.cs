/*
 * Groups the application's error codes into nested enums. ErrorCodes names the top-level category,
 * and the other enums give the detail within a category or a single operation.
 */
using System;
using System.Windows;

namespace SMSConfigurator
{
  #region ApplicationMessages

  internal static class ApplicationMessages
  {
    #region ApplicationMessages enums

    public enum ErrorCodes
    {
      /// <summary>
      /// The explicit start makes the following members consecutive, so GSMModemError is 0xa001 and
      /// ApplicationError is 0xa002; every other enum here counts from zero.
      /// </summary>
      SerialPortError = 0xa000,
      GSMModemError,
      ApplicationError
    }

    public enum SerialPortError
    {
      OpenSerialPort,
      WriteToSerialPort,
      ReadFromSerialPort,
      ClosePort,
      UnspecifiedError
    }
    /// <summary>
    /// These enums give the detail for individual serial port operations, with members named after
    /// exception types.
    /// </summary>
    public enum OpenSerialPortError
    {
      InvalidOperationException,
      ArgumentOutOfRangeException,
      ArgumentException,
      IOException,
      UnauthorizedAccessException
    }
    public enum WriteToSerialPortError
    {
      ArgumentNullException,
      InvalidOperationException,
      TimeoutException
    }
    public enum ReadFromSerialPortError
    {
      InvalidOperationException,
      TimeoutException
    }
    public enum GSMModemError
    {
      NoModemAvailable,
      InitModemError,
      PINCodeError,
      ServiceCenterAddressError,
      SendSMSError,
      UnspecifiedError
    }
    public enum ApplicationError
    {
      ProtectionError,
      DatabasePathError,
      DatabaseNameError,
      PINCodeError,
      ServiceCenterAddressError,
      UnspecifiedError
    }
    #endregion ApplicationMessages enums
  }
  #endregion ApplicationMessages
}
