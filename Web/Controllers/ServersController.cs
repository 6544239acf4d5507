/*
 * Handles requests about configured build servers, each picked by an instanceId that comes from
 * the path under the first route or from the query string under the second. Every action resolves
 * an IServerManager through serverCollectionManager and then redirects, returns JSON or forwards
 * posted settings. Edit picks between the build settings page and a per-type connection editor,
 * depending on whether the server reports Online. EditConnectionSettings does the per-type
 * dispatch to other controllers. The JSON getters and setters serve the settings page, and
 * SetOrder hands a new ordering of instances to the collection manager.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Monitoring.V2;
using Microsoft.AspNetCore.Mvc;
using Web.Utils;
using Web.Services;
using Web.ViewModels;
using JetBrains.Annotations;
using NLog;

namespace Web.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("/servers/{instanceId}/[action]", Order = 1)]
    [Route("/servers/[action]", Order = 2)]
    public partial class ServersController : Controller
    {
        /// <summary>
        /// Supplies the per-instance IServerManager to every action and receives the instance
        /// ordering posted to SetOrder.
        /// </summary>
        private readonly IServerCollectionManager serverCollectionManager;

        /// <summary>
        /// Reads the current status with one call to the server manager. Only Online leads to the
        /// build settings, and every other ServerStatus value sends the user to the connection
        /// editor so the connection can be fixed first.
        /// </summary>
        public async Task<IActionResult> Edit(Guid instanceId, string afterUpdateAction)
        {
            var serverManager = GetServerManager(instanceId);
            ServerViewModel serverViewModel = await serverManager.GetServerViewModel();
            if (serverViewModel.ServerStatus == ServerStatus.Online)
            {
                // server connection is ok, so allow user to edit build exclusions on the fly
                return await EditBuildSettings(instanceId);
            }

            return EditConnectionSettings(instanceId, afterUpdateAction);
        }

        public async Task<IActionResult> EditBuildSettings(Guid instanceId)
        {
            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Builds.EditBuildSettings", new {Server = serverManager.ServerType});

            // The build settings editor is reached through the root page with page and instanceId
            // in the query string, e.g. /?page=ServerSettings&instanceId=<guid>.
            var url = $"/?page=ServerSettings&instanceId={instanceId}";
            return Redirect(url);
        }

        public IActionResult EditConnectionSettings(Guid instanceId, string afterUpdateAction)
        {
            var serverManager = GetServerManager(instanceId);
            // Lower-casing makes the matches below case-insensitive: a ServerType of "TeamCity"
            // becomes "teamcity" and is sent to TeamCityController.EditConnectionSettings.
            string serverType = serverManager.ServerType.ToLower();
            // instanceId fills the {instanceId} segment of the target controller's first route,
            // and afterUpdateAction is passed on so that controller can keep it in its form model.
            var query = new { instanceId = instanceId, afterUpdateAction = afterUpdateAction };

            if (serverType == "tfs")
            {
                IConnectionSettings connectionSettings = serverManager.GetConnectionSettings();
                // A "tfs" server saved with token credentials is edited in the Vsts form. Null
                // settings or any other credentials type fall back to the Tfs form.
                if (connectionSettings != null && connectionSettings.CredentialsType == CredentialsType.Token)
                {
                    return RedirectToAction("EditConnectionSettings", "Vsts", query);
                }
                else
                {
                    return RedirectToAction("EditConnectionSettings", "Tfs", query);
                }
            }

            if (serverType == "vsts")
            {
                return RedirectToAction("EditConnectionSettings", "Vsts", query);
            }
            if (serverType == "appveyor")
            {
                return RedirectToAction("EditConnectionSettings", "AppVeyor", query);
            }
            if (serverType == "jenkins")
            {
                return RedirectToAction("EditConnectionSettings", "Jenkins", query);
            }
            if (serverType == "travis")
            {
                return RedirectToAction("EditConnectionSettings", "Travis", query);
            }
            if (serverType == "teamcity")
            {
                return RedirectToAction("EditConnectionSettings", "TeamCity", query);
            }
            // This branch and the next accept two spellings: the short code and the lower-cased
            // enum name, such as "compatibleserver".
            if (serverType == "cs" || serverType == ConnectionSettingType.CompatibleServer.ToString().ToLower())
            {
                return RedirectToAction("EditConnectionSettings", "CompatibleServer", query);
            }
            // This type has no connection editor, so the user is only warned through the log and
            // sent back to the root page.
            if (serverType == "jalrivan" || serverType == ConnectionSettingType.JalrivanService.ToString().ToLower())
            {
                Log.Warn("Team status configuration problem. Try hiding/showing it again.");
                return Redirect("/");
            }
            if (serverType == "gitlab")
            {
                return RedirectToAction("EditConnectionSettings", "Gitlab", query);
            }
            if (serverType == "github")
            {
                return RedirectToAction("EditConnectionSettings", "Github", query);
            }
            if (serverType == "jira")
            {
                return RedirectToAction("EditConnectionSettings", "Jira", query);
            }

            // Any type string not matched above ends here, so a new server type needs its own
            // branch above.
            throw new ArgumentException("Unknown module type: " + serverManager.ServerType);
        }

        public async Task<IActionResult> GetServerConnectionInfo(Guid instanceId)
        {
            var serverManager = GetServerManager(instanceId);
            ServerConnectionInfo serverConnectionInfo = await serverManager.GetServerConnectionInfo();

            // otherwise C# serializer / js deserializer make data broken in case of null
            if (serverConnectionInfo == null)
            {
                serverConnectionInfo = new ServerConnectionInfo();
            }

            // Uses the same formatted serializer settings as GetMonitoringSettings, so both
            // endpoints produce JSON in the same shape.
            return Json(serverConnectionInfo, JsonSerializerUtils.FormattedSettings);
        }

        public async Task<IActionResult> GetMonitoringSettings(Guid instanceId, bool forceRefresh = false)
        {
            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Builds.EditMonitoringSettings", new {Server = serverManager.ServerType, forceRefresh});

            // forceRefresh defaults to false, is passed straight through, and is also recorded in
            // the event logged above.
            ServerMonitoringSettings aggregatedSettings = await serverManager.GetMonitoringSettings(forceRefresh);

            return Json(aggregatedSettings, JsonSerializerUtils.FormattedSettings);
        }

        [HttpPost]
        [UsedImplicitly]
        public async Task<IActionResult> SetMonitoringSettings(Guid instanceId, [FromBody]ServerMonitoringSettings settings)
        {
            // A body that binds to null, or one without ServerUri, throws before any server
            // manager is looked up. Nothing is then logged or saved for that request.
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            if (settings.ServerUri == null)
            {
                throw new ArgumentNullException("ServerUri");
            }

            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Builds.SetMonitoringSettings", new {Server = serverManager.ServerType});

            await serverManager.SetMonitoringSettings(settings);

            return Ok();
        }

        /// <summary>
        /// Does exactly what SetMonitoringSettings does, down to the event name it logs, under a
        /// second action name.
        /// </summary>
        [HttpPost]
        [UsedImplicitly]
        public async Task<IActionResult> SetServerSettings(Guid instanceId, [FromBody]ServerMonitoringSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            if (settings.ServerUri == null)
            {
                throw new ArgumentNullException("ServerUri");
            }

            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Builds.SetMonitoringSettings", new { Server = serverManager.ServerType });

            await serverManager.SetMonitoringSettings(settings);

            return Ok();
        }

        [HttpPost]
        [UsedImplicitly]
        public IActionResult SetOrder([FromBody]List<Guid> instanceOrder)
        {
            if (instanceOrder == null)
            {
                throw new ArgumentNullException("instanceOrder");
            }
            // The posted list of instance ids is handed over as is. An empty list is passed on,
            // and only null is rejected.
            serverCollectionManager.SetOrder(instanceOrder);
            return Ok();
        }

        /// <summary>
        /// The single lookup point used by every action in this controller.
        /// </summary>
        private IServerManager GetServerManager(Guid instanceId)
        {
            return serverCollectionManager.GetServerManager(instanceId);
        }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    }
}
