using GardaVia.PacsCmn.Exceptions;
using System;

namespace GardaVia.LnlOpenAccess.Exceptions
{
  /// <summary>
  /// Indicates that the object you are attempting to add already exists in the system
  /// </summary>
  public class PacsObjectAlreadyExistsException : PacsException
  {
    public PacsObjectAlreadyExistsException() { }
    public PacsObjectAlreadyExistsException(string message) : base(message) { }
    /// <summary>
    /// Keeps the underlying failure as InnerException so callers can still see its cause.
    /// </summary>
    public PacsObjectAlreadyExistsException(string message, Exception inner) : base(message, inner) { }
  }
}
