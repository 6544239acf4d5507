/*
 * Sends JSON requests to a service and turns the replies into typed results or ServiceException.
 * Every call goes through SendAsync: it joins BaseUrl with a relative path, serializes the body,
 * raises PrepareRequest, sends, raises ProcessResponse, then either throws from the error body or
 * deserializes the reply. Request serialization, error parsing and reply deserialization all share
 * one lazily built JsonSettings instance. Derived clients build paths with WithQuery and call the
 * generic SendAsync.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Messages;
using Jalrivan.Entities.ServerApi;
using Newtonsoft.Json;

namespace Jalrivan.Service.Clients
{
    /// <summary>
    /// The Request given to handlers is the same object later passed to HttpClient.SendAsync, so
    /// headers or content set here go out with the request.
    /// </summary>
    public class PrepareRequestEventArgs : EventArgs
    {
        public HttpClient HttpClient { get; init; }

        public HttpRequestMessage Request { get; init; }

        public string Url { get; init; }

        public CancellationToken CancellationToken { get; init; }
    }

    /// <summary>
    /// Handlers get the response before its content is read and before the status check, so they
    /// also see failed replies.
    /// </summary>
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
        /// Stays null until JsonSettings is first read.
        /// </summary>
        private JsonSerializerSettings jsonSettings;

        /// <summary>
        /// baseUrl is the service's root address; request urls are relative to it (api/...).
        /// </summary>
        protected ServiceClientBase(string baseUrl, HttpClient httpClient)
        {
            BaseUrl = baseUrl;
            HttpClient = httpClient;
        }

        protected string BaseUrl { get; }

        protected HttpClient HttpClient { get; }

        /// <summary>
        /// Built on first use, so JsonSerializerUtils only has to be initialized by the first request.
        /// </summary>
        protected JsonSerializerSettings JsonSettings
        {
            get
            {
                if (jsonSettings == null)
                {
                    var settings = new JsonSerializerSettings();
                    // The local object is fully configured before it is stored, so the cached
                    // field only ever holds applied defaults.
                    UpdateJsonSerializerSettings(settings);
                    jsonSettings = settings;
                }

                return jsonSettings;
            }
        }

        public void UpdateJsonSerializerSettings(JsonSerializerSettings settings)
        {
            JsonSerializerUtils.ApplyDefaultSettings(settings);
        }

        protected async Task PrepareRequestAsync(HttpClient client, HttpRequestMessage request, StringBuilder urlBuilder, CancellationToken cancellationToken)
        {
        }

        protected async Task PrepareRequestAsync(HttpClient client, HttpRequestMessage request, string url, CancellationToken cancellationToken)
        {
            // Handlers run synchronously in subscription order; an exception thrown by one leaves
            // SendAsync before anything is sent.
            this.PrepareRequest?.Invoke(this, new PrepareRequestEventArgs
            {
                HttpClient = client,
                Request = request,
                Url = url,
                CancellationToken = cancellationToken,
            });
        }

        protected async Task ProcessResponseAsync(HttpClient client, HttpResponseMessage response, CancellationToken cancellationToken)
        {
            this.ProcessResponse?.Invoke(this, new ProcessResponseEventArgs
            {
                HttpClient = client,
                Response = response,
                CancellationToken = cancellationToken,
            });
        }

        /// <summary>
        /// Appends the parameters that have a value, URL-escaped, as a query string.
        /// </summary>
        protected static string WithQuery(string url, params (string Name, object Value)[] parameters)
        {
            // Example: WithQuery("api/items", ("page", 2), ("q", "a b"), ("tag", null)) gives
            // "api/items?page=2&q=a%20b". Names are not escaped, and invariant culture keeps 1.5
            // as "1.5". If every value is null the result ends in a bare "?".
            var query = parameters.Where(p => p.Value != null)
                .Select(p => p.Name + "=" + Uri.EscapeDataString(Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
            return url + "?" + string.Join("&", query);
        }

        protected async Task<T> SendAsync<T>(HttpMethod method, string relativeUrl, object body, CancellationToken cancellationToken)
        {
            // typeof(T) is always passed, so a null result here comes only from an empty or
            // whitespace reply.
            return (T)await SendAsync(method, relativeUrl, body, typeof(T), cancellationToken);
        }

        /// <summary>
        /// Sends body as JSON (an HttpContent as it is) and reads the reply as responseType; with no
        /// responseType, or an empty reply, it returns null. A non-success reply throws
        /// ServiceException with the service's error code, or the status name where the reply
        /// carries none.
        /// </summary>
        protected async Task<object> SendAsync(HttpMethod method, string relativeUrl, object body, Type responseType, CancellationToken cancellationToken)
        {
            // Trailing slashes are trimmed so the joined URL has exactly one separator: "svc/"
            // plus "api/x" gives "svc/api/x". A relativeUrl that starts with "/" would still
            // produce a double slash.
            var url = BaseUrl.TrimEnd('/') + "/" + relativeUrl;
            using (var request = new HttpRequestMessage(method, url))
            {
                if (body != null)
                {
                    // An HttpContent body is sent unchanged, for forms or streams; any other
                    // object becomes UTF-8 JSON using the shared settings.
                    request.Content = body as HttpContent ?? new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
                }

                // Raised after the content is set, so handlers see the final request.
                await PrepareRequestAsync(HttpClient, request, url, cancellationToken);
                using (var response = await HttpClient.SendAsync(request, cancellationToken))
                {
                    await ProcessResponseAsync(HttpClient, response, cancellationToken);
                    // The body is read once as text and reused both for error parsing and for
                    // deserialization.
                    var text = await response.Content.ReadAsStringAsync(cancellationToken);
                    if (!response.IsSuccessStatusCode)
                    {
                        var error = TryReadError(text);
                        // Example: a 500 reply with an empty body gives code "InternalServerError"
                        // and the reason phrase as the message. A non-JSON body gives the status
                        // name as the code and the raw text as the message.
                        throw error?.Code != null
                            ? new ServiceException(response.StatusCode, error.Code, error.Message)
                            : new ServiceException(response.StatusCode, response.StatusCode.ToString(), string.IsNullOrWhiteSpace(text) ? response.ReasonPhrase : text);
                    }

                    return responseType == null || string.IsNullOrWhiteSpace(text) ? null : JsonConvert.DeserializeObject(text, responseType, JsonSettings);
                }
            }
        }

        private ErrorDetails TryReadError(string text)
        {
            try
            {
                // Malformed JSON lands in the catch, and a reply with no error part yields null
                // through the null-conditional. Either way the caller falls back to the status
                // name. Exceptions other than JsonException still propagate.
                return JsonConvert.DeserializeObject<ErrorResponse>(text, JsonSettings)?.Error;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
