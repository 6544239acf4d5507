using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Jalrivan.Service.Clients;

namespace Web.Services
{
    /// <summary>
    /// Makes the cloud-service clients on one shared HttpClient. The clients are built with an
    /// empty base address, so each request carries only its path; PrepareRequest puts the
    /// current ServiceBaseUrl in front of it and adds the headers the hub connection sends, since
    /// the address, the user and the proxy can all change while the app runs.
    /// </summary>
    public class JalrivanServiceClientFactory : IJalrivanServiceClientFactory
    {
        private readonly IConfigurationManager configurationManager;
        private readonly HttpClient httpClient;

        public JalrivanServiceClientFactory(IConfigurationManager configurationManager)
        {
            this.configurationManager = configurationManager;
            this.httpClient = new HttpClient(new SocketsHttpHandler { Proxy = new ConfiguredProxy(configurationManager), UseProxy = true });
        }

        public T CreateClient<T>() where T : ServiceClientBase
        {
            var client = (T)Activator.CreateInstance(typeof(T), string.Empty, this.httpClient);
            client.PrepareRequest += this.OnPrepareRequest;
            return client;
        }

        public IJalrivanServiceClient CreateGenericClient()
        {
            return this.CreateClient<JalrivanServiceClient>();
        }

        private void OnPrepareRequest(object sender, PrepareRequestEventArgs e)
        {
            // e.Url is root-absolute ("/api/..."), because the base address is empty.
            e.Request.RequestUri = new Uri(this.configurationManager.ServiceBaseUrl.TrimEnd('/') + e.Url);

            var clientId = this.configurationManager.ClientId;
            var clientSecret = this.configurationManager.GetOrCreateSettings<AppSettings>().ClientSecret?.GetValue();
            var headers = e.Request.Headers;
            headers.UserAgent.Add(new ProductInfoHeaderValue(this.configurationManager.UserAgentProduct, this.configurationManager.AppVersion));
            headers.Add("X-Client-Id", clientId.ToString("N"));
            headers.Add("X-Request-Id", "sr" + Guid.NewGuid().ToString("N").Substring(0, 10));
            headers.Authorization = new AuthenticationHeaderValue("ClientToken", $"clientId={clientId:D},clientSecret={clientSecret}");
        }

        /// <summary>
        /// Asks the configuration for its proxy, and the proxy's credentials, on every request;
        /// without a configured proxy every address is reached directly.
        /// </summary>
        private class ConfiguredProxy : IWebProxy, ICredentials
        {
            private readonly IConfigurationManager configurationManager;

            public ConfiguredProxy(IConfigurationManager configurationManager)
            {
                this.configurationManager = configurationManager;
            }

            public ICredentials Credentials
            {
                get => this;
                set => throw new NotSupportedException();
            }

            public NetworkCredential GetCredential(Uri uri, string authType) => this.configurationManager.WebProxy?.Credentials?.GetCredential(uri, authType);

            public Uri GetProxy(Uri destination) => this.configurationManager.WebProxy?.GetProxy(destination);

            public bool IsBypassed(Uri host) => this.configurationManager.WebProxy?.IsBypassed(host) ?? true;
        }
    }
}
