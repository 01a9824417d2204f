/*
 * Exception for a failed login, built from a message and an optional inner exception.
 */
using System;

namespace GardaVia.Exceptions
{
  public class LoginFailedException : Exception
  {
    /// <summary>
    /// innerException defaults to null, so a message alone is enough.
    /// </summary>
    public LoginFailedException(string message, Exception innerException = null) : base(message, innerException)
    {
    }
    
    #region Message override

    private string _message;

    public override string Message
    {
      get
      {
        if (!string.IsNullOrWhiteSpace(_message))
        {
          return _message;
        }
        return base.Message;
      }
    }

    #endregion

  }
}
