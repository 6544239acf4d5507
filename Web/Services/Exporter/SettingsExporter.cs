/*
 * Copies selected settings groups between the configuration store and an ExportedSettings object.
 * The options choose two groups: app-wide settings (app, branch tracking and notifications) and
 * dashboard settings (UI layout plus each configured server). Export clears user identity and
 * credential fields and strips connection credentials. Import refuses any version other than 1,
 * then writes back each group that is present. A server whose connection matches a local one apart
 * from credentials keeps the local credentials, and the module list is replaced by the imported
 * one.
 */
using System;
using Jalrivan.Entities.Monitoring.V2;
using Newtonsoft.Json;
using NLog;
using Web.Services.Notification;
using Web.Utils;

namespace Web.Services.Exporter
{
    public class SettingsExporter: ISettingsExporter
    {
        private readonly IConfigurationManager configurationManager;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public SettingsExporter(IConfigurationManager configurationManager)
        {
            this.configurationManager = configurationManager;
        }

        public ExportedSettings Export(ImportExportOptions options)
        {
            Log.Info($"Exporting settings with options: {$"{nameof(options.AppSettings)}: {options.AppSettings}, {nameof(options.DashboardSettings)}: {options.DashboardSettings}"}");

            EventLogger.Log("SettingsExporter.Export", options);

            // Stamps version 1, the only version Import accepts, and fills only the groups the
            // options select; the others stay null.
            var result = new ExportedSettings { Version = 1 };

            if (options.AppSettings)
            {
                // Clears identity, client credentials, last run version and proxy credentials on
                // the object placed in the result, so those values are absent from the export.
                var appSettings = configurationManager.GetOrCreateSettings<AppSettings>("App");
                appSettings.JalrivanUserEmail = null;
                appSettings.JalrivanUser = null;
                appSettings.ClientId = null;
                appSettings.ClientSecret = null;
                appSettings.LastRunVersion = null;
                appSettings.ProxyCredentials = null;
                result.AppSettings = appSettings;

                result.BranchTrackingSettings = configurationManager.GetOrCreateSettings<BranchTrackingSettings>("BranchTracking");
                result.NotificationSettings = configurationManager.GetOrCreateSettings<NotificationSettings>("Notifications");
            }

            if (options.DashboardSettings)
            {
                var uiSettings = configurationManager.GetOrCreateSettings<UiSettings>("UI");
                result.UiSettings = uiSettings;

                result.ServerSettings = new System.Collections.Generic.List<ServerExportRecord>();
                var serverCollectionSetting = configurationManager.GetOrCreateSettings<ServerCollectionManagerSettings>("Modules");
                // Adds one record per module-list entry, pairing its info with the settings stored
                // under the key built from its type name and instance id.
                foreach (var moduleInfo in serverCollectionSetting.ModuleList)
                {
                    var serverSettings = configurationManager.GetOrCreateSettings<ServerSettings>(ServerManager.GetSettingsKey(moduleInfo.TypeName, moduleInfo.InstanceId));
                    // The null-conditional keeps servers without a connection at null; the others
                    // export a connection clone without credentials.
                    serverSettings.Connection = serverSettings.Connection?.CloneWithoutCredentials();
                    result.ServerSettings.Add(new ServerExportRecord() {Settings = serverSettings, Info = moduleInfo});
                }
            }

            return result;
        }
        
        public void Import(ExportedSettings settings, ImportExportOptions options)
        {
            Log.Info($"Importing settings with options: {$"{nameof(options.AppSettings)}: {options.AppSettings}, {nameof(options.DashboardSettings)}: {options.DashboardSettings}"}. Version: {settings.Version}");

            EventLogger.Log("SettingsExporter.Import", options);

            // Checked before any write, so a rejected payload changes nothing.
            if (settings.Version != 1)
            {
                throw new InvalidOperationException($"Cannot import settings, because they were exported from an incompatible version of the app. " +
                                                    $"Try to upgrade the app to the latest version, and export/import again. " +
                                                    $"Supported settings version: '1', received version '{settings.Version}'.");
            }

            if (options.AppSettings)
            {
                if (settings.AppSettings != null)
                {
                    // Only the listed fields are copied onto the local app settings. Identity,
                    // client and proxy credentials keep their local values, which matters because
                    // Export clears them.
                    var appSettings = configurationManager.GetOrCreateSettings<AppSettings>("App");
                    appSettings.DefaultPollingPeriod = settings.AppSettings.DefaultPollingPeriod;
                    appSettings.AllowUntrustedCertificatesForLocalDomains = settings.AppSettings.AllowUntrustedCertificatesForLocalDomains;
                    appSettings.Eap = settings.AppSettings.Eap;
                    appSettings.EnableCEP = settings.AppSettings.EnableCEP;
                    appSettings.FocusModeDuration = settings.AppSettings.FocusModeDuration;
                    appSettings.DefaultPollingPeriod = settings.AppSettings.DefaultPollingPeriod;
                    appSettings.MetadataPollingPeriod = settings.AppSettings.MetadataPollingPeriod;
                    appSettings.ServiceBaseUrl = settings.AppSettings.ServiceBaseUrl;

                    configurationManager.SaveSettings("App", appSettings);
                }

                if (settings.BranchTrackingSettings != null)
                {
                    // Branch tracking and notification settings, when present, replace the stored
                    // ones whole.
                    configurationManager.SaveSettings("BranchTracking", settings.BranchTrackingSettings);
                }

                if (settings.NotificationSettings != null)
                {
                    configurationManager.SaveSettings("Notifications", settings.NotificationSettings);
                }
            }

            if (options.DashboardSettings)
            {
                if (settings.UiSettings != null)
                {
                    configurationManager.SaveSettings("UI", settings.UiSettings);
                }

                if (settings.ServerSettings != null)
                {
                    // Starts from an empty module list, so after import only the imported servers
                    // are listed. Settings stored under keys of servers left out are not removed
                    // here.
                    var serverCollectionSettings = new ServerCollectionManagerSettings();
                    foreach (var record in settings.ServerSettings)
                    {
                        serverCollectionSettings.ModuleList.Add(record.Info);
                        var settingsKey = ServerManager.GetSettingsKey(record.Info.TypeName, record.Info.InstanceId);
                        var existingSettings = configurationManager.GetOrCreateSettings<ServerSettings>(settingsKey);
                        var importedSettings = (ServerSettings) record.Settings.Clone();

                        // Export strips credentials, so when the local connection matches apart
                        // from credentials, the local connection and its credentials are kept. A
                        // different connection is saved as imported.
                        if (existingSettings.Connection != null && importedSettings.Connection != null &&
                            existingSettings.Connection.EqualsWithoutCredentials(importedSettings.Connection))
                        {
                            Log.Debug("Keeping existing credentials for connection {0} {1}", record.Info.TypeName,
                                record.Info.InstanceId);
                            importedSettings.Connection = existingSettings.Connection;
                        }
                        configurationManager.SaveSettings(settingsKey, importedSettings);
                    }
                    // Saved after every server's settings; if one record throws, the module list
                    // is left unchanged.
                    configurationManager.SaveSettings("Modules", serverCollectionSettings);
                }
            }
        }
    }
}
