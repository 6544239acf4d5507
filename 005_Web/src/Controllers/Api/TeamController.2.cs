using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Teams;
using Jalrivan.Service.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Web.Models.Account;
using Web.Services;
using Web.Services.Teams;
using Web.Utils;
using ServiceExceptionEntity = Jalrivan.Entities.ServerApi.ServiceException;

namespace Web.Controllers.Api
{
    [ResponseCache(NoStore = true)]
    [Route("/api/team/[Action]")]
    public class TeamController : Controller
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;
        private readonly IJalrivanTeamManager teamManager;
        private readonly IServerCollectionManager serverCollectionManager;
        private readonly IClientStateReporter clientStateReporter;

        public TeamController(
            IConfigurationManager configurationManager,
            IJalrivanTeamManager teamManager,
            IServerCollectionManager serverCollectionManager,
            IClientStateReporter clientStateReporter)
        {
            this.configurationManager = configurationManager;
            this.teamManager = teamManager;
            this.serverCollectionManager = serverCollectionManager;
            this.clientStateReporter = clientStateReporter;
        }

        [HttpPost]
        public async Task<IActionResult> CreateTeam([FromBody] CreateTeamModel model)
        {
            // Model.Name is logged before validation, so a null model would fail here rather than
            // in the model state check.
            Log.Debug("CreateTeam. Name: '{0}'", model.Name);
            ValidationUtils.EnsureValidModelState(ModelState);

            await teamManager.CreateTeam(model.Name, model.AutoApprovedDomain);

            // Invites are optional; a null or empty list creates the team without inviting anyone.
            if (!string.IsNullOrEmpty(model.EmailsToInvite))
            {
                // Invites are sent one at a time after the team exists; if one fails, the team and
                // earlier invites remain while later addresses are not invited.
                foreach (string email in EmailUtils.SplitEmails(model.EmailsToInvite))
                {
                    Log.Debug("Inviting {0}", email);
                    await teamManager.InviteTeamMember(email);
                }
            }

            return Ok();
        }

        public async Task<IActionResult> GetMyTeam()
        {
            Team team = await teamManager.GetMyTeam();
            if (team == null)
            {
                // A missing team is reported as 404 rather than an empty result, so callers must
                // treat NotFound as "no team".
                throw new ServiceExceptionEntity(HttpStatusCode.NotFound, "NotFound", "This user is not a member of a team");
            }

            return Json(team);
        }

        public async Task<IActionResult> DiscoverTeams()
        {
            List<TeamSuggestion> teams = await teamManager.DiscoverTeams();
            return Json(teams);
        }

        [HttpPost]
        public async Task<IActionResult> InviteTeamMembers([FromBody] InviteTeamMembersModel model)
        {
            Log.Debug("InviteTeamMembers. Emails: '{0}'", model.Emails);
            ValidationUtils.EnsureValidModelState(ModelState);

            foreach (string email in EmailUtils.SplitEmails(model.Emails))
            {
                Log.Debug("Inviting {0}", email);
                await teamManager.InviteTeamMember(email);
            }

            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> JoinTeam([FromBody] TeamIdModel model)
        {
            Log.Debug("JoinTeam. TeamId: '{0}'", model.TeamId);
            ValidationUtils.EnsureValidModelState(ModelState);

            await teamManager.JoinTeam(model.TeamId);
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> LeaveTeam()
        {
            Log.Debug("LeaveTeam");
            await teamManager.LeaveTeam();
            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> RequestTeamMembership([FromBody] TeamIdModel model)
        {
            Log.Debug("RequestTeamMembership. TeamId: '{0}'", model.TeamId);
            ValidationUtils.EnsureValidModelState(ModelState);

            await teamManager.RequestTeamMembership(model.TeamId);
            return Ok();
        }

        [HttpPost]
        public async Task AddTeamStatusToDashboard()
        {
            // Only one "jalrivan" server is kept: if one already exists this returns without
            // logging the event, reporting state or changing its settings, so a repeat call leaves
            // the dashboard as it is.
            if (GetJalrivanServerAdapter() != null)
            {
                Log.Info("Team status module already visible");
                return;
            }

            EventLogger.Log("Dashboard.AddTeamStatus", null);

            // A failure to report client state is logged and swallowed so that adding the team
            // status module still goes ahead.
            try
            {
                await clientStateReporter.SendReportIfChanged();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Cannot report client state");
            }

            // The "jalrivan" type string must match the one GetJalrivanServerAdapter searches for,
            // or later calls would add duplicates and hide would find nothing.
            IServerManager serverManager = serverCollectionManager.AddServer("jalrivan");

            // Connection settings are set before monitoring settings are read, since the settings
            // fetched next come from this server.
            await serverManager.SetConnectionSettings(new JalrivanServiceConnectionSettings());

            ServerMonitoringSettings monitoringSettings = await serverManager.GetMonitoringSettings(false);

            // Spaces whose TeamMembers is null are skipped; every listed member in the rest is
            // tracked, so the module shows the whole team at once.
            foreach (SpaceMonitoringSettings space in monitoringSettings.Spaces.Where(s => s.TeamMembers != null))
            {
                foreach (TeamMemberMonitoringSettings teamMember in space.TeamMembers)
                {
                    teamMember.IsTracked = true;
                }
            }

            monitoringSettings.Name = "My Team";

            await serverManager.SetMonitoringSettings(monitoringSettings);
        }

        [HttpPost]
        public async Task HideTeamStatusOnDashboard()
        {
            // The event is logged even when no team status module exists, and hiding then does
            // nothing.
            EventLogger.Log("Dashboard.HideTeamStatus", null);

            IServerManager jalrivanAdapter = GetJalrivanServerAdapter();
            if (jalrivanAdapter != null)
            {
                serverCollectionManager.RemoveServer(jalrivanAdapter.InstanceId);
            }
        }

        /// <summary>
        /// Returns the first server of type "jalrivan", or null when there is none; the add and
        /// hide actions both rely on this lookup.
        /// </summary>
        private IServerManager GetJalrivanServerAdapter()
        {
            return this.serverCollectionManager.GetServers().FirstOrDefault(s => s.ServerType == "jalrivan");
        }
    }
}
