/*
 * Serves the AppVeyor connection-settings form for one server instance and saves a submitted API
 * token. Both actions get the instance's server manager from the collection manager. The POST
 * action builds settings from the token and verifies the connection before storing it, then
 * redirects to the build settings page. An invalid model or any thrown error re-renders the same
 * form with the message attached to model state.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Jalrivan.Entities.Connector.V1;
using NLog;
using Web.Common;
using Web.Services;
using Web.Services.Appveyor;
using Web.Utils;
using Web.Models.AppVeyor;

namespace Web.Controllers
{
    [Route("/appveyor/[action]", Order = 2)]
    [Route("/appveyor/{instanceId}/[action]", Order = 1)]
    public partial class AppVeyorController : Controller
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;
        private readonly IServerCollectionManager serverCollectionManager;

        public AppVeyorController(IConfigurationManager configurationManager, IServerCollectionManager serverCollectionManager)
        {
            this.configurationManager = configurationManager;
            this.serverCollectionManager = serverCollectionManager;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId, AppVeyorConnectionSettingsModel connectionSettingsModel)
        {
            if (!ModelState.IsValid)
            {
                EventLogger.Log("AppVeyor.InvalidSettings", null);
                return View("EditConnectionSettings", connectionSettingsModel);
            }

            try
            {
                var serverManager = serverCollectionManager.GetServerManager(instanceId);
                var settings = new AppVeyorConnectionSettings
                {
                    Credentials = new TokenCredentials(connectionSettingsModel.ApiToken)
                };
                // Verification runs before saving, so a token the server rejects throws here and
                // is never stored.
                await serverManager.VerifyConnection(settings);
                await serverManager.SetConnectionSettings(settings);
                return RedirectToAction("EditBuildSettings", "Servers", new { instanceId = serverManager.InstanceId });
            }
            catch (Exception exception)
            {
                Log.Warn(exception, "Cannot save settings");
                // GetBaseException unwraps to the innermost exception, so the form shows the root
                // cause rather than a wrapper's message.
                var error = exception.GetBaseException().Message;
                EventLogger.Log("AppVeyor.FailedToUpdateSettings", new { error });
                ModelState.AddModelError("ConnectionError", error);
                return View("EditConnectionSettings", connectionSettingsModel);
            }
        }

        public IActionResult EditConnectionSettings(Guid instanceId)
        {
            EventLogger.Log("AppVeyor.EditConnectionSettings", null);
            var serverManager = serverCollectionManager.GetServerManager(instanceId);
            // A null result passes this cast, but a stored settings object of another type makes
            // it throw InvalidCastException.
            var settings = (AppVeyorConnectionSettings)serverManager.GetConnectionSettings();
            var connectionSettingsModel = new AppVeyorConnectionSettingsModel();
            // The form always starts empty, so a stored token is never sent back to the page.
            return View(connectionSettingsModel);
        }
    }
}
