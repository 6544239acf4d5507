using System;
using System.Threading.Tasks;
using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Web.Models;
using Web.Services;
using Web.Utils;

namespace Web.Controllers
{
    /// <summary>
    /// The connection form of a server reached with an address and a personal access token (GitLab,
    /// GitHub). The server checks the token before it is saved; on any failure the form is shown
    /// again with the error.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public abstract class TokenConnectionController<TSettings> : Controller
        where TSettings : class, IConnectionSettings, new()
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IServerCollectionManager serverCollectionManager;

        protected TokenConnectionController(IServerCollectionManager serverCollectionManager)
        {
            this.serverCollectionManager = serverCollectionManager;
        }

        private string Name => GetType().Name.Replace("Controller", "");

        protected abstract string GetUrl(TSettings settings);

        protected abstract void SetUrlAndToken(TSettings settings, string url, TokenCredentials token);

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId, TokenConnectionSettingsModel connectionSettingsModel)
        {
            try
            {
                var serverManager = serverCollectionManager.GetServerManager(instanceId);
                EventLogger.Log(Name + ".UpdatingSettings");
                if (string.IsNullOrEmpty(connectionSettingsModel.Token))
                {
                    throw new ArgumentException("Token required");
                }

                var settings = new TSettings();
                SetUrlAndToken(settings,
                    SettingsUtils.EnsureUrlSchema(connectionSettingsModel.Url.Trim().TrimEnd('/')),
                    new TokenCredentials(connectionSettingsModel.Token));
                await serverManager.SetConnectionSettings(settings);

                return RedirectToAction("ServerConnectionUpdated", "Home", new { afterUpdateAction = connectionSettingsModel.AfterUpdateAction });
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Cannot save settings");
                var message = ex.GetBaseException().Message;
                EventLogger.Log(Name + ".FailedToUpdateSettings", new { message });
                ModelState.AddModelError("ConnectionError", message);
                return View("EditConnectionSettings", connectionSettingsModel);
            }
        }

        public IActionResult EditConnectionSettings(Guid instanceId, string afterUpdateAction)
        {
            var serverManager = serverCollectionManager.GetServerManager(instanceId);
            EventLogger.Log(Name + ".EditConnectionSettings");
            var settings = (TSettings)serverManager.GetConnectionSettings() ?? new TSettings();
            return View(new TokenConnectionSettingsModel
            {
                InstanceId = instanceId,
                AfterUpdateAction = afterUpdateAction,
                Url = GetUrl(settings)
            });
        }
    }
}
