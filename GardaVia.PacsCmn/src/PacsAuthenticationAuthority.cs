/*
 * Identifies an authentication authority for PACS logins by id and name.
 */
using System.Security.Principal;

namespace GardaVia.PacsCmn
{
    public class PacsAuthenticationAuthority
    {
        public string AuthorityId { get; set; }
        public string AuthorityName { get; set; }
    }
}
