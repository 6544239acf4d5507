/*
 * Serves JSON endpoints that read and write the application's stored settings through the
 * configuration manager. GetAppSettings flattens AppSettings and the UI, Notifications and
 * BranchTracking sections into one SettingsViewModel, and SetAppSettings takes the same model
 * apart again. Before saving each part, it validates the proxy fields and merges them into the
 * stored AppSettings. Other actions handle UI settings alone, and export or import of settings; an
 * import is followed by a restart of the server collection.
 */
using System;
using Jalrivan.Common;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Service.Common;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NLog;
using Web.Common;
using Web.Models.Account;
using Web.Models.Home;
using Web.Models.Settings;
using Web.Services;
using Web.Services.Exporter;
using Web.Services.Notification;

namespace Web.Controllers.Api
{
    [Route("/api/settings/[Action]")]
    [ResponseCache(NoStore = true)]
    public partial class SettingsController : Controller
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;
        private readonly ISettingsExporter settingsExporter;
        private readonly IServerCollectionManager serverCollectionManager;

        public SettingsController(
            IConfigurationManager configurationManager,
            ISettingsExporter settingsExporter,
            IServerCollectionManager serverCollectionManager)
        {
            this.configurationManager = configurationManager;
            this.settingsExporter = settingsExporter;
            this.serverCollectionManager = serverCollectionManager;
        }

        [HttpGet]
        public ActionResult<SettingsViewModel> GetAppSettings()
        {
            Log.Debug("Getting app settings");
            var model = new SettingsViewModel();
            // UiSettings and AppSettings are read without a section name, while Notifications and
            // BranchTracking use named sections that SetAppSettings must save under the same
            // names.
            model.UiSettings = this.configurationManager.GetOrCreateSettings<UiSettings>();
            model.NotificationSettings =
                this.configurationManager.GetOrCreateSettings<NotificationSettings>("Notifications");
            model.BranchTrackingSettings =
                this.configurationManager.GetOrCreateSettings<BranchTrackingSettings>("BranchTracking");
            var appSettings = this.configurationManager.GetOrCreateSettings<AppSettings>();
            // The casts to int drop fractional seconds, so a period of 90.7 s is shown as 90.
            model.StatusPollingInterval = (int)appSettings.DefaultPollingPeriod.TotalSeconds;
            model.MetadataPollingInterval = (int)appSettings.MetadataPollingPeriod.TotalSeconds;
            model.ProxyUrl = appSettings.ProxyUrl;
            // Only the proxy user name is sent back; this action never places a password in the
            // model.
            model.ProxyUserName = appSettings.ProxyCredentials?.UserName;
            // The model has no stored flag of its own for manual proxy configuration; it is
            // derived from whether a proxy URL is saved.
            model.ManualProxyConfiguration = !string.IsNullOrEmpty(appSettings.ProxyUrl);
            model.Eap = appSettings.Eap;
            model.ExtendedLogging = appSettings.ExtendedLogging;
            model.EnableCEP = appSettings.EnableCEP;
            return this.Json(model);
        }

        [HttpPost]
        public IActionResult SetAppSettings([FromBody] SettingsViewModel model)
        {
            Log.Debug("Saving app settings");

            // Stops before anything is loaded or saved when model binding or validation failed.
            ValidationUtils.EnsureValidModelState(this.ModelState);

            // Starts from the stored AppSettings so that fields this action does not touch keep
            // their saved values.
            var appSettings = this.configurationManager.GetOrCreateSettings<AppSettings>();

            if (model.ManualProxyConfiguration)
            {
                Uri proxyUri = null;
                // An empty proxy URL passes this check, and proxyUri then stays null, so the
                // scheme check below is skipped.
                if (!string.IsNullOrEmpty(model.ProxyUrl) && !Uri.TryCreate(model.ProxyUrl, UriKind.Absolute, out proxyUri))
                {
                    throw new ServiceException("InvalidArguments", "Proxy url is not valid");
                }

                if (proxyUri != null && proxyUri.Scheme != "http" && proxyUri.Scheme != "https")
                {
                    throw new ServiceException("InvalidArguments", "Only http and https proxies are supported");
                }

                // The URL is validated as posted but stored trimmed.
                appSettings.ProxyUrl = model.ProxyUrl?.Trim();
                if (!string.IsNullOrEmpty(model.ProxyUserName))
                {
                    // Don't reset password to null if we have a username but no new password
                    if (!string.IsNullOrEmpty(model.ProxyPassword))
                    {
                        // Credentials are replaced only as a whole. With a user name but an empty
                        // password, the stored credential stays as it was, including its previous
                        // user name.
                        appSettings.ProxyCredentials =  new PasswordCredentials(
                            model.ProxyUserName,
                            model.ProxyPassword);
                    }
                }
                else
                {
                    // Remove any existing credentials for the proxy
                    appSettings.ProxyCredentials = null;
                }
            }
            else
            {
                // Remove any existing configuration for the proxy
                appSettings.ProxyUrl = null;
                appSettings.ProxyCredentials = null;
            }

            // Polling periods arrive as whole seconds; 300 becomes a five-minute TimeSpan.
            appSettings.DefaultPollingPeriod = TimeSpan.FromSeconds(model.StatusPollingInterval);
            appSettings.MetadataPollingPeriod = TimeSpan.FromSeconds(model.MetadataPollingInterval);
            appSettings.Eap = model.Eap;
            appSettings.ExtendedLogging = model.ExtendedLogging;
            appSettings.EnableCEP = model.EnableCEP;
            
            // The four saves run one after another, so if one throws, the sections saved before it
            // stay saved and the later ones are skipped.
            this.configurationManager.SaveSettings(appSettings);

            // The section names here must match those used in GetAppSettings, or the saved values
            // would not be read back.
            this.configurationManager.SaveSettings("Notifications", model.NotificationSettings);
            this.configurationManager.SaveSettings(model.UiSettings);
            this.configurationManager.SaveSettings("BranchTracking", model.BranchTrackingSettings);

            Log.Debug("Saved app settings");
            return this.Ok();
        }

        [HttpGet]
        public ActionResult<UiSettings> GetUiSettings()
        {
            UiSettings settings = this.configurationManager.GetOrCreateSettings<UiSettings>();
            return this.Json(settings);
        }

        [HttpPost]
        public IActionResult SetUiSettings([FromBody] UiSettings settings)
        {
            // Saves the posted object as it is, without the model-state check the other POST
            // actions make.
            this.configurationManager.SaveSettings(settings);

            // Serializes the whole settings object into the debug log.
            Log.Debug("Saved UI settings: " + JsonConvert.SerializeObject(settings));
            
            return this.Ok();
        }

        [HttpPost]
        public ActionResult<ExportedSettings> ExportSettings([FromBody] ImportExportOptions options)
        {
            ValidationUtils.EnsureValidModelState(this.ModelState);

            var exportResult = this.settingsExporter.Export(options);
            // Only this action uses indented JSON; the other actions return default formatting.
            return this.Json(exportResult, new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented
            });
        }

        [HttpPost]
        public IActionResult ImportSettings([FromBody] ImportSettingsRequest request)
        {
            ValidationUtils.EnsureValidModelState(this.ModelState);

            // Restart is reached only when Import returns without throwing.
            this.settingsExporter.Import(request.Settings, request.ImportOptions);
            this.serverCollectionManager.Restart();

            return this.Ok();
        }
    }
}
