/*
 * Decides whether an HTTPS server certificate with validation errors may still be accepted. When
 * allowed, a certificate with errors passes only for a host judged local: loopback, private or
 * IPv6 local addresses, names without a dot, names ending in ".local" or ".corp", or names whose
 * DNS lookup yields a private address. Each host's verdict, positive or negative, is cached for an
 * hour.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Jalrivan.Common;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using NLog;

namespace Web.Services
{
    public static class CustomCertificateValidator
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Expired entries are scanned for every minute; entries themselves live one hour.
        /// </summary>
        private static readonly MemoryCache localUrlsCache = new MemoryCache(new OptionsWrapper<MemoryCacheOptions>(new MemoryCacheOptions()
        {
            ExpirationScanFrequency = TimeSpan.FromMinutes(1)
        }));
        /// <summary>
        /// Matched as prefixes of the dotted address text; the 172.16–172.31 block is spelled out
        /// octet by octet because a prefix cannot express a numeric range.
        /// </summary>
        private static readonly string[] privateIpRangePrefixes = new[]
        {
            "10.",
            "192.168.",
            "172.16.",
            "172.17.",
            "172.18.",
            "172.19.",
            "172.20.",
            "172.21.",
            "172.22.",
            "172.23.",
            "172.24.",
            "172.25.",
            "172.26.",
            "172.27.",
            "172.28.",
            "172.29.",
            "172.30.",
            "172.31."
        };

        /// <summary>
        /// Returns null when untrusted certificates are not allowed, so the caller gets no custom
        /// callback at all.
        /// </summary>
        public static Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> GetValidatorCallback(bool allowUntrusted) =>
            allowUntrusted ? ValidateCertificate : (Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool>)null;

        public static bool IsLocalUri(Uri uri)
        {
            // Cache this, since IP addr of host won't change often
            string host = uri.Host.ToLower();
            bool isLocal = false;

            // A cached false is returned as well, so non-local hosts are not re-resolved until
            // their entry expires.
            if (localUrlsCache.TryGetValue(host, out isLocal))
            {
                return isLocal;
            }

            // Accept private IP addresses, names without a domain and local domain suffixes
            IPAddress hostIpAddress;
            // Uri.Host keeps the brackets around an IPv6 literal, which IPAddress.TryParse would
            // reject.
            bool isIpAddress = IPAddress.TryParse(host.Trim('[', ']'), out hostIpAddress);

            if (isIpAddress
                    ? IsPrivateAddress(hostIpAddress)
                    : (!host.Contains(".") || host.EndsWith(".local") || host.EndsWith(".corp")))
            {
                Log.LogOnce(TimeSpan.FromDays(1), LogLevel.Warn, "Accepting self-signed certificate for host '{0}'", uri.Host);
                isLocal = true;
            }

            // IP literals skip DNS because their answer is already final. A failed lookup is
            // logged and leaves the host non-local, and that result is cached too.
            if (!isLocal && !isIpAddress)
            {
                try
                {
                    IPAddress[] addresses = Dns.GetHostAddresses(host);
                    foreach (var ip in addresses)
                    {
                        if (IsPrivateAddress(ip))
                        {
                            isLocal = true;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogOnce(TimeSpan.FromMinutes(30), LogLevel.Warn, ex,
                        "Cannot check if DNS name maps to local IP");
                }
            }

            // Save results to cache
            using var entry = localUrlsCache.CreateEntry(host);
            // The entry is committed to the cache when the using declaration disposes it at method
            // exit.
            entry.Value = isLocal;
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1);

            return isLocal;
        }

        private static bool IsPrivateAddress(IPAddress ip)
        {
            if (ip.IsIPv4MappedToIPv6)
                ip = ip.MapToIPv4();

            if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal)
                return true;

            string ipAddr = ip.ToString();
            return privateIpRangePrefixes.Any(prefix => ipAddr.StartsWith(prefix));
        }

        private static bool ValidateCertificate(HttpRequestMessage message, X509Certificate2 x509Certificate2, X509Chain chain, SslPolicyErrors policyErrors)
        {
            if (policyErrors == SslPolicyErrors.None)
                return true;

            // Certificate errors are tolerated only for local hosts; anything else is logged and
            // rejected.
            if (message.RequestUri != null && IsLocalUri(message.RequestUri))
                return true;

            Log.LogOnce(TimeSpan.FromMinutes(30), LogLevel.Warn, "Certificate validation failed for '{0}', errors: {1}",
                message.RequestUri, policyErrors);
            return false;
        }
    }
}
