/*
 * Declares an exception type for an unsupported API, with the three usual constructors forwarding
 * to Exception.
 */
using System;

namespace Web.Common
{
    public class UnsupportedApiException : Exception
    {
        public UnsupportedApiException()
        {
        }

        public UnsupportedApiException(string message) : base(message)
        {
        }

        public UnsupportedApiException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
