using System;
using System.Net.Http;
using System.Threading;

namespace Web.Services
{
    /// <summary>
    /// Makes the HTTP clients of the adapters: through the configured proxy, with the certificate
    /// validation the settings allow, and with requests logged.
    /// </summary>
    public class HttpClientFactory : IHttpClientFactory
    {
        private readonly IConfigurationManager configurationManager;
        private int proxyVersion;

        public HttpClientFactory(IConfigurationManager configurationManager)
        {
            this.configurationManager = configurationManager;
            configurationManager.WebProxyChanged += (sender, args) => Interlocked.Increment(ref proxyVersion);
        }

        public HttpClientHandler CreateHandler()
        {
            var handler = new HttpClientHandler();
            Configure(handler);
            return handler;
        }

        public HttpClient CreateClient(HttpClientHandler handler)
        {
            return new HttpClient(new HttpLoggingHandler(handler));
        }

        /// <summary>
        /// The cached client is made anew when the proxy or the certificate setting changes, as well
        /// as when the caller's own state does.
        /// </summary>
        public CachedHttpClient<TState> CreateCachedHttpClient<TState>(Action<HttpClientHandler, HttpClient, TState> configurator, Func<HttpClientHandler, HttpMessageHandler> handlerWrapper = null)
            where TState : class
        {
            return new CachedHttpClient<TState>(
                (handler, client, state) =>
                {
                    Configure(handler);
                    configurator(handler, client, state);
                },
                () => (proxyVersion, configurationManager.AllowUntrustedCertificatesForLocalDomains),
                handlerWrapper);
        }

        private void Configure(HttpClientHandler handler)
        {
            var proxy = configurationManager.WebProxy;
            handler.Proxy = proxy;
            handler.UseProxy = proxy != null;
            handler.ServerCertificateCustomValidationCallback =
                CustomCertificateValidator.GetValidatorCallback(configurationManager.AllowUntrustedCertificatesForLocalDomains);
        }
    }
}
