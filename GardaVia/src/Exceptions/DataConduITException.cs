/*
 * Exception whose message can come from a WMI ManagementException's error details; the Message
 * property prefers that stored description and otherwise falls back to the normal Exception
 * message.
 */
using System;
using Management = System.Management;

namespace GardaVia.Exceptions
{
  public class DataConduITException : Exception
  {
    public DataConduITException()
    {
    }

    public DataConduITException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Reads the Description property of the error object, which is disposed by the using block; if
    /// Description is not a string, the given ManagementException is thrown again from this
    /// constructor.
    /// </summary>
    public DataConduITException(Management.ManagementException ex)
    {
      using (Management.ManagementBaseObject details = ex.ErrorInformation)
      {
        if (details["Description"] is string description)
        {
          _message = description;
        }
        else
        {
          throw ex;
        }
      }
    }

    #region Message override

    private string _message;

    public override string Message
    {
      get
      {
        // Returns the stored text only when it has non-whitespace characters.
        if (!string.IsNullOrWhiteSpace(_message))
        {
          return _message;
        }
        return base.Message;
      }
    }

    #endregion
    
    #region Other boiler c'tor's

    protected DataConduITException(System.Runtime.Serialization.SerializationInfo info, 
        System.Runtime.Serialization.StreamingContext context)
      : base(info, context)
    {
    }

    public DataConduITException(string message)
      : base(message)
    {
    }

    #endregion

  }
}
