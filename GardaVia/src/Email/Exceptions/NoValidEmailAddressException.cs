/*
 * Fixed-message exception for mail with no valid To, CC or BCC address.
 */
using System;

namespace GardaVia.Email.Exceptions
{
    public class NoValidEmailAddressException : Exception
    {
        public NoValidEmailAddressException()
            : base("No valid To, CC or BCC email address")
        {
        }
    }
}
