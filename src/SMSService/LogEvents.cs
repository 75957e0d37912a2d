/*
 * Bit flags for the log: logOn sets the top bit, always sets every bit, and logOff sets none.
 */
namespace SMSService
{
  public enum LogEvents : uint
  {
    logOff = 0, 
    logOn = 0x80000000,
    error = 0x00000001, 
    warning = 0x00000002, 
    normal = 0x00000004,        //bit_2
    sendSMS = 0x00000008,       //bit_3
    receiveSMS = 0x00000010,    //bit_4
    modemCommands = 0x00000020, //bit_5
    always = 0xffffffff
  };
}
