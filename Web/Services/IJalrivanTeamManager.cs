using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Teams;

namespace Web.Services
{
    /// <summary>
    /// Started after the hub, whose team events drop the team it keeps.
    /// </summary>
    public interface IJalrivanTeamManager : IService
    {
        /// <summary>
        /// The team's members changed on the service; GetMyTeam reads them again.
        /// </summary>
        event EventHandler TeamChanged;

        Task<List<TeamSuggestion>> DiscoverTeams();
        /// <summary>
        /// autoApprovedDomain is passed along with the team name when the team is created.
        /// </summary>
        Task CreateTeam(string name, string autoApprovedDomain);
        Task JoinTeam(Guid teamId);
        Task RequestTeamMembership(Guid teamId);
        Task LeaveTeam();
        Task InviteTeamMember(string email);

        /// <summary>
        /// forceRefresh defaults to false, so callers that need the latest team state must pass
        /// true.
        /// </summary>
        Task<Team> GetMyTeam(bool forceRefresh = false);
    }
}
