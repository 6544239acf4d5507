/*
 * Exposes team actions to the browser and manages the dashboard module that shows team status.
 * Team actions validate the posted model and forward it to the team manager, sending one
 * invitation per address for lists of emails. Adding the status module reports client state first,
 * then adds a server of type "jalrivan", gives it default connection settings and marks every
 * listed team member as tracked; hiding the module deletes that server. Both dashboard actions
 * find the module through GetJalrivanServerAdapter, which keys on the same type string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Teams;
using Jalrivan.Service.Common;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Web.Models.Account;
using Web.Services;
using Web.Utils;

namespace Web.Controllers.Api
{
    [Route("/api/team/[Action]")]
    [ResponseCache(NoStore = true)]
    public class TeamController : Controller
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IJalrivanTeamManager teamManager;
        private readonly IServerCollectionManager serverCollectionManager; 
        private readonly IClientStateReporter clientStateReporter;

        public TeamController(
            IJalrivanTeamManager teamManager,
            IServerCollectionManager serverCollectionManager,
            IClientStateReporter clientStateReporter)
        {
            this.teamManager = teamManager;
            this.serverCollectionManager = serverCollectionManager;
            this.clientStateReporter = clientStateReporter;
        }

        
        [HttpPost]
        public async Task<IActionResult> CreateTeam([FromBody] CreateTeamModel model)
        {
            // Logs before validation, so rejected requests still leave a trace.
            Log.Debug("CreateTeam. Name: '{0}'", model.Name);

            ValidationUtils.EnsureValidModelState(this.ModelState);

            // The team is created before any invitation. If an invitation throws, the team already
            // exists and the remaining addresses are not invited.
            await this.teamManager.CreateTeam(model.Name, model.AutoApprovedDomain);
            
            if (!string.IsNullOrEmpty(model.EmailsToInvite))
            {
                // An empty or null invite list skips this loop entirely, without calling
                // SplitEmails.
                foreach (var emailToInvite in EmailUtils.SplitEmails(model.EmailsToInvite))
                {
                    Log.Debug("Inviting {0}", emailToInvite);
                    await this.teamManager.InviteTeamMember(emailToInvite);
                }
            }

            return this.Ok();
        }

        [HttpGet]
        public async Task<ActionResult<Team>> GetMyTeam()
        {
            var team = await this.teamManager.GetMyTeam(false);
            return this.Json(team);            
        }

        [HttpGet]
        public async Task<ActionResult<List<TeamSuggestion>>> DiscoverTeams()
        {
            var teams = await this.teamManager.DiscoverTeams();
            return this.Json(teams);
        }

        [HttpPost]
        public async Task<IActionResult> InviteTeamMembers([FromBody] InviteTeamMembersModel model)
        {
            Log.Debug("InviteTeamMembers. Emails: '{0}'", model.Emails);

            ValidationUtils.EnsureValidModelState(this.ModelState);
            
            // Invitations go out one at a time in list order; a failure stops the loop and skips
            // every later address.
            foreach (var emailToInvite in EmailUtils.SplitEmails(model.Emails))
            {
                Log.Debug("Inviting {0}", emailToInvite);
                await this.teamManager.InviteTeamMember(emailToInvite);
            }

            return this.Ok();
        }

        [HttpPost]
        public async Task<IActionResult> JoinTeam([FromBody] TeamIdModel model)
        {
            Log.Debug("JoinTeam. TeamId: '{0}'", model.TeamId);

            ValidationUtils.EnsureValidModelState(this.ModelState);

            await this.teamManager.JoinTeam(model.TeamId);

            return this.Ok();
        }

        [HttpPost]
        public async Task<IActionResult> LeaveTeam()
        {
            Log.Debug("LeaveTeam");

            await this.teamManager.LeaveTeam();

            return this.Ok();
        }
        
        [HttpPost]
        public async Task<IActionResult> RequestTeamMembership([FromBody] TeamIdModel model)
        {
            Log.Debug("RequestTeamMembership. TeamId: '{0}'", model.TeamId);

            ValidationUtils.EnsureValidModelState(this.ModelState);

            await this.teamManager.RequestTeamMembership(model.TeamId);

            return this.Ok();
        }

        [HttpPost]
        public async Task AddTeamStatusToDashboard()
        {
            // Calling this twice does nothing the second time, since only one jalrivan adapter is
            // looked for and added.
            if (this.GetJalrivanServerAdapter() != null)
            {
                // Returns an empty success response without logging the dashboard event or adding
                // anything.
                Log.Info("Team status module already visible");
                return;
            }

            // The event is logged before the module is added, so it is recorded even if a later
            // step fails.
            EventLogger.Log("Dashboard.AddTeamStatus", null);

            // Immediately send current state to the server and therefore give a little more
            // time for client to get data from tfs and update the server. Otherwise we could
            // get empty state on dashboard
            try
            {
                await this.clientStateReporter.SendReportIfChanged();
            }
            catch (Exception ex)
            {
                // A failed report is only logged, and the module is still added.
                Log.Warn(ex, "Cannot report client state");
            }
            
            // The type string must match the one GetJalrivanServerAdapter looks for, or the module
            // could be added more than once.
            var serverManager = this.serverCollectionManager.AddServer("jalrivan");

            // The new server gets default connection settings; this call's second argument is
            // passed as false.
            await serverManager.SetConnectionSettings(new JalrivanServiceConnectionSettings(), false);

            var settings = await serverManager.GetMonitoringSettings(false);

            // Spaces without a team member list are skipped, so the inner loop never iterates a
            // null collection.
            foreach (var spaceSettings in settings.Spaces.Where(s => s.TeamMembers != null))
            {
                foreach (var teamMemberSettings in spaceSettings.TeamMembers)
                {
                    // Every listed member is tracked, so the module starts showing the whole team.
                    teamMemberSettings.IsTracked = true;
                }
            }

            settings.Name = "My Team";

            // The edited settings, including the name "My Team", take effect only when they are
            // written back here.
            await serverManager.SetMonitoringSettings(settings);
        }

        [HttpPost]
        public async Task HideTeamStatusOnDashboard()
        {
            EventLogger.Log("Dashboard.HideTeamStatus", null);

            // Hiding a module that is not present does nothing beyond logging the event.
            var existingTeamAdapter = this.GetJalrivanServerAdapter();
            if (existingTeamAdapter != null)
            {
                this.serverCollectionManager.DeleteServer(existingTeamAdapter.InstanceId);
            }
        }

        private IServerManager GetJalrivanServerAdapter()
        {
            // Servers that are not yet configured count as well, so a just-added module is still
            // found and is not added a second time.
            return this.serverCollectionManager.GetServersIncludingNotConfigured().FirstOrDefault(s => s.ServerType == "jalrivan");
        }
    }
}
