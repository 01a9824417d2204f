using System;

namespace GardaVia.PacsCmn.Exceptions
{
    /// <summary>
    /// Base of the errors an access-control system reports.
    /// </summary>
    public class PacsException : Exception
    {
        public PacsException()
        {
        }

        public PacsException(string message)
            : base(message)
        {
        }

        public PacsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
