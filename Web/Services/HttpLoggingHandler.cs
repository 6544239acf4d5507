using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Web.Services
{
    /// <summary>
    /// Logs every request with its status and duration at Trace level.
    /// </summary>
    public class HttpLoggingHandler : DelegatingHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public HttpLoggingHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            var response = await base.SendAsync(request, cancellationToken);
            Log.Trace("{0} {1}: {2} in {3} ms", request.Method, request.RequestUri, (int)response.StatusCode, stopwatch.ElapsedMilliseconds);
            return response;
        }
    }
}
