// Stands in for the CacheCow.Client package (not served here) with only the members that Web's
// GitlabAdapter and InMemoryCacheStoreEx use: a client handler that keeps GET responses carrying
// an ETag or Last-Modified in a store, revalidates the kept copy on every reuse with If-None-Match
// or If-Modified-Since, and answers a 304 with a copy of it.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CacheCow.Common;

namespace CacheCow.Common
{
    public enum ResponseValidationResult
    {
        None,
        NotExist,
        OK,
        Stale,
        MustRevalidate,
        NotCacheable
    }

    public interface ICacheStore
    {
        Task<HttpResponseMessage> GetValueAsync(string key);
        Task AddOrUpdateAsync(string key, HttpResponseMessage response);
    }
}

namespace CacheCow.Client
{
    public class CachingHandler : DelegatingHandler
    {
        private readonly ICacheStore cacheStore;

        public CachingHandler(ICacheStore cacheStore)
        {
            this.cacheStore = cacheStore;
        }

        /// <summary>
        /// The stand-in always revalidates a kept copy, as if this were true.
        /// </summary>
        public bool MustRevalidateByDefault { get; set; }

        /// <summary>
        /// The stand-in never adds a header of its own.
        /// </summary>
        public bool DoNotEmitCacheCowHeader { get; set; }

        /// <summary>
        /// The stand-in makes only GET requests conditional.
        /// </summary>
        public bool UseConditionalPutPatchDelete { get; set; }

        /// <summary>
        /// A response is kept only when this returns OK (or is not set).
        /// </summary>
        public Func<HttpResponseMessage, ResponseValidationResult> ResponseValidator { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method != HttpMethod.Get)
                return await base.SendAsync(request, cancellationToken);

            var key = request.RequestUri.ToString();
            var cached = await cacheStore.GetValueAsync(key);
            if (cached?.Headers.ETag != null)
                request.Headers.IfNoneMatch.Add(cached.Headers.ETag);
            else if (cached?.Content.Headers.LastModified != null)
                request.Headers.IfModifiedSince = cached.Content.Headers.LastModified;

            var response = await base.SendAsync(request, cancellationToken);
            if (cached != null && response.StatusCode == HttpStatusCode.NotModified)
            {
                response.Dispose();
                return await Copy(cached, request);
            }

            if (response.IsSuccessStatusCode
                && (response.Headers.ETag != null || response.Content.Headers.LastModified != null)
                && (ResponseValidator == null || ResponseValidator(response) == ResponseValidationResult.OK))
            {
                await cacheStore.AddOrUpdateAsync(key, await Copy(response, request));
            }

            return response;
        }

        /// <summary>
        /// Reading the content buffers it, so the original stays readable for the caller.
        /// </summary>
        private static async Task<HttpResponseMessage> Copy(HttpResponseMessage response, HttpRequestMessage request)
        {
            var copy = new HttpResponseMessage(response.StatusCode)
            {
                Version = response.Version,
                ReasonPhrase = response.ReasonPhrase,
                RequestMessage = request,
                Content = new ByteArrayContent(await response.Content.ReadAsByteArrayAsync())
            };
            foreach (var header in response.Headers)
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            foreach (var header in response.Content.Headers)
                copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return copy;
        }
    }
}
