using System;
using System.Net;

namespace Jalrivan.Entities.ServerApi
{
    /// <summary>
    /// An error the service replies with: its HTTP status and error code.
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceException(string errorCode, string message)
            : this(HttpStatusCode.BadRequest, errorCode, message)
        {
        }

        public ServiceException(HttpStatusCode httpStatusCode, string errorCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            HttpStatusCode = httpStatusCode;
            ErrorCode = errorCode;
        }

        public HttpStatusCode HttpStatusCode { get; }
        public string ErrorCode { get; }
    }
}
