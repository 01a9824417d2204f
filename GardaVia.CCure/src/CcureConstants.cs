/*
 * Shared values: a personnel ID for unassigned credentials, which can be changed at runtime, and a
 * minimum version.
 */
using System;

namespace GardaVia.CCure
{
    public static class CcureConstants
    {
        public static int UnassignedCredentialPersonnelID = 1000;
        public static readonly Version minKeepAliveWebServiceVersion = new Version(5, 0, 4056, 4056);
    }
}
