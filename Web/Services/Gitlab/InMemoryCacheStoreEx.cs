using System;
using System.Net.Http;
using System.Threading.Tasks;
using CacheCow.Common;
using Microsoft.Extensions.Caching.Memory;

namespace Web.Services.Gitlab
{
    /// <summary>
    /// Keeps HTTP responses in a size-limited memory cache (an entry's size is its content
    /// length). Each entry lives for ExpirationTimeOverride, but never less than the minimum
    /// expiry given.
    /// </summary>
    public class InMemoryCacheStoreEx : ICacheStore
    {
        private readonly TimeSpan minExpiry;
        private readonly MemoryCache cache;

        public InMemoryCacheStoreEx(TimeSpan minExpiry, MemoryCacheOptions options)
        {
            this.minExpiry = minExpiry;
            cache = new MemoryCache(options);
        }

        public TimeSpan ExpirationTimeOverride { get; set; }

        public Task<HttpResponseMessage> GetValueAsync(string key)
        {
            return Task.FromResult(cache.Get<HttpResponseMessage>(key));
        }

        public Task AddOrUpdateAsync(string key, HttpResponseMessage response)
        {
            var expiry = ExpirationTimeOverride > minExpiry ? ExpirationTimeOverride : minExpiry;
            if (expiry > TimeSpan.Zero)
            {
                cache.Set(key, response, new MemoryCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = expiry,
                    Size = response.Content.Headers.ContentLength ?? 0
                });
            }

            return Task.CompletedTask;
        }
    }
}
