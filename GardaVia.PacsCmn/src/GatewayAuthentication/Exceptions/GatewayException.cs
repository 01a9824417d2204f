/*
 * An exception that carries only a message, with no further data or behaviour.
 */
using System;

namespace GardaVia.PacsCmn.GatewayAuthentication.Exceptions
{
    public class GatewayException : Exception
    {
        public GatewayException(string message)
            : base(message)
        {
        }
    }
}
