// Stand-in for ProSrvLib, the COM client of the licence-protection server. That server is not
// here, so this stand-in always refuses: it can be created, and every Ping() throws.
using System;

namespace ProSrvLib
{
    public class ProtectionClass
    {
        public void Ping()
        {
            throw new InvalidOperationException("The licence-protection server is not available.");
        }
    }
}
