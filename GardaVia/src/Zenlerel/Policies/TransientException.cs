/*
 * Declares an exception type that wraps an inner exception with its own message.
 */
using System;

namespace Zenlerel.Policies {
    public class TransientException : Exception {
        public TransientException(string message, Exception innerException) 
            : base(message, innerException) { }
    }
}
