using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrivan.Entities;
using Jalrivan.Entities.Events.V1;
using Jalrivan.Entities.Teams;
using Jalrivan.Service.Clients.Events;
using Web.Common;

namespace Web.Services
{
    /// <summary>
    /// The team calls of the cloud service. The team id is kept in AppSettings.TeamId, saved
    /// through the configuration manager so the hub and the team data follow a change.
    /// </summary>
    public class JalrivanTeamManager : IJalrivanTeamManager
    {
        private const string Route = "/api/v1.0/teams/";
        private readonly IJalrivanServiceClient serviceClient;
        private readonly IConfigurationManager configurationManager;
        private readonly IClientHubConnection hubConnection;
        private IDisposable hubSubscription;

        /// <summary>
        /// The last team read, kept until a forced refresh, a change of TeamId, an invitation, a
        /// change of the team's members on the service (a team event from the hub) or a reconnect.
        /// </summary>
        private volatile Team myTeam;

        public JalrivanTeamManager(IJalrivanServiceClient serviceClient, IConfigurationManager configurationManager, IClientHubConnection hubConnection)
        {
            this.serviceClient = serviceClient;
            this.configurationManager = configurationManager;
            this.hubConnection = hubConnection;
            configurationManager.SettingsChanged += this.ConfigurationManagerOnSettingsChanged;
        }

        public event EventHandler TeamChanged;

        public void Start()
        {
            this.hubSubscription = this.hubConnection.SubscribeAndWatchEvent<Event>(
                hub => hub.SendAsync("SubscribeToTeamEvents"),
                "ReceiveTeamEvent",
                ev =>
                {
                    if (ev.Content is Team)
                    {
                        this.myTeam = null;
                        this.TeamChanged?.Invoke(this, EventArgs.Empty);
                    }

                    return Task.CompletedTask;
                }).GetAwaiter().GetResult();
            this.hubConnection.Reconnected += this.HubOnReconnected;
        }

        public void Stop()
        {
            this.hubConnection.Reconnected -= this.HubOnReconnected;
            this.hubSubscription?.Dispose();
        }

        public Task<List<TeamSuggestion>> DiscoverTeams()
        {
            return this.serviceClient.ApiGet<List<TeamSuggestion>>(Route + "DiscoverTeams");
        }

        public async Task CreateTeam(string name, string autoApprovedDomain)
        {
            var team = await this.serviceClient.ApiPost<Team>(Route + "CreateTeam", new { name, autoApprovedDomain });
            this.SaveTeamId(team.Id);
        }

        public async Task JoinTeam(Guid teamId)
        {
            await this.serviceClient.ApiPost(Route + "JoinTeam", new { teamId });
            this.SaveTeamId(teamId);
        }

        public Task RequestTeamMembership(Guid teamId)
        {
            return this.serviceClient.ApiPost(Route + "RequestTeamMembership", new { teamId });
        }

        public async Task LeaveTeam()
        {
            await this.serviceClient.ApiPost(Route + "LeaveTeam", null);
            this.SaveTeamId(Guid.Empty);
        }

        public async Task InviteTeamMember(string email)
        {
            await this.serviceClient.ApiPost(Route + "InviteTeamMember", new { email });
            this.myTeam = null;
        }

        /// <summary>
        /// The team read from the service also sets TeamId, so a user who already belongs to a
        /// team has it on a new installation too; no team (an empty reply) clears it.
        /// </summary>
        public async Task<Team> GetMyTeam(bool forceRefresh = false)
        {
            var team = this.myTeam;
            if (team == null || forceRefresh)
            {
                team = await this.serviceClient.ApiGet<Team>(Route + "GetMyTeam");
                this.SaveTeamId(team?.Id ?? Guid.Empty);
                this.myTeam = team;
            }

            return team;
        }

        private void SaveTeamId(Guid teamId)
        {
            var settings = this.configurationManager.GetOrCreateSettings<AppSettings>();
            if (settings.TeamId != teamId)
            {
                settings.TeamId = teamId;
                this.configurationManager.SaveSettings(settings);
            }
        }

        /// <summary>
        /// Team events may have been missed while the hub was disconnected.
        /// </summary>
        private void HubOnReconnected(object sender, EventArgs e) => this.myTeam = null;

        private void ConfigurationManagerOnSettingsChanged(object sender, ValueChangedEventArgs<ISettingsBase> e)
        {
            if (e.New is AppSettings newSettings && (e.Old as AppSettings)?.TeamId != newSettings.TeamId)
            {
                this.myTeam = null;
            }
        }
    }
}
