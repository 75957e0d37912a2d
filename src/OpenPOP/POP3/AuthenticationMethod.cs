/*
 * Lists the POP3 login methods, with TRYBOTH as a third choice.
 */
namespace OpenPOP.POP3
{
  public enum AuthenticationMethod
  {
    USERPASS,
    APOP,
    TRYBOTH
  }
}
