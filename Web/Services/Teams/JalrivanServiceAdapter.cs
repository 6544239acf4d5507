/*
 * Exposes the caller's team through IServerAdapter as one space with its members, and reports each
 * requested member's client state from the team service. GetMetadata reads the team from the team
 * manager. GetState posts the team id and the last known revision to the service client, and a
 * non-null reply replaces the per-instance cache. The cache is read back to build member states.
 * Changing connection settings does nothing, and queueing builds and the notification calls throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Teams;
using Jalrivan.Entities.Teams.State;
using Jalrivan.Entities.Uri.V1;
using Jalrivan.Service.Clients;
using NLog;
using Web.Common;
using Web.Models;
using Web.Services.Builds;

namespace Web.Services.Teams
{
	public class JalrivanServiceAdapter : IServerAdapter
	{
		private readonly IJalrivanServiceClient jalrivanServiceClient;
		private readonly IJalrivanTeamManager teamManager;
		private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Holds the last non-null team state and the team it came from; GetState clears the state
		/// when a different team is requested.
		/// </summary>
		private Guid cachedTeamId;
		private TeamState cachedTeamState;

		private readonly ServerConnectionInfo serverConnectionInfo = new ServerConnectionInfo() { ServerType = "jalrivan-teams" };

		public JalrivanServiceAdapter(
			IJalrivanServiceClient jalrivanServiceClient,
			IJalrivanTeamManager teamManager)
		{
			this.jalrivanServiceClient = jalrivanServiceClient;
			this.teamManager = teamManager;
		}

		public event EventHandler<ValueEventArgs<IConnectionSettings>> ConnectionSettingsUpdatedByAdapter;

		public Task VerifyConnectionSettings(IConnectionSettings settings)
		{
			return Task.CompletedTask;
		}

		public void SetConnectionSettings(IConnectionSettings settings)
		{
			/* Nothing to do */
		}

		public async Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken)
		{
			// Takes the team manager's current copy rather than forcing a refresh, so a missing
			// team simply yields no spaces.
			var team = await teamManager.GetMyTeam(forceRefresh: false);

			var spaces = new List<SpaceMetadata>();
			if (team != null)
			{
				// Members without a User are dropped, and ids use the "N" format (32 hex digits,
				// no hyphens), which GetState later parses back with new Guid.
				var members = team.Members
					.Where(m => m.User != null)
					.Select(m => new TeamMemberMetadata(m.User.Id.ToString("N"), $"{m.User.FirstName} {m.User.LastName}", null, m.Email));
				var space = new SpaceMetadata(team.Id.ToString("N"), team.Name, null, null, null, null, null, members, false);
				spaces.Add(space);
			}

			return new ServerMetadata("jalrivan", "jalrivan.io", "Jalrivan", null, null, spaces, true, null);
		}

		public async Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken)
		{
			// Single throws unless exactly one space is requested, so this adapter serves one team
			// per call.
			var teamSpaceRequest = stateRequest.Spaces.Single();
			var teamId = new Guid(teamSpaceRequest.Id);
			// The set collapses duplicate member ids, and new Guid throws on an id that does not
			// parse.
			var requestedUsers = new HashSet<Guid>(teamSpaceRequest.TeamMembers.Select(m => new Guid(m.Id)));

			// Only the state is cleared here, so the request below carries revision 0.
			// cachedTeamId keeps the old team until a non-null reply arrives.
			if (teamId != cachedTeamId)
			{
				cachedTeamState = null;
			}

			var stateRequestParams = new GetTeamStateRequest()
			{
				TeamId = teamId,
				Revision = cachedTeamState?.Revision ?? 0,
			};

			// A null reply keeps the previous cache; if no state was ever cached, no member has
			// client info yet.
			var teamState = await jalrivanServiceClient.ApiPost<TeamState>("/api/v2.0/teamState/GetTeamState", stateRequestParams, cancellationToken);
			if (teamState != null)
			{
				cachedTeamId = teamId;
				cachedTeamState = teamState;
			}

			// Keeps only users the caller asked for; users in the state but not requested are
			// ignored.
			var members = (cachedTeamState?.Users ?? new Dictionary<Guid, TeamUserState>())
				.Where(u => requestedUsers.Contains(u.Key))
				.Select(u => new TeamMemberState(u.Key.ToString("N"), u.Value.PrimaryClient))
				.ToList();

			// For requested A, B and C with state for A only, B and C get an empty ClientState, so
			// each requested user appears once in the result.
			var membersWithoutClientInfo = requestedUsers.Except(members.Select(m => new Guid(m.Id))).ToList();
			foreach (var member in membersWithoutClientInfo)
			{
				members.Add(new TeamMemberState(member.ToString("N"), new ClientState()));
			}

			var state = new SpaceState(teamSpaceRequest.Id, null, null, null, members, null);

			return new ServerState("jalrivan.io", "jalrivan", new[] { state });
		}

		public Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns the same instance on every call, whose only set field is the server type.
		/// </summary>
		public async Task<ServerConnectionInfo> GetServerConnectionInfo()
		{
			return serverConnectionInfo;
		}

		// -- Notifications --

		public bool NotificationsSupported { get; }

		public Task EnableNotifications(List<SpaceUri> spaceUris, List<Guid> teamIds)
		{
			throw new NotSupportedException();
		}

		public Task DisableNotifications(List<SpaceUri> spaceUris)
		{
			throw new NotSupportedException();
		}

		public string DisplayName => "JalriVan service";
	}
}
