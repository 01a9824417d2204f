using GardaVia.PacsCmn.Exceptions;
using System;

namespace GardaVia.LnlOpenAccess.Exceptions
{
  /// <summary>
  /// Indicates that the object you are attempting to update, delete, or move does not exist in the system
  /// </summary>
  public class PacsObjectDoesNotExistException : PacsException
  {
    /// <summary>
    /// Derives from PacsException, so a catch for this type must come before one for PacsException.
    /// </summary>
    public PacsObjectDoesNotExistException() { }
    public PacsObjectDoesNotExistException(string message) : base(message) { }
    public PacsObjectDoesNotExistException(string message, Exception inner) : base(message, inner) { }
  }
}
