/*
 * Serves as the shared base for configuration managers: subclasses supply storage, paths, identity
 * and network settings, and this class derives the service URLs and typed settings access from
 * them. ServiceNotificationsApiUrl is built from ServiceApiUrl, which is built from
 * ServiceBaseUrl. Typed settings calls turn a settings type into a string key from its
 * SettingsKeyAttribute, optionally with a Guid appended. They then delegate to the abstract
 * string-key members, so a subclass implements storage once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using Jalrivan.Common;
using Jalrivan.Entities;
using Web.Common;

namespace Web.Services
{
    public abstract class ConfigurationManagerBase : ServiceBase, IConfigurationManager
    {
        /// <summary>
        /// Per-type cache of attribute lookups, so reflection runs once per settings type; every
        /// access goes through the lock in GetSettingsKey.
        /// </summary>
        private readonly Dictionary<Type, SettingsKeyAttribute> settingsKeyCache =
            new Dictionary<Type, SettingsKeyAttribute>();

        #region Properties

        public abstract string DataFolder { get; }

        public virtual string ServiceApiUrl
        {
            get
            {
                string url = ServiceBaseUrl;

                if (!string.IsNullOrEmpty(url))
                {
                    if (!url.EndsWith("/"))
                        url += "/";
                    url += "api/";
                }
                else
                {
                    // A null or empty base URL falls back to the built-in default service address.
                    url = "https://service.vendor.example/api/";
                }

                return url;
            }
        }

        public string ServiceNotificationsApiUrl
        {
            get
            {
                string url = ServiceApiUrl;

                // The default service gets a separate notification host instead of an
                // "api/notify/" path. The fallback in ServiceApiUrl starts with this prefix, so an
                // empty ServiceBaseUrl also ends up here.
                if (url.StartsWith("https://service.vendor.example/"))
                    return "https://notify.vendor.example/";

                // If pointing toward localhost, replace with IP address
                // since notifications socket's dodge localhost names
                if (url.Contains("localhost") || url.Contains("127.0.0.1"))
                {
                    var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                    // With no interface that has a gateway (offline), the loopback address is used.
                    var activeInterface = NetworkInterface.GetAllNetworkInterfaces()
                        .FirstOrDefault(i => i.GetIPProperties().GatewayAddresses.Any());
                    var address = activeInterface?.GetIPProperties().UnicastAddresses.FirstOrDefault()?.Address ?? IPAddress.Loopback;
                    // An IPv6 address goes into a URL in brackets.
                    var hostAddress = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString();

                    string updated = url.Replace("localhost", hostAddress);
                    updated = updated.Replace("127.0.0.1", hostAddress);

                    return updated + "notify/";
                }

                // Any other server keeps its API URL, with "notify/" appended under "api/".
                return url + "notify/";
            }
        }

        public abstract string RuntimeTempFolder { get; }
        public abstract int WebPort { get; protected set; }
        public abstract string ServiceBaseUrl { get; set; }
        public abstract bool IsFirstStart { get; protected set; }
        public abstract string UserAgentProduct { get; }
        public abstract string AppVersion { get; protected set; }
        public abstract IWebProxy WebProxy { get; set; }

        public abstract Guid ClientId { get; }
        public abstract string JalrivanUserEmail { get; }
        public abstract JalrivanUser JalrivanUser { get; }
        public abstract bool HasTeam { get; }
        public abstract bool AllowUntrustedCertificatesForLocalDomains { get; }
        public abstract bool InTestMode { get; protected set; }

        #endregion

        public abstract void Initialize(int webPort, string serviceUrlOverride, bool inTestMode);

        public abstract void SaveSettings(string key, ISettingsBase settingsObject);
        /// <summary>
        /// The string-key primitive that all typed GetOrCreateSettings overloads delegate to.
        /// </summary>
        public abstract T GetOrCreateSettings<T>(string key, bool forceReload)
            where T : class, ISettingsBase, new();
        public abstract bool SettingsExist(string key);
        public abstract void DeleteSettings(string key);


        #region Guid-based settings

        /// <summary>
        /// Keyed by both type and Guid, so several instances of one settings type can be stored
        /// side by side.
        /// </summary>
        public void SaveSettings<T>(Guid key, T settingsObject)
            where T : class, ISettingsBase, new()
        {
            SaveSettings(GetGuidSettingKey<T>(key), settingsObject);
        }

        /// <summary>
        /// Single-instance types use the bare attribute name as key, so each such type has exactly
        /// one stored object.
        /// </summary>
        public void SaveSettings<T>(T settingsObject)
            where T : class, ISingleInstanceSettingsBase, new()
        {
            SaveSettings(GetSingleInstanceSettingKey<T>(), settingsObject);
        }

        public T GetOrCreateSettings<T>(string key)
            where T : class, ISettingsBase, new()
        {
            // Typed and string-key convenience reads never pass forceReload as true; callers who
            // need a reload must use the abstract overload.
            return GetOrCreateSettings<T>(key, false);
        }

        public T GetOrCreateSettings<T>(Guid key)
            where T : class, ISettingsBase, new()
        {
            return GetOrCreateSettings<T>(GetGuidSettingKey<T>(key));
        }

        public T GetOrCreateSettings<T>()
            where T : class, ISingleInstanceSettingsBase, new()
        {
            return GetOrCreateSettings<T>(GetSingleInstanceSettingKey<T>());
        }

        public bool SettingsExist<T>(Guid key)
            where T : class, ISettingsBase, new()
        {
            return SettingsExist(GetGuidSettingKey<T>(key));
        }

        public bool SettingsExist<T>()
            where T : class, ISingleInstanceSettingsBase, new()
        {
            return SettingsExist(GetSingleInstanceSettingKey<T>());
        }

        public void DeleteSettings<T>(Guid key)
            where T : class, ISettingsBase, new()
        {
            DeleteSettings(GetGuidSettingKey<T>(key));
        }

        public void DeleteSettings<T>()
            where T : class, ISingleInstanceSettingsBase, new()
        {
            DeleteSettings(GetSingleInstanceSettingKey<T>());
        }

        private SettingsKeyAttribute GetSettingsKey<T>()
        {
            lock (settingsKeyCache)
            {
                // The lock serializes access to the shared dictionary, since Dictionary itself is
                // not safe for concurrent writers.
                return settingsKeyCache.GetOrAdd(typeof(T), type => type.GetCustomAttribute<SettingsKeyAttribute>());
            }
        }

        private SettingsKeyAttribute GetRequiredSettingsKey<T>()
        {
            var attr = GetSettingsKey<T>();
            // Every typed overload passes through here, so a settings type without the attribute
            // fails with InvalidOperationException before any storage call is made.
            if (attr == null) throw new InvalidOperationException("Required SettingsKeyAttribute is missing on type " + typeof(T).FullName);

            return attr;
        }

        private string GetGuidSettingKey<T>(Guid id)
        {
            // The "N" format yields 32 hex digits without hyphens; a type whose attribute Name is
            // "Foo" gives keys such as "Foo-" followed by those digits.
            return GetRequiredSettingsKey<T>().Name + "-" + id.ToString("N");
        }

        private string GetSingleInstanceSettingKey<T>()
        {
            return GetRequiredSettingsKey<T>().Name;
        }

        #endregion

        #region Events

        /// <summary>
        /// Carries the changed settings object as an ISettingsBase value.
        /// </summary>
        public abstract event EventHandler<ValueChangedEventArgs<ISettingsBase>> SettingsChanged;
        public abstract event EventHandler WebProxyChanged;

        #endregion
    }
}
