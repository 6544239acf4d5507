/*
 * Shows and saves the connection to a TFS project collection. EditConnectionSettings loads the
 * stored TfsConnectionSettings into a form model and offers collection URLs found by
 * tfsServersDiscoverer. UpdateConnectionSettings clones and normalizes the posted model in
 * GetFixedSettings, maps the chosen credentials type onto Windows-integrated or password
 * credentials, and hands the result to the instance's IServerManager. Failures return to the same
 * form with hints derived from the error message. GetUrlOptions runs again each time the form is
 * shown, so the URL choices are refilled.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.Mvc;
using Web.Common;
using Web.Models.Tfs;
using Web.Utils;
using Web.Services;
using Web.Services.Tfs;
using NLog;
using IHttpClientFactory = Web.Services.IHttpClientFactory;

namespace Web.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("/tfs/{instanceId}/[action]", Order = 1)]
    [Route("/tfs/[action]", Order = 2)]
    public class TfsController : Controller
    {
        private readonly IConfigurationManager configurationManager;
        private readonly IServerCollectionManager serverCollectionManager;
        /// <summary>
        /// The source of known collection URLs, read only through GetUrlOptions.
        /// </summary>
        private readonly ITfsServersDiscoverer tfsServersDiscoverer;
        private readonly IWorkflowManager workflowManager;
        private readonly IHttpClientFactory httpClientFactory;

        public TfsController(IConfigurationManager configurationManager,
                             IWorkflowManager workflowManager,
                             IServerCollectionManager serverCollectionManager,
                             ITfsServersDiscoverer tfsServersDiscoverer,
                             IHttpClientFactory httpClientFactory)
        {
            this.configurationManager = configurationManager;
            this.workflowManager = workflowManager;
            this.serverCollectionManager = serverCollectionManager;
            this.tfsServersDiscoverer = tfsServersDiscoverer;
            this.httpClientFactory = httpClientFactory;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId, TfsConnectionSettingsModel connectionSettingsModel)
        {
            if (!ModelState.IsValid)
            {
                EventLogger.Log("Tfs.InvalidSettings");
                // Refills the URL choices before redisplaying the posted model, as the error path
                // below also does.
                connectionSettingsModel.UrlOptions = GetUrlOptions();
                return View("EditConnectionSettings", connectionSettingsModel);
            }

            TfsConnectionSettingsModel fixedSettings = null;

            try
            {
                IServerManager serverManager = serverCollectionManager.GetServerManager(instanceId);
                // If GetFixedSettings throws, for example when UriBuilder rejects a malformed URL,
                // fixedSettings stays null and the catch redisplays the posted model.
                fixedSettings = await GetFixedSettings(connectionSettingsModel);

                // CredentialsType is nullable, hence the ?. operator. AutoDetectSettings is taken
                // from the posted model, because GetFixedSettings changes only the credentials
                // type.
                EventLogger.Log(
                    "Tfs.UpdatingSettings",
                    new { CredentialsType = fixedSettings.CredentialsType?.ToString(), connectionSettingsModel.AutoDetectSettings});

                TfsConnectionSettings tfsConnectionSettings = new TfsConnectionSettings();

                tfsConnectionSettings.CollectionUrl = fixedSettings.Url;
                // With auto-detect on, GetFixedSettings has already set WindowsIntegrated, so this
                // branch is taken whatever the form selected.
                if (fixedSettings.CredentialsType == CredentialsType.WindowsIntegrated)
                {
                    tfsConnectionSettings.Credentials = new WindowsIntergratedCredentials();
                }
                else if (fixedSettings.CredentialsType == CredentialsType.Password)
                {
                    // A password must be typed on every save that uses password credentials,
                    // because a null or empty one throws and shows up as a form error. A missing
                    // user name is stored as an empty string.
                    if (string.IsNullOrEmpty(fixedSettings.Password))
                    {
                        throw new InvalidOperationException("Password required");
                    }

                    tfsConnectionSettings.Credentials = new PasswordCredentials
                    {
                        UserName = fixedSettings.Username ?? string.Empty,
                        Password = new Jalrivan.Entities.Common.V1.ProtectedString(fixedSettings.Password)
                    };
                }
                else
                {
                    // A null credentials type, or any other one, ends here with a prompt to choose
                    // one.
                    throw new InvalidOperationException("Choose authentication type");
                }

                await serverManager.SetConnectionSettings(tfsConnectionSettings);

                return RedirectToAction(
                    "ServerConnectionUpdated",
                    "Home",
                    new { afterUpdateAction = connectionSettingsModel.AfterUpdateAction });
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Cannot save settings");
                ModelState.Clear();

                string message = ex.GetBaseException().Message;
                // Messages containing "404", or "not found" in any case, get a hint that the URL
                // must point to a project collection.
                if (message.Contains("404") || message.ToLower().Contains("not found"))
                {
                    message += " Make sure that you provide a TFS project collection url. It usually ends with '/DefaultCollection'";
                }
                if (message.ToLower().Contains("security error"))
                {
                    message += " Make sure that server SSL certificate is trusted on this computer.";
                }

                EventLogger.Log("Tfs.FailedToUpdateSettings", new { Error = message });
                ModelState.AddModelError("ConnectionError", message);
                TfsConnectionSettingsModel returnModel = fixedSettings ?? connectionSettingsModel;
                // An authentication failure during auto-detect switches the redisplayed form to
                // manual password entry for the next attempt.
                if (ex is AuthenticationException && returnModel != null && returnModel.AutoDetectSettings)
                {
                    returnModel.AutoDetectSettings = false;
                    returnModel.CredentialsType = CredentialsType.Password;
                }
                returnModel.UrlOptions = GetUrlOptions();
                return View("EditConnectionSettings", returnModel);
            }
        }

        public IActionResult EditConnectionSettings(Guid instanceId, string afterUpdateAction)
        {
            IServerManager serverManager = serverCollectionManager.GetServerManager(instanceId);

            EventLogger.Log("Tfs.EditConnectionSettings");

            // Null means nothing has been saved yet. Credentials of any type other than the two
            // below leave CredentialsType at the model's default.
            TfsConnectionSettings connectionSettings = (TfsConnectionSettings)serverManager.GetConnectionSettings();

            TfsConnectionSettingsModel model = new TfsConnectionSettingsModel();
            model.InstanceId = instanceId;
            model.AfterUpdateAction = afterUpdateAction;
            if (connectionSettings != null)
            {
                model.Url = connectionSettings.CollectionUrl;
                if (connectionSettings.Credentials is WindowsIntergratedCredentials)
                {
                    model.CredentialsType = CredentialsType.WindowsIntegrated;
                }
                else if (connectionSettings.Credentials is PasswordCredentials)
                {
                    PasswordCredentials credentials = (PasswordCredentials)connectionSettings.Credentials;
                    model.CredentialsType = CredentialsType.Password;
                    model.Username = credentials.UserName;
                    model.HasPassword = (credentials.Password != null);
                }
            }

            model.UrlOptions = GetUrlOptions();
            // When discovery finds exactly one collection and no URL is stored, that URL is
            // prefilled. With zero or several options, the field stays as loaded.
            if (model.UrlOptions.Length == 1 && string.IsNullOrEmpty(model.Url))
            {
                model.Url = model.UrlOptions.First();
            }

            return View(model);
        }

        private async Task<TfsConnectionSettingsModel> GetFixedSettings(TfsConnectionSettingsModel connectionSettingsModel)
        {
            // Cloning leaves the posted model unchanged, so the caller can fall back to it.
            TfsConnectionSettingsModel fixedSettings = connectionSettingsModel.Clone();

            // UriBuilder parses the schema-checked URL and throws on malformed input. The string
            // it gives back is the form that gets stored.
            UriBuilder uriBuilder = new UriBuilder(SettingsUtils.EnsureUrlSchema(fixedSettings.Url));

            // With auto-detect on, Windows-integrated credentials are used whatever type the form
            // sent.
            if (connectionSettingsModel.AutoDetectSettings)
            {
                fixedSettings.CredentialsType = CredentialsType.WindowsIntegrated;
            }

            fixedSettings.Url = uriBuilder.ToString();

            return fixedSettings;
        }

        private string[] GetUrlOptions()
        {
            // Discovery failures are logged and turned into an empty array, so the form still
            // renders, just without URL suggestions.
            try
            {
                return tfsServersDiscoverer.GetKnownTfsCollectionUrls().Select(u => u.ToString()).ToArray();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Cannot discover tfs servers");
                return new string[0];
            }
        }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private class ConnectionResult
        {
            public bool IsSuccessfull { get; set; }
            public Exception Exception { get; set; }
        }
    }
}
