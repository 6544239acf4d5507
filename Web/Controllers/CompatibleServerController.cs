/*
 * Serves and saves connection settings for a server reached through the JalriVan protocol, one
 * instance at a time through the server collection manager. The POST action maps the form's URL
 * and chosen credentials kind onto a settings object, checks the connection, then stores it and
 * redirects to the build settings page. Any error re-renders the form with the message. The GET
 * action runs the mapping in reverse: it fills in the URL, credentials kind and username, but
 * exposes only whether a token or password exists, never the secret itself.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Jalrivan.Entities.Connector.V1;
using NLog;
using Newtonsoft.Json;
using Web.Common;
using Web.Models.JalriVanCompatible;
using Web.Services;
using Web.Utils;

namespace Web.Controllers
{
    [Route("/CompatibleServer/[action]", Order = 2)]
    [Route("/CompatibleServer/{instanceId}/[action]", Order = 1)]
    public partial class CompatibleServerController : Controller
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;
        private readonly IServerCollectionManager serverCollectionManager;

        public CompatibleServerController(IConfigurationManager configurationManager, IServerCollectionManager serverCollectionManager)
        {
            this.configurationManager = configurationManager;
            this.serverCollectionManager = serverCollectionManager;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId, CompatibleServerConnectionSettingsModel connectionSettingsModel)
        {
            if (!ModelState.IsValid)
            {
                EventLogger.Log("CompatibleServer.InvalidSettings", null);
                return View("EditConnectionSettings", connectionSettingsModel);
            }

            try
            {
                var serverManager = serverCollectionManager.GetServerManager(instanceId);
                var settings = new CompatibleServerConnectionSettings
                {
                    Url = connectionSettingsModel.Url
                };
                // CredentialsType is nullable, so .Value throws InvalidOperationException when it
                // is unset; because that happens inside the try, it is shown as a form error like
                // any connection failure.
                switch (connectionSettingsModel.CredentialsType.Value)
                {
                    case CredentialsType.Password:
                        settings.Credentials = new PasswordCredentials(connectionSettingsModel.Username, connectionSettingsModel.Password);
                        break;
                    case CredentialsType.Token:
                        settings.Credentials = new TokenCredentials(connectionSettingsModel.Token);
                        break;
                    case CredentialsType.Anonymous:
                        // Anonymous is stored as null credentials, which EditConnectionSettings
                        // reads back as Anonymous.
                        settings.Credentials = null;
                        break;
                    default:
                        // Reached for an enum value with no named case; the catch below turns it
                        // into a form error.
                        throw new InvalidOperationException("Unexpected credentials type");
                }
                // Checking first keeps settings that fail to connect from replacing the stored
                // ones.
                await serverManager.VerifyConnection(settings);
                await serverManager.SetConnectionSettings(settings);
                return RedirectToAction("EditBuildSettings", "Servers", new { instanceId = serverManager.InstanceId });
            }
            catch (Exception exception)
            {
                Log.Warn(exception, "Cannot save settings");
                var baseException = exception.GetBaseException();
                var error = baseException.Message;
                // A JSON parse failure suggests the URL answered with something other than
                // protocol JSON, so a hint is appended to the message.
                if (baseException is JsonException)
                {
                    error += " Make sure that url is correct and points to endpoint that implements JalriVan protocol.";
                }
                EventLogger.Log("JalrivanCompatibleServer.FailedToUpdateSettings", new { error });
                ModelState.AddModelError("ConnectionError", error);
                return View("EditConnectionSettings", connectionSettingsModel);
            }
        }

        public IActionResult EditConnectionSettings(Guid instanceId)
        {
            EventLogger.Log("CompatibleServer.EditConnectionSettings", null);
            var serverManager = serverCollectionManager.GetServerManager(instanceId);
            // Null when nothing has been saved yet; a stored settings object of another type makes
            // this cast throw.
            var settings = (CompatibleServerConnectionSettings)serverManager.GetConnectionSettings();
            var connectionSettingsModel = new CompatibleServerConnectionSettingsModel();
            if (settings != null)
            {
                connectionSettingsModel.Url = settings.Url;
                // Null credentials map back to Anonymous, mirroring how UpdateConnectionSettings
                // saves that choice.
                if (settings.Credentials == null)
                {
                    connectionSettingsModel.CredentialsType = CredentialsType.Anonymous;
                }
                else if (settings.Credentials is TokenCredentials)
                {
                    var tokenCredentials = (TokenCredentials)settings.Credentials;
                    connectionSettingsModel.CredentialsType = CredentialsType.Token;
                    // Only the token's presence reaches the view. For example, a stored token
                    // gives HasToken true while the token field stays empty.
                    connectionSettingsModel.HasToken = tokenCredentials.Token != null;
                }
                else if (settings.Credentials is PasswordCredentials)
                {
                    var passwordCredentials = (PasswordCredentials)settings.Credentials;
                    connectionSettingsModel.CredentialsType = CredentialsType.Password;
                    connectionSettingsModel.Username = passwordCredentials.UserName;
                    // The username is shown again, but the password is reduced to a flag the same
                    // way as the token.
                    connectionSettingsModel.HasPassword = passwordCredentials.Password != null;
                }
                else
                {
                    // An unrecognised credentials class falls back to Anonymous instead of failing
                    // the page.
                    connectionSettingsModel.CredentialsType = CredentialsType.Anonymous;
                }
            }
            else
            {
                // With no stored settings, the form opens on Anonymous with an empty URL.
                connectionSettingsModel.CredentialsType = CredentialsType.Anonymous;
            }

            return View(connectionSettingsModel);
        }
    }
}
