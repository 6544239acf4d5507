/*
 * Central service for local configuration: data and temp folders, web port, service URLs, proxy,
 * client id, the signed-in user, team membership and test mode, plus a keyed settings store.
 * Initialize receives the port, an optional service URL override and the test-mode flag. Settings
 * are stored by string key, by Guid key per type, or as one instance per type, each with save,
 * get-or-create, exists and delete operations. SettingsChanged and WebProxyChanged announce
 * changes to the store and the proxy.
 */
using System;
using System.Net;
using Jalrivan.Common;
using Jalrivan.Entities;

namespace Web.Services
{
    public interface IConfigurationManager : IService
    {
        string DataFolder { get; }
        string RuntimeTempFolder { get; }
        int WebPort { get; }
        string ServiceBaseUrl { get; }
        string ServiceApiUrl { get; }
        string ServiceNotificationsApiUrl { get; }
        bool IsFirstStart { get; }
        string UserAgentProduct { get; }
        string AppVersion { get; }
        IWebProxy WebProxy { get; }

        Guid ClientId { get; }
        /// <summary>
        /// Obsolete. Read JalrivanUser instead of this email property.
        /// </summary>
        [Obsolete] string JalrivanUserEmail { get; }
        JalrivanUser JalrivanUser { get; }
        bool HasTeam { get; }

        bool AllowUntrustedCertificatesForLocalDomains { get; }
        bool InTestMode { get; }
        void Initialize(int webPort, string serviceUrlOverride, bool inTestMode);

        void SaveSettings(string key, ISettingsBase settingsObject);
        /// <summary>
        /// The class and new() constraints let get-or-create build a fresh instance when nothing is
        /// stored yet.
        /// </summary>
        void SaveSettings<T>(Guid key, T settingsObject) where T : class, ISettingsBase, new();
        /// <summary>
        /// Single-instance settings take no key, so the type alone identifies the stored object.
        /// </summary>
        void SaveSettings<T>(T settingsObject) where T : class, ISingleInstanceSettingsBase, new();
        T GetOrCreateSettings<T>(string key) where T : class, ISettingsBase, new();
        T GetOrCreateSettings<T>(Guid key) where T : class, ISettingsBase, new();
        T GetOrCreateSettings<T>() where T : class, ISingleInstanceSettingsBase, new();
        /// <summary>
        /// Only this string-keyed overload offers forceReload.
        /// </summary>
        T GetOrCreateSettings<T>(string key, bool forceReload) where T : class, ISettingsBase, new();
        bool SettingsExist(string key);
        bool SettingsExist<T>(Guid key) where T : class, ISettingsBase, new();
        bool SettingsExist<T>() where T : class, ISingleInstanceSettingsBase, new();

        void DeleteSettings(string key);
        void DeleteSettings<T>(Guid key) where T : class, ISettingsBase, new();
        void DeleteSettings<T>() where T : class, ISingleInstanceSettingsBase, new();

        event EventHandler<Common.ValueChangedEventArgs<ISettingsBase>> SettingsChanged;
        event EventHandler WebProxyChanged;
    }
}
