/*
 * Declares an exception type for authentication failures. Its three constructors pass the message
 * and inner exception straight to Exception.
 */
using System;

namespace Web.Common
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException()
        {
        }

        public AuthenticationException(string message) : base(message)
        {
        }

        public AuthenticationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
