/*
 * Catches exceptions thrown by later pipeline stages for requests under /api and turns them into
 * JSON error responses. Invoke wraps the call to the next delegate only when the path starts with
 * the /api segment, and other requests pass through untouched. A ServiceException keeps its own
 * status and error code, while any other exception becomes a 500. WriteExceptionAsync sets the
 * content type and status, echoes the request's X-Request-Id header when one was sent, and writes
 * the serialized error body.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Messages;
using Jalrivan.Entities.ServerApi;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using NLog;

namespace Jalrivan.Service.Common
{
    public class ApiErrorHandlingMiddleware
    {
        private readonly RequestDelegate next;
        private readonly PathString apiPath = new PathString("/api");

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public ApiErrorHandlingMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            // StartsWithSegments compares whole segments and ignores case, so "/API/items" and
            // "/api" match but "/apix" does not.
            if (context.Request.Path.StartsWithSegments(this.apiPath, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    await this.next(context);
                }
                catch (ServiceException ex)
                {
                    Log.Warn(ex, "API ServiceException");
                    await WriteExceptionAsync(context, ex);
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "API exception");
                    // Any exception that is not a ServiceException becomes a 500 with error code
                    // "Internal" and a generic message (the original is logged above and kept as the
                    // inner exception, but its text is not sent to the client).
                    ServiceException dtoException = new ServiceException(
                        System.Net.HttpStatusCode.InternalServerError,
                        "Internal",
                        "Internal error",
                        ex);

                    await WriteExceptionAsync(context, dtoException);
                }
            }
            else
            {
                await this.next(context);
            }
        }

        private static async Task WriteExceptionAsync(HttpContext context, ServiceException exception)
        {
            var response = context.Response;
            response.ContentType = "application/json";
            // Status and content type are set before the body is written, because headers can only
            // change before the response starts.
            response.StatusCode = (int)exception.HttpStatusCode;

            ErrorResponse errorResponse = new ErrorResponse
            {
                Error = new ErrorDetails { Code = exception.ErrorCode, Message = exception.Message }
            };

            // FirstOrDefault gives null when the header is absent, so the header is echoed only if
            // the client sent it. If it holds several values, only the first is returned.
            string requestId = context.Request.Headers["X-Request-Id"].FirstOrDefault();
            if (requestId != null)
            {
                context.Response.Headers.Add("X-Request-Id", requestId);
            }

            await response.WriteAsync(
                JsonConvert.SerializeObject(errorResponse, JsonSerializerUtils.DefaultApiSettings)).ConfigureAwait(false);
        }
    }
}
