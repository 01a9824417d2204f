/*
 * Exception that wraps a failure's cause along with a message.
 */
using System;

namespace GardaVia.Exceptions
{
  public class TransientFailureException : Exception
  {
    public TransientFailureException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
