/*
 * An exception that carries only a message and adds nothing to Exception.
 */
using System;

namespace GardaVia.PacsCmn.GatewayAuthentication.Exceptions
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message)
            : base(message)
        {
        }
    }
}
