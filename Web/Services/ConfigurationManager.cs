/*
 * Stores per-key settings objects as indented JSON files in a per-user data folder chosen by
 * operating system, with an in-memory cache guarded by one lock. DoStart must run before any
 * settings access; it creates the folders, reads the app version and, on a first start, saves
 * default App settings. GetOrCreateSettings and SaveSettings hand out and store clones, so callers
 * never share the cached instance. Each save raises SettingsChanged, and proxy changes also raise
 * WebProxyChanged. Most convenience properties read the App key.
 */
using System.Net;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json;
using Web.Common;
using EventArgs = System.EventArgs;

namespace Web.Services;

public class ConfigurationManager : ConfigurationManagerBase
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
    private readonly JsonSerializer serializer;
    private readonly string settingsFolder;

    /// <summary>
    /// Cache of loaded settings by key. It is null until DoStart, which is what EnsureStarted
    /// checks.
    /// </summary>
    private Dictionary<string, ISettingsBase> settings = null!;
    private IWebProxy? webProxy;
    /// <summary>
    /// False means webProxy must be rebuilt from the App settings on its next read. Each save and
    /// each DoStart reset it.
    /// </summary>
    private bool loadedWebProxy;
    private string? serviceUrlOverride;

    private readonly object syncRoot = new();

    public override string RuntimeTempFolder { get; } = Path.Combine(Path.GetTempPath(), "JalriVan", "RuntimeTemp");

    public ConfigurationManager(IDataProtectionProvider dataProtectionProvider, string? userDataFolderOverride = null)
    {
        var osType = EnvironmentUtils.GetOsType();
        // The override replaces the OS lookup entirely. On Windows the base is APPDATA; on Mac and
        // Linux it is HOME plus a fixed subpath. Data then goes to a fixed folder below this base,
        // and settings files go to its settings subfolder.
        var appDataFolder = userDataFolderOverride ?? osType switch
        {
            OsType.Windows => Environment.GetEnvironmentVariable("APPDATA"),
            OsType.Mac => Environment.GetEnvironmentVariable("HOME") + "/Library/Application Support",
            OsType.Linux => Environment.GetEnvironmentVariable("HOME") + "/.config",
            _ => throw new ArgumentOutOfRangeException("OS type")
        };

        DataFolder = Path.Combine(appDataFolder, "Jalrivan", "Data");
        settingsFolder = Path.Combine(DataFolder, "settings");

        var jsonSettings = new JsonSerializerSettings();
        JsonSerializerUtils.ApplyDefaultSettings(jsonSettings);
        // Null properties are left out of the written files.
        jsonSettings.NullValueHandling = NullValueHandling.Ignore;
        jsonSettings.Formatting = Formatting.Indented;
        jsonSettings.ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver();
        jsonSettings.Converters.Add(new DataProtectConverter(dataProtectionProvider));
        serializer = JsonSerializer.Create(jsonSettings);
        serializer.Error += SerializerOnError;

        UserAgentProduct = "Jalrivan";
    }

    public override event EventHandler<ValueChangedEventArgs<ISettingsBase>>? SettingsChanged;
    public override event EventHandler? WebProxyChanged;

    public override void Initialize(int webPort, string? serviceUrlOverride, bool inTestMode)
    {
        WebPort = webPort;
        this.serviceUrlOverride = serviceUrlOverride;
        InTestMode = inTestMode;
    }

    public override Guid ClientId => new(this.GetOrCreateSettings<AppSettings>("App").ClientId);
    public override string JalrivanUserEmail => this.GetOrCreateSettings<AppSettings>("App").JalrivanUserEmail;
    public override JalrivanUser? JalrivanUser => this.GetOrCreateSettings<AppSettings>("App").JalrivanUser;
    public override bool HasTeam => this.GetOrCreateSettings<AppSettings>("App").TeamId != Guid.Empty;
    /// <summary>
    /// Caches a clone and writes it to &lt;key&gt;.json under the lock, then raises the events
    /// outside the lock. When the key was not cached before, the old value is null, and
    /// WebProxyChanged is not raised even if a proxy is set.
    /// </summary>
    public override void SaveSettings(string key, ISettingsBase settingsObject)
    {
        Log.Debug("Saving settings: {0}", settingsObject);

        ISettingsBase? oldSettings;
        ISettingsBase newSettings;
        lock (syncRoot)
        {
            settings.TryGetValue(key, out oldSettings);
            var settingsFilePath = Path.Combine(settingsFolder, key + ".json");
            newSettings = settingsObject.Clone();
            settings[key] = newSettings;

            serializer.SerializeToFile(settingsFilePath, newSettings);
        }

        loadedWebProxy = false;

        this.SettingsChanged?.Invoke(this, new ValueChangedEventArgs<ISettingsBase>(oldSettings, newSettings));

        if (newSettings is AppSettings newAppSettings && oldSettings is AppSettings oldAppSettings)
        {
            if (oldAppSettings.ProxyUrl != newAppSettings.ProxyUrl || oldAppSettings.ProxyCredentials != newAppSettings.ProxyCredentials)
            {
                this.WebProxyChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public override bool AllowUntrustedCertificatesForLocalDomains => this.GetOrCreateSettings<AppSettings>("App").AllowUntrustedCertificatesForLocalDomains;

    public override bool InTestMode { get; protected set; }

    public override T GetOrCreateSettings<T>(string key, bool forceReload = false)
    {
        lock (syncRoot)
        {
            EnsureStarted();
            bool hasSettings = settings.TryGetValue(key, out var genericSettings);

            // Reloads when nothing is cached, when the cached object's type differs from T, or
            // when forceReload is set.
            if (!hasSettings || genericSettings!.GetType() != typeof(T) || forceReload)
            {
                genericSettings = null;
                try
                {
                    var settingsFile = GetSettingsFile(key);
                    if (File.Exists(settingsFile))
                    {
                        genericSettings = serializer.DeserializeFromFile<T>(settingsFile);
                        settings[key] = genericSettings;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Cannot load settings for '{0}'", key);
                }

                // A missing or unreadable file yields a fresh default that is cached but not
                // written; it reaches disk only through SaveSettings.
                if (genericSettings is null)
                {
                    genericSettings = new T();
                    settings[key] = genericSettings;
                }
            }

            // Returns a clone, so edits by the caller change nothing until they are passed to
            // SaveSettings.
            return (T)genericSettings.Clone();
        }

    }
    private void EnsureStarted()
    {
        if (settings is null)
        {
            throw new InvalidOperationException("Configuration manager service is not started");
        }
    }

    private string GetSettingsFile(string key)
    {
        return Path.Combine(settingsFolder, key + ".json");
    }

    public override bool SettingsExist(string key)
    {
        lock (syncRoot)
        {
            EnsureStarted();

            return File.Exists(GetSettingsFile(key));
        }
    }

    public override void DeleteSettings(string key)
    {
        lock (syncRoot)
        {
            EnsureStarted();
            // SettingsExist takes syncRoot again; this works because Monitor locks are reentrant
            // on the same thread.
            if (SettingsExist(key))
            {
                File.Delete(GetSettingsFile(key));
                settings.Remove(key);
            }
        }
    }

    public override string AppVersion { get; protected set; }
    /// <summary>
    /// Built once and cached until the next save. An empty or non-absolute ProxyUrl means no proxy.
    /// Built under syncRoot, so a save that resets the flag cannot fall between the read of the
    /// settings and the setting of the flag.
    /// </summary>
    public override IWebProxy? WebProxy
    {
        get
        {
            lock (syncRoot)
            if (!loadedWebProxy)
            {
                var appSettings = this.GetOrCreateSettings<AppSettings>("App");
                // An empty ProxyUrl, or one that does not parse as an absolute URI, leaves
                // webProxy null.
                if (!string.IsNullOrEmpty(appSettings.ProxyUrl) && Uri.TryCreate(appSettings.ProxyUrl, UriKind.Absolute, out var proxyUri))
                {
                    webProxy = new WebProxySettings(proxyUri);

                    if (appSettings.ProxyCredentials is not null)
                    {
                        webProxy.Credentials = new System.Net.NetworkCredential(appSettings.ProxyCredentials.UserName, appSettings.ProxyCredentials.Password.GetValue());
                    }

                    Log.Debug("Web proxy configured: '{0}'. Using credentials: '{1}'", proxyUri, appSettings.ProxyCredentials is not null);
                }
                else
                {
                    Log.Debug("Web proxy not configured.");

                    webProxy = null;
                }

                loadedWebProxy = true;
            }

            return webProxy;
        }
        set => throw new NotSupportedException();
    }
    public override string DataFolder { get; }
    public override int WebPort { get; protected set; }
    public override string ServiceBaseUrl
    {
        get
        {
            var appSettings = this.GetOrCreateSettings<AppSettings>("App");
            // The stored setting wins over the value from Initialize, which wins over the built-in
            // default.
            return appSettings.ServiceBaseUrl ?? serviceUrlOverride ?? "https://service.jalrivan.io/";
        }
        set => throw new NotSupportedException();
    }

    public override bool IsFirstStart { get; protected set; }
    public override string UserAgentProduct { get; }

    protected override void DoStart()
    {
        lock (syncRoot)
        {
            bool configurationExists = true;
            settings = new Dictionary<string, ISettingsBase>();
            AppVersion = Web.Utils.AppVersionProvider.GetVersion(typeof(ConfigurationManager).Assembly);

            if (!Directory.Exists(DataFolder))
            {
                Directory.CreateDirectory(DataFolder);
            }

            if (!Directory.Exists(RuntimeTempFolder))
            {
                Directory.CreateDirectory(RuntimeTempFolder);
            }

            // The absence of the settings folder marks a first start. The default App settings
            // cached just below are then saved, so later starts find a file.
            if (!Directory.Exists(settingsFolder))
            {
                configurationExists = false;
                Directory.CreateDirectory(settingsFolder);
            }

            Log.Debug("Configuration initialized. Client id: {0}", this.GetOrCreateSettings<AppSettings>("App").ClientId);
            if (!configurationExists)
            {
                IsFirstStart = true;
                SaveSettings("App", this.GetOrCreateSettings<AppSettings>("App"));
            }

            // Makes WebProxy build from the freshly loaded settings on its first read.
            loadedWebProxy = false;
        }
    }

    protected override void DoStop()
    {
    }

    private void SerializerOnError(object? sender, Newtonsoft.Json.Serialization.ErrorEventArgs e)
    {
        Log.Error(e.ErrorContext.Error, "Serialization error");
        // Marking the error handled lets deserialization continue past the faulty member, so one
        // bad value does not discard the rest of a file.
        e.ErrorContext.Handled = true;
    }
}
