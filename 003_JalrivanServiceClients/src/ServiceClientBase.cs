using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Newtonsoft.Json;

namespace Jalrivan.Service.Clients
{
    public class PrepareRequestEventArgs : EventArgs
    {
        public HttpClient HttpClient { get; init; }

        public HttpRequestMessage Request { get; init; }

        public string Url { get; init; }

        public CancellationToken CancellationToken { get; init; }
    }

    public class ProcessResponseEventArgs : EventArgs
    {
        public HttpClient HttpClient { get; init; }

        public HttpResponseMessage Response { get; init; }

        public CancellationToken CancellationToken { get; init; }
    }

    public abstract class ServiceClientBase : IServiceClient
    {
        public event EventHandler<PrepareRequestEventArgs> PrepareRequest;
        public event EventHandler<ProcessResponseEventArgs> ProcessResponse;

        /// <summary>
        /// Writes the defaults onto the caller's settings object instead of returning a new one.
        /// </summary>
        public void UpdateJsonSerializerSettings(JsonSerializerSettings settings)
        {
            JsonSerializerUtils.ApplyDefaultSettings(settings);
        }

        protected async Task PrepareRequestAsync(HttpClient client, HttpRequestMessage request, StringBuilder urlBuilder, CancellationToken cancellationToken)
        {
        }

        protected async Task PrepareRequestAsync(HttpClient client, HttpRequestMessage request, string url, CancellationToken cancellationToken)
        {
            // Handlers run synchronously before this method returns, so any change they make to
            // the request is in place when the caller sends it. With no subscribers nothing
            // happens, and an exception from a handler propagates to the caller.
            this.PrepareRequest?.Invoke(this, new PrepareRequestEventArgs
            {
                HttpClient = client,
                Request = request,
                Url = url,
                CancellationToken = cancellationToken,
            });
        }

        /// <summary>
        /// The response is passed as is, so a handler that reads or disposes its content affects
        /// what the caller sees afterwards.
        /// </summary>
        protected async Task ProcessResponseAsync(HttpClient client, HttpResponseMessage response, CancellationToken cancellationToken)
        {
            this.ProcessResponse?.Invoke(this, new ProcessResponseEventArgs
            {
                HttpClient = client,
                Response = response,
                CancellationToken = cancellationToken,
            });
        }
    }
}
