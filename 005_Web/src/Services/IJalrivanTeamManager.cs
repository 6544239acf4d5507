using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrivan.Entities.Teams;

namespace Web.Services
{
    public interface IJalrivanTeamManager
    {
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
