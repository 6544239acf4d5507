using System;
using Web.Common;
using Web.Models.Home;
using Web.Services;
using Web.Services.Exporter;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Service.Common;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NLog;
using Web.Services.Notification;

namespace Web.Controllers.Api
{
    /// <summary>
    /// NoStore prevents browsers from caching settings responses, so edits are read back fresh.
    /// </summary>
    [ResponseCache(NoStore = true)]
    [Route("/api/settings/[Action]")]
    public class SettingsController : Controller
    {
        private readonly IConfigurationManager configurationManager;
        private readonly ISettingsExporter settingsExporter;
        private readonly IServerCollectionManager serverCollectionManager;

        public SettingsController(IConfigurationManager configurationManager, ISettingsExporter settingsExporter, IServerCollectionManager serverCollectionManager)
        {
            this.configurationManager = configurationManager;
            this.settingsExporter = settingsExporter;
            this.serverCollectionManager = serverCollectionManager;
        }
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        
        [HttpGet]
        public IActionResult AppSettings()
        {
            Log.Debug("Getting app settings");

            var model = new SettingsViewModel();
            model.UiSettings = configurationManager.GetOrCreateSettings<UiSettings>("UI");
            model.NotificationSettings = configurationManager.GetOrCreateSettings<NotificationSettings>("Notifications");
            model.BranchTrackingSettings = configurationManager.GetOrCreateSettings<BranchTrackingSettings>("BranchTracking");

            var appSettings = configurationManager.GetOrCreateSettings<AppSettings>("App");

            // Periods are exposed as whole seconds; the cast truncates, e.g. 90.7 s becomes 90.
            model.StatusPollingInterval = (int)(appSettings.DefaultPollingPeriod.TotalSeconds);
            model.MetadataPollingInterval = (int)(appSettings.MetadataPollingPeriod.TotalSeconds);
            model.ProxyUrl = appSettings.ProxyUrl;
            model.ProxyUserName = appSettings.ProxyCredentials?.UserName;
            // Manual configuration is not stored separately; it is inferred from a non-empty proxy
            // URL. The password is never returned, only the user name.
            model.ManualProxyConfiguration = !string.IsNullOrEmpty(appSettings.ProxyUrl);
            model.Eap = appSettings.Eap;
            model.ExtendedLogging = appSettings.ExtendedLogging;
            model.EnableCEP = appSettings.EnableCEP;
            
            return Json(model);
        }

        [HttpPost]
        public IActionResult AppSettings([FromBody]SettingsViewModel model)
        {
            Log.Debug("Saving app settings");

            ValidationUtils.EnsureValidModelState(ModelState);
            var appSettings = configurationManager.GetOrCreateSettings<AppSettings>("App");

            if (model.ManualProxyConfiguration)
            {
                var proxyUri = (Uri)null;
                
                // An empty proxy URL is allowed under manual configuration and skips parsing; a
                // non-empty one must be an absolute URI.
                if (!string.IsNullOrEmpty(model.ProxyUrl) && !Uri.TryCreate(model.ProxyUrl, UriKind.Absolute, out proxyUri))
                {
                    throw new ServiceException("InvalidArguments", "Proxy url is not valid");
                }

                // proxyUri is null when the URL was empty, so the scheme check only applies to a
                // parsed URL.
                if (proxyUri != null && proxyUri.Scheme != "http" && proxyUri.Scheme != "https")
                {
                    throw new ServiceException("InvalidArguments", "Only http and https proxies are supported");
                }

                // Validation ran on the untrimmed text, but the stored value is trimmed.
                appSettings.ProxyUrl = model.ProxyUrl?.Trim();
                // A user name with an empty password leaves the stored credentials unchanged, so
                // the password does not have to be re-entered on every save; an empty user name
                // clears them.
                if (!string.IsNullOrEmpty(model.ProxyUserName))
                {
                    if (!string.IsNullOrEmpty(model.ProxyPassword))
                    {
                        appSettings.ProxyCredentials = new PasswordCredentials(model.ProxyUserName, model.ProxyPassword);
                    }
                }
                else
                {
                    appSettings.ProxyCredentials = null;
                }
            }
            else
            {
                appSettings.ProxyUrl = null;
                appSettings.ProxyCredentials = null;
            }

            // The seconds from the model are converted back to TimeSpan, so 300 becomes five
            // minutes.
            appSettings.DefaultPollingPeriod = TimeSpan.FromSeconds(model.StatusPollingInterval);
            appSettings.MetadataPollingPeriod = TimeSpan.FromSeconds(model.MetadataPollingInterval);
            appSettings.Eap = model.Eap;
            appSettings.ExtendedLogging = model.ExtendedLogging;
            appSettings.EnableCEP = model.EnableCEP;

            // App settings are saved first; the other sections are written in turn and are not
            // saved as one unit.
            configurationManager.SaveSettings("App", appSettings);
            configurationManager.SaveSettings("Notifications", model.NotificationSettings);
            configurationManager.SaveSettings("UI", model.UiSettings);
            configurationManager.SaveSettings("BranchTracking", model.BranchTrackingSettings);

            Log.Debug("Saved app settings");
            
            return Ok();
        }

        [HttpGet]
        public IActionResult UiSettings()
        {
            var uiSettings = configurationManager.GetOrCreateSettings<UiSettings>("UI");
            return Json(uiSettings);
        }

        [HttpPost]
        public IActionResult UiSettings([FromBody] UiSettings settings)
        {
            configurationManager.SaveSettings("UI", settings);

            Log.Debug("Saved UI settings: " + JsonConvert.SerializeObject(settings));

            return Ok();
        }

        [HttpPost]
        public IActionResult ExportSettings([FromBody] ImportExportOptions options)
        {
            ValidationUtils.EnsureValidModelState(ModelState);
            
            var settings = settingsExporter.Export(options);
            // Indented formatting makes the exported settings readable when saved to a file.
            return Json(settings, new JsonSerializerSettings() { Formatting = Formatting.Indented });
        }

        [HttpPost]
        public IActionResult ImportSettings([FromBody] Models.Settings.ImportSettingsRequest request)
        {
            ValidationUtils.EnsureValidModelState(ModelState);
            settingsExporter.Import(request.Settings, request.ImportOptions);
            
            // The server collection is restarted after import so imported settings take effect
            // without restarting the app.
            serverCollectionManager.Restart();

            return Ok();
        }
    }
}
