/*
 * Hands out one cached HttpClient until the configuration it was built for changes. Each call
 * compares the external state passed in and the internal state from the provider with the last
 * values, using object.Equals. On any difference, or when no client exists yet, it builds
 * HttpClientHandler, optional wrapper, HttpLoggingHandler and HttpClient, lets the configurator
 * adjust them, and caches the result.
 */
using System;
using System.Net.Http;

namespace Web.Services
{
    public class CachedHttpClient<TState> where TState : class
    {
        private readonly Action<HttpClientHandler, HttpClient, TState> configurator;
        private readonly Func<object> internalConfigurationStateProvider;
        private readonly Func<HttpClientHandler, HttpMessageHandler> handlerWrapper;
        private HttpClient cachedClient;
        private TState previousExternalConfigurationState;
        private object previousInternalConfigurationState;

        public CachedHttpClient(Action<HttpClientHandler, HttpClient, TState> configurator, Func<object> internalConfigurationStateProvider, Func<HttpClientHandler, HttpMessageHandler> handlerWrapper = null)
        {
            this.configurator = configurator;
            this.internalConfigurationStateProvider = internalConfigurationStateProvider;
            this.handlerWrapper = handlerWrapper;
        }

        public HttpClient GetHttpClient(TState externalConfigurationState)
        {
            // The provider runs on every call. Equals falls back to reference equality unless the
            // type overrides it, so passing a new TState instance each call builds a new client
            // each time.
            var currentInternalState = this.internalConfigurationStateProvider();

            if (this.cachedClient != null
                && Equals(this.previousExternalConfigurationState, externalConfigurationState)
                && Equals(this.previousInternalConfigurationState, currentInternalState))
            {
                return this.cachedClient;
            }

            var handler = new HttpClientHandler();
            HttpMessageHandler finalHandler;
            if (this.handlerWrapper != null)
            {
                finalHandler = this.handlerWrapper(handler);
            }
            else
            {
                finalHandler = handler;
            }

            var loggingHandler = new HttpLoggingHandler(finalHandler);
            var client = new HttpClient(loggingHandler);

            // The configurator gets the inner HttpClientHandler, not the wrapped one, so it can
            // set handler options before the client sends its first request.
            this.configurator(handler, client, externalConfigurationState);

            this.cachedClient = client;
            this.previousExternalConfigurationState = externalConfigurationState;
            this.previousInternalConfigurationState = currentInternalState;
            return client;
        }
    }
}
