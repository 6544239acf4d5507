/*
 * Declares an exception type for connection failures, whose constructors hand the message and
 * inner exception to Exception.
 */
using System;

namespace Web.Common
{
    public class ConnectionException : Exception
    {
        public ConnectionException()
        {
        }

        public ConnectionException(string message) : base(message)
        {
        }

        public ConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
