/*
 * Shows and saves the TeamCity connection for one server instance. EditConnectionSettings turns
 * the stored TeamCityConnectionSettings into a form model. The posted form comes back to
 * UpdateConnectionSettings, which normalizes the URL, builds new settings and hands them to the
 * instance's IServerManager. On success the user goes to Home.ServerConnectionUpdated with the
 * afterUpdateAction carried through the form. On any failure the same form is shown again with the
 * error under the ConnectionError key.
 */
using System;
using System.Threading.Tasks;
using Jalrivan.Entities.Common.V1;
using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.Mvc;
using Web.Models.TeamCity;
using Web.Utils;
using Web.Services;
using NLog;

namespace Web.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("/teamcity/{instanceId}/[action]", Order = 1)]
    [Route("/teamcity/[action]", Order = 2)]
    public class TeamCityController : Controller
    {
        private readonly IConfigurationManager configurationManager;
        private readonly IServerCollectionManager serverCollectionManager;

        public TeamCityController(IConfigurationManager configurationManager,
                                  IServerCollectionManager serverCollectionManager)
        {
            this.configurationManager = configurationManager;
            this.serverCollectionManager = serverCollectionManager;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId, TeamCityConnectionSettingsModel connectionSettingsModel)
        {
            // Validation errors redisplay the form as posted, without building or saving any
            // settings.
            if (!ModelState.IsValid)
            {
                EventLogger.Log("TeamCity.InvalidSettings");
                return View("EditConnectionSettings", connectionSettingsModel);
            }

            TeamCityConnectionSettingsModel fixedSettings = null;

            try
            {
                IServerManager serverManager = serverCollectionManager.GetServerManager(instanceId);

                // Working on a clone leaves the posted model untouched, so the catch block can
                // still fall back to it.
                fixedSettings = connectionSettingsModel.Clone();
                // Whitespace and trailing slashes are removed before the schema check, so "
                // teamcity.local:8111/ " becomes "teamcity.local:8111" before it goes to
                // EnsureUrlSchema.
                fixedSettings.Url = SettingsUtils.EnsureUrlSchema(fixedSettings.Url.Trim().TrimEnd('/'));

                EventLogger.Log("TeamCity.UpdatingSettings", new { CredentialsType = fixedSettings.CredentialsType.ToString() });

                TeamCityConnectionSettings teamCityConnectionSettings = new TeamCityConnectionSettings();

                teamCityConnectionSettings.ServerUrl = fixedSettings.Url;
                // Any type other than Password leaves Credentials null. EditConnectionSettings
                // reads null credentials back as Anonymous.
                if (fixedSettings.CredentialsType == CredentialsType.Password)
                {
                    teamCityConnectionSettings.Credentials = new PasswordCredentials
                    {
                        UserName = fixedSettings.Username,
                        Password = new ProtectedString(fixedSettings.Password)
                    };
                }

                // Any exception from this call or from the URL handling above is caught below and
                // shown on the form instead of failing the request.
                await serverManager.SetConnectionSettings(teamCityConnectionSettings);

                return RedirectToAction("ServerConnectionUpdated", "Home",
                                        new { afterUpdateAction = connectionSettingsModel.AfterUpdateAction });
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Cannot save settings");
                // Clearing the model state drops the binding entries, so only the connection error
                // added below is displayed.
                ModelState.Clear();

                string message = ex.GetBaseException().Message;
                // Shows the message of the innermost exception. Text containing "security error",
                // in any case, gets an extra hint about trusting the server certificate.
                if (message.ToLower().Contains("security error"))
                {
                    message += " Make sure that server SSL certificate is trusted on this computer.";
                }

                EventLogger.Log("TeamCity.FailedToUpdateSettings", new { Error = message });
                ModelState.AddModelError("ConnectionError", message);
                // Falls back to the posted model when the failure happened before the clone or
                // inside it.
                return View("EditConnectionSettings", fixedSettings ?? connectionSettingsModel);
            }
        }

        public IActionResult EditConnectionSettings(Guid instanceId, string afterUpdateAction)
        {
            IServerManager serverManager = serverCollectionManager.GetServerManager(instanceId);

            EventLogger.Log("TeamCity.EditConnectionSettings");

            // The cast expects this instance to hold TeamCity settings. Null means nothing has
            // been saved yet.
            TeamCityConnectionSettings connectionSettings = (TeamCityConnectionSettings)serverManager.GetConnectionSettings();
            
            TeamCityConnectionSettingsModel model = new TeamCityConnectionSettingsModel();

            model.InstanceId = instanceId;
            model.AfterUpdateAction = afterUpdateAction;
            if (connectionSettings != null)
            {
                model.Url = connectionSettings.ServerUrl;
                if (connectionSettings.Credentials != null)
                {
                    PasswordCredentials credentials = connectionSettings.Credentials;
                    model.CredentialsType = CredentialsType.Password;
                    model.Username = credentials.UserName;
                    // Only the presence of a password goes into the model; the password value
                    // itself is not copied into it.
                    model.HasPassword = (credentials.Password != null);
                }
                else
                {
                    model.CredentialsType = CredentialsType.Anonymous;
                }
            }
            else
            {
                // With no saved settings, a new connection starts with the Password option
                // selected.
                model.CredentialsType = CredentialsType.Password;
            }
            return View(model);
        }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    }
}
