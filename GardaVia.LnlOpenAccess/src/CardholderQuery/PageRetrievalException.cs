/*
 * Defines an exception type that carries a message and, optionally, the exception that caused it.
 */
using System;

namespace GardaVia.LnlOpenAccess.CardholderQuery
{
    public class PageRetrievalException : Exception
    {
        public PageRetrievalException(string message) : base(message)
        {
        }

        /// <summary>
        /// The causing exception stays reachable through InnerException.
        /// </summary>
        public PageRetrievalException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
