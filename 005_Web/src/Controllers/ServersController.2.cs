using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrivan;
using Jalrivan.Common;
using Jalrivan.Entities;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Web.Models.Build;
using Web.Models.Servers;
using Web.Services;
using Web.Services.Spaces;
using Web.Utils;
using Web.ViewModels;

namespace Web.Controllers {
    [Route("/servers/{instanceId}/[action]", Order = 1)]
    [Route("/servers/[action]", Order = 2)]
    [Route("/api/servers/{instanceId}/[action]", Order = 3)]
    [Route("/api/servers/[action]", Order = 4)]
    public partial class ServersController : Controller {
        private static Logger Log = LogManager.GetCurrentClassLogger();

        public ServersController(
            IConfigurationManager configurationManager,
            IServerCollectionManager serverCollectionManager,
            ISharedStateManager sharedStateManager,
            IClientStateReporter clientStateReporter) {
            this.configurationManager = configurationManager;
            this.serverCollectionManager = serverCollectionManager;
            this.sharedStateManager = sharedStateManager;
            this.clientStateReporter = clientStateReporter;
        }

        /// <summary>
        /// Only an Online server goes to build settings; any other status opens connection
        /// settings, so a server that cannot be reached lands where its address or credentials can
        /// be changed.
        /// </summary>
        public async Task<IActionResult> Edit(Guid instanceId) {
            var serverManager = GetServerManager(instanceId);
            var viewModel =
                await serverManager.GetServerViewModel();
            if (viewModel.ServerStatus == ServerStatus.Online)
                return await EditBuildSettings(instanceId);
            return EditConnectionSettings(instanceId);
        }

        public async Task<IActionResult> EditBuildSettings(Guid instanceId) {
            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Builds.EditBuildSettings", new {serverManager.ServerType});
            return Redirect($"/app.html?page=ServerSettings&instanceId={instanceId}");
        }

        public IActionResult EditConnectionSettings(Guid instanceId) {
            var serverManager = GetServerManager(instanceId);
            // ServerType is lowercased first, so "TeamCity" and "teamcity" reach the same
            // controller. A type not listed here falls through to the ArgumentException below.
            switch (serverManager.ServerType.ToLower()) {
                case "tfs": return RedirectToAction("EditConnectionSettings", "Tfs");
                case "vsts": return RedirectToAction("EditConnectionSettings", "Vsts");
                case "appveyor": return RedirectToAction("EditConnectionSettings", "AppVeyor");
                case "jenkins": return RedirectToAction("EditConnectionSettings", "Jenkins");
                case "travis": return RedirectToAction("EditConnectionSettings", "Travis");
                case "teamcity": return RedirectToAction("EditConnectionSettings", "TeamCity");
                case "cs": return RedirectToAction("EditConnectionSettings", "CompatibleServer");
                // The "jalrivan" type has no connection page, so the user is sent to the root
                // after a warning instead of getting an exception.
                case "jalrivan":
                    Log.Warn("Team status configuration problem. Try hiding/showing it again.");
                    return Redirect("/");
            }

            throw new ArgumentException("Unknown module type: " + serverManager.ServerType);
        }

        public async Task<IActionResult> GetServerConnectionInfo(Guid instanceId) {
            var serverManager = GetServerManager(instanceId);
            var connectionInfo = await serverManager.GetServerConnectionInfo();
            // A null connection info becomes an empty ServerConnectionInfo, so the client always
            // receives a JSON object rather than null.
            return Json(connectionInfo ?? new ServerConnectionInfo(), JsonSerializerUtils.FormattedSettings);
        }

        public async Task<IActionResult> GetMonitoringSettings(Guid instanceId, bool forceRefresh = false) {
            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Builds.EditMonitoringSettings", new {serverManager.ServerType, forceRefresh});
            var settings = await serverManager.GetMonitoringSettings(forceRefresh);
            return Json(settings, JsonSerializerUtils.FormattedSettings);
        }

