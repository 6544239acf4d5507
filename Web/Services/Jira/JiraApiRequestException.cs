using System;
using System.Net;

namespace Web.Services.Jira
{
    /// <summary>
    /// A Jira request that failed, or whose answer could not be read. StatusCode is the response's
    /// status, so it can be a success status when the body was empty or malformed.
    /// </summary>
    public class JiraApiRequestException : Exception
    {
        public JiraApiRequestException(HttpStatusCode statusCode, string message, string content)
            : base(message)
        {
            this.StatusCode = statusCode;
            this.Content = content;
        }

        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// The response body as received.
        /// </summary>
        public string Content { get; }
    }
}
