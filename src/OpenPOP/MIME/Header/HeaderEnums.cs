/*
 * Enumerates MIME transfer encodings and message importance levels, where higher importance has
 * larger values.
 */
namespace OpenPOP.MIME.Header
{
  public enum ContentTransferEncoding
  {
    SevenBit,
    EightBit,
    QuotedPrintable,
    Base64,
    Binary
  }

  public enum MessageImportance
  {
    High = 5,
    Normal = 3,
    Low = 1
  }
}