        [HttpPost]
        public async Task<IActionResult> SetMonitoringSettings(
            Guid instanceId,
            [FromBody] ServerMonitoringSettings settings) {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            if (settings.ServerUri == null)
                throw new ArgumentNullException(nameof(ServerMonitoringSettings.ServerUri));

            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Builds.SetMonitoringSettings", new {serverManager.ServerType});
            // Settings are validated before any server manager is resolved, so a missing body or a
            // body without ServerUri fails with ArgumentNullException and nothing is looked up or
            // logged.
            await serverManager.SetMonitoringSettings(settings);
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> SetServerSettings(
            Guid instanceId,
            [FromBody] ServerMonitoringSettings settings) {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            // Same checks and the same downstream call as SetMonitoringSettings; the event is
            // logged under the monitoring-settings name, so both routes count as one event.
            if (settings.ServerUri == null)
                throw new ArgumentNullException(nameof(ServerMonitoringSettings.ServerUri));

            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Builds.SetMonitoringSettings", new { serverManager.ServerType });
            await serverManager.SetMonitoringSettings(settings);
            return Ok();
        }

        [HttpPost]
        public IActionResult SetOrder([FromBody] List<Guid> instanceOrder) {
            // Only a null list is rejected; an empty or partial list is passed to SetOrder as is.
            if (instanceOrder == null)
                throw new ArgumentNullException(nameof(instanceOrder));
            serverCollectionManager.SetOrder(instanceOrder);
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> AcknowledgeEntities(Guid instanceId,
            [FromBody] AcknowledgeEntitiesModel model) {
            var serverManager = GetServerManager(instanceId);
            // EntityUris may be null here; the null-conditional keeps logging from throwing, but
            // the null list is still passed on to Acknowledge. A null model itself is not guarded.
            EventLogger.Log("Server.Acknowledge", new {serverManager.ServerType, EntitiesCount = model.EntityUris?.Count});
            await serverManager.Acknowledge(model.EntityUris, model.ExpiresAt);
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> UnAcknowledgeEntities(Guid instanceId,
            [FromBody] UnAcknowledgeEntitiesModel model) {
            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Server.UnAcknowledge", new {serverManager.ServerType, EntitiesCount = model.EntityUris?.Count});
            await serverManager.UnAcknowledge(model.EntityUris);
            return Ok();
        }

        public async Task<IActionResult> StartInvestigation(Guid instanceId, string buildDefinitionUri) {
            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Build.StartInvestigation", new {serverManager.ServerType});
            await serverManager.StartInvestigation(EntityUri.Create(buildDefinitionUri));
            return Ok();
        }

        public async Task<IActionResult> StopMyInvestigations(Guid instanceId, string buildDefinitionUri) {
            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Build.StopMyInvestigations", new {serverManager.ServerType});
            await serverManager.StopMyInvestigations(EntityUri.Create(buildDefinitionUri));
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> ResumeInvestigation(Guid instanceId,
            [FromBody] ResumeInvestigationRequest request) {
            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Build.ResumeInvestigation", new {serverManager.ServerType});
            await serverManager.ResumeInvestigation(EntityUri.Create(request.EntityUri), request.InvestigationId);
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> SetInvestigationComment(Guid instanceId,
            [FromBody] SetInvestigationCommentRequest request) {
            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Build.SetInvestigationComment", new {serverManager.ServerType});
            await serverManager.SetInvestigationComment(EntityUri.Create(request.EntityUri), request.InvestigationId,
                request.Comment);
            return Ok();
        }

        public async Task<IActionResult> QueueNewBuild(Guid instanceId, string branchUri) {
            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Build.QueueNewBuild", new {serverManager.ServerType});
            // The cast throws InvalidCastException when the URI parses to some type other than a
            // branch, before anything is queued.
            var uri = (BuildBranchUri) EntityUri.Create(branchUri);
            await serverManager.QueueNewBuild(uri);
            // Refresh runs only after the queue call completes, so the returned state can include
            // the newly queued build.
            await serverManager.Refresh();
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> HideEntity(Guid instanceId, [FromBody] HideEntityRequestModel request) {
            var serverManager = GetServerManager(instanceId);
            var uri = EntityUri.Create(request.EntityUri);
            // The entity type is logged rather than the URI, so the event records what kind of
            // item was hidden without its identity.
            EventLogger.Log("Build.HideEntity", new {serverManager.ServerType, uri.Type});
            await serverManager.HideEntity(uri);
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> RestoreHiddenBranches(Guid instanceId,
            [FromBody] RestoreHiddenBranchesRequestModel request) {
            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Build.RestoreHiddenBranches", new {serverManager.ServerType});
            // Only a build URI is accepted; any other entity URI fails this cast.
            var uri = (BuildUri) EntityUri.Create(request.BuildUri);
            await serverManager.RestoreHiddenBranches(uri);
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> Refresh() {
            EventLogger.Log("Dashboard.Refresh", null);
            // Client state is reported before the refresh starts; TryUpdateClientState swallows
            // and logs its own errors, so a reporting failure never blocks the refresh.
            await TryUpdateClientState();
            // Every server refreshes at once and the request returns only after all have finished.
            // Task.WaitAll blocks the request thread rather than awaiting, and a failure in any
            // server surfaces as an AggregateException after the rest complete.
            Task.WaitAll(serverCollectionManager.GetServers().Select(s => s.Refresh()).ToArray());
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> ForceRefresh() {
            EventLogger.Log("Dashboard.ForceRefresh", null);
            await TryUpdateClientState();
            // Same as Refresh but calls ForceRefresh on each server, with the same blocking wait
            // and AggregateException behaviour.
            Task.WaitAll(serverCollectionManager.GetServers().Select(s => s.ForceRefresh()).ToArray());
            return Ok();
        }

        private IServerManager GetServerManager(Guid instanceId) {
            // Every action resolves its server through here, so what happens on an unknown
            // instanceId is decided by the collection manager.
            return serverCollectionManager.GetServerManager(instanceId);
        }

        private async Task TryUpdateClientState() {
            try {
                await clientStateReporter.SendReportIfChanged();
            }
            catch (Exception ex) {
                Log.Warn(ex, "Cannot update client state during refresh");
            }
        }
    }
}
