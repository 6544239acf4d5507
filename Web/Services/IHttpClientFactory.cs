/*
 * Creates HTTP handlers and clients, plus cached clients configured per state by a callback, with
 * an optional handler wrapper.
 */
using System;
using System.Net.Http;

namespace Web.Services
{
    public interface IHttpClientFactory
    {
        HttpClientHandler CreateHandler();
        HttpClient CreateClient(HttpClientHandler handler);
        CachedHttpClient<TState> CreateCachedHttpClient<TState>(Action<HttpClientHandler, HttpClient, TState> configurator, Func<HttpClientHandler, HttpMessageHandler> handlerWrapper = null)
            where TState : class;
    }
}
