/*
 * Exposes HTTP endpoints under /api/servers that act either on one server instance chosen by the
 * instanceId route value or on every configured server. Each per-instance action gets the
 * instance's manager through GetServerManager, logs an event tagged with the server type, and
 * passes the request data to the manager, with string URIs turned into entity URIs by
 * EntityUri.Create. It then returns 200 OK. Refresh and ForceRefresh first try to send a client
 * state report, then refresh all configured servers and wait for them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrivan.Entities.Uri.V1;
using Microsoft.AspNetCore.Mvc;
using Web.Models.Build;
using Web.Models.Servers;
using Web.Services;
using Web.Utils;

namespace Web.Controllers {
    [Route("/api/servers/{instanceId}/[action]", Order = 3)]
    [Route("/api/servers/[action]", Order = 4)]
    public partial class ServersController : Controller {
        /// <summary>
        /// Used by TryUpdateClientState to send a client state report before each dashboard-wide
        /// refresh.
        /// </summary>
        private readonly IClientStateReporter clientStateReporter;

        public ServersController(
            IServerCollectionManager serverCollectionManager,
            IClientStateReporter clientStateReporter) {
            this.serverCollectionManager = serverCollectionManager;
            this.clientStateReporter = clientStateReporter;
        }

        [HttpPost]
        public async Task<IActionResult> AcknowledgeEntities(Guid instanceId,
            [FromBody] AcknowledgeEntitiesModel model) {
            var serverManager = GetServerManager(instanceId);
            // The null-conditional count lets a request with no EntityUris list be logged without
            // throwing. The null list is still passed on to Acknowledge unchanged.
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

        /// <summary>
        /// This action has no HTTP verb attribute, so it matches any method. buildDefinitionUri is
        /// bound from the query string or form rather than the body.
        /// </summary>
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
            // The cast throws InvalidCastException when the string parses to a URI of another
            // kind. Nothing is queued in that case.
            var uri = (BuildBranchUri) EntityUri.Create(branchUri);
            await serverManager.QueueNewBuild(uri);
            // The refresh starts only after the queue call has completed, so the state it reads
            // can already include the newly queued build.
            await serverManager.Refresh();
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> HideEntity(Guid instanceId, [FromBody] HideEntityRequestModel request) {
            var serverManager = GetServerManager(instanceId);
            // The URI is parsed before logging because the log entry records its Type. A string
            // that fails to parse therefore fails before any event is logged.
            var uri = EntityUri.Create(request.EntityUri);
            EventLogger.Log("Build.HideEntity", new {serverManager.ServerType, uri.Type});
            await serverManager.HideEntity(uri);
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> RestoreHiddenBranches(Guid instanceId,
            [FromBody] RestoreHiddenBranchesRequestModel request) {
            var serverManager = GetServerManager(instanceId);
            EventLogger.Log("Build.RestoreHiddenBranches", new {serverManager.ServerType});
            // As in QueueNewBuild, a URI that is not a BuildUri fails at this cast, before the
            // manager is called.
            var uri = (BuildUri) EntityUri.Create(request.BuildUri);
            await serverManager.RestoreHiddenBranches(uri);
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> Refresh() {
            EventLogger.Log("Dashboard.Refresh", null);
            // The report is attempted before the servers refresh. Any failure is only logged, so a
            // reporting problem never blocks the refresh itself.
            await TryUpdateClientState();
            // Every configured server refreshes at once and the request returns only after all
            // have finished. Task.WaitAll blocks the request thread rather than awaiting, and a
            // failure in any server surfaces as an AggregateException after the rest complete.
            Task.WaitAll((await serverCollectionManager.GetConfiguredServers()).Select(s => s.Refresh()).ToArray());
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> ForceRefresh() {
            EventLogger.Log("Dashboard.ForceRefresh", null);
            await TryUpdateClientState();
            // This works like Refresh but calls ForceRefresh on each server. It has the same
            // blocking wait and the same AggregateException behaviour when a server fails.
            Task.WaitAll((await serverCollectionManager.GetConfiguredServers()).Select(s => s.ForceRefresh()).ToArray());
            return Ok();
        }

        /// <summary>
        /// Catches every exception from SendReportIfChanged and logs it as a warning. The exception
        /// is not rethrown, so the calling action always continues.
        /// </summary>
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
