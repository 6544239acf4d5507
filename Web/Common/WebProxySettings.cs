/*
 * Routes every request through one fixed proxy URI: GetProxy ignores the destination and
 * IsBypassed always returns false, so no host skips the proxy.
 */
using System;
using System.Net;

namespace Web.Common
{
    public class WebProxySettings : IWebProxy
    {
        private readonly Uri proxyUri;

        public WebProxySettings(Uri proxyUri)
        {
            // A null URI is rejected here, so GetProxy never returns null.
            if (proxyUri == null)
            {
                throw new ArgumentNullException(nameof(proxyUri));
            }
            this.proxyUri = proxyUri;
        }

        public Uri GetProxy(Uri destination)
        {
            return proxyUri;
        }

        public bool IsBypassed(Uri host)
        {
            return false;
        }

        public ICredentials Credentials { get; set; }
    }
}
