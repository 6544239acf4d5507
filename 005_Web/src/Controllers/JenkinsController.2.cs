using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Web.Common;
using Web.Models.Jenkins;
using Web.Services;
using Web.Services.Jenkins;
using Web.Utils;

namespace Web.Controllers
{
    [Route("/jenkins/{instanceId}/[action]", Order = 1)]
    [Route("/jenkins/[action]", Order = 2)]
    public partial class JenkinsController : Controller
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        public JenkinsController(IConfigurationManager configurationManager, IServerCollectionManager serverCollectionManager)
        {
            this.configurationManager = configurationManager;
            this.serverCollectionManager = serverCollectionManager;
        }

        [HttpPost]
        public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId, JenkinsConnectionSettingsModel connectionSettingsModel)
        {
            if (!ModelState.IsValid)
            {
                EventLogger.Log("Jenkins.InvalidSettings");

                return View("EditConnectionSettings", connectionSettingsModel);
            }

            JenkinsConnectionSettingsModel fixedSettings = null;

            try
            {
                var serverManager = serverCollectionManager.GetServerManager(instanceId);

                fixedSettings = connectionSettingsModel.Clone();
                fixedSettings.Url = SettingsUtils.EnsureUrlSchema(fixedSettings.Url.Trim().TrimEnd('/'));

                EventLogger.Log("Jenkins.UpdatingSettings", new { CredentialsType = fixedSettings.CredentialsType.ToString() });

                JenkinsConnectionSettings connectionSettings = new JenkinsConnectionSettings();
                connectionSettings.ServerUrl = fixedSettings.Url;
                if (fixedSettings.CredentialsType == CredentialsType.Password)
                {
                    if (String.IsNullOrEmpty(fixedSettings.Username))
                    {
                        throw new ArgumentException("User name required");
                    }
                    if (String.IsNullOrEmpty(fixedSettings.Password))
                    {
                        throw new ArgumentException("Password required");
                    }
                    connectionSettings.Credentials = new PasswordCredentials
                    {
                        UserName = fixedSettings.Username,
                        Password = new ProtectedString(fixedSettings.Password)
                    };
                }

                await serverManager.SetConnectionSettings(connectionSettings);

                return RedirectToAction("EditBuildSettings",
                    "Servers"
                    , new { instanceId = serverManager.InstanceId });
            }
            catch (Exception e)
            {
                Log.Warn(e, "Cannot save settings");

                ModelState.Clear();

                var error = e.GetBaseException().Message;

                if (error.ToLower().Contains("security error"))
                {
                    error += " Make sure that server SSL certificate is trusted on this computer.";
                }

                EventLogger.Log("Jenkins.FailedToUpdateSettings", new { error });

                ModelState.AddModelError("ConnectionError", error);

                return View("EditConnectionSettings", fixedSettings);
            }
        }

        public IActionResult EditConnectionSettings(Guid instanceId)
        {
            var server = serverCollectionManager.GetServerManager(instanceId);

            EventLogger.Log("Jenkins.EditConnectionSettings");

            JenkinsConnectionSettings connectionSettings = (JenkinsConnectionSettings)server.GetConnectionSettings();

            JenkinsConnectionSettingsModel model = new JenkinsConnectionSettingsModel();
            if (connectionSettings != null)
            {
                model.Url = connectionSettings.ServerUrl;
                if (connectionSettings.Credentials != null)
                {
                    PasswordCredentials credentials = connectionSettings.Credentials;
                    model.CredentialsType = CredentialsType.Password;
                    model.Username = credentials.UserName;
                    model.HasPassword = credentials.Password != null;
                }
                else
                {
                    model.CredentialsType = CredentialsType.Anonymous;
                }
            }

            return View(model);
        }
    }
}
