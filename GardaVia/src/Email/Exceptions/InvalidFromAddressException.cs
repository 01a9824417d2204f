/*
 * Exception whose message names the rejected From address passed to it.
 */
using System;

namespace GardaVia.Email.Exceptions
{
    public class InvalidFromAddressException : Exception
    {
        public InvalidFromAddressException(string fromAddress)
            : base("Invalid From email address: " + fromAddress)
        {
        }
    }
}
