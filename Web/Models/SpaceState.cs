using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Jalrivan.Common;

namespace Web.Models
{
    /// <summary>
    /// State of one space. A category the adapter was not asked for stays null.
    /// </summary>
    public class SpaceState : EntityState
    {
        public SpaceState(string id,
            IEnumerable<BuildDefinitionState> buildDefinitions = null,
            IEnumerable<WorkItemQueryState> workItemQueries = null,
            IEnumerable<ReleaseDefinitionState> releaseDefinitions = null,
            IEnumerable<TeamMemberState> teamMembers = null,
            IEnumerable<PullRequestState> pullRequests = null) : base(id)
        {
            BuildDefinitions = buildDefinitions?.ToImmutableList();
            WorkItemQueries = workItemQueries?.ToImmutableList();
            ReleaseDefinitions = releaseDefinitions?.ToImmutableList();
            TeamMembers = teamMembers?.ToImmutableList();
            PullRequests = pullRequests?.ToImmutableList();
        }

        public ImmutableList<BuildDefinitionState> BuildDefinitions { get; }
        public ImmutableList<WorkItemQueryState> WorkItemQueries { get; }
        public ImmutableList<ReleaseDefinitionState> ReleaseDefinitions { get; }
        public ImmutableList<TeamMemberState> TeamMembers { get; }
        public ImmutableList<PullRequestState> PullRequests { get; }

        public override IEnumerable<EntityState> GetEntityWithDescendants()
        {
            yield return this;

            var children = new IEnumerable<EntityState>[] { BuildDefinitions, WorkItemQueries, ReleaseDefinitions, TeamMembers, PullRequests };
            foreach (var child in children.Where(c => c != null).SelectMany(c => c).SelectMany(c => c.GetEntityWithDescendants()))
            {
                yield return child;
            }
        }

        /// <summary>
        /// The entities of other replace those with the same id; the others stay. A category that
        /// other does not hold is kept as it is, and pull requests are replaced as a whole.
        /// </summary>
        public SpaceState ApplyChanges(SpaceState other)
        {
            return new SpaceState(Id,
                Merge(BuildDefinitions, other.BuildDefinitions),
                Merge(WorkItemQueries, other.WorkItemQueries),
                Merge(ReleaseDefinitions, other.ReleaseDefinitions),
                Merge(TeamMembers, other.TeamMembers),
                other.PullRequests ?? PullRequests);
        }

        /// <summary>
        /// Keeps only what the request asks for; a category it does not ask for becomes null.
        /// </summary>
        public SpaceState Filter(SpaceStateRequest request)
        {
            return new SpaceState(Id,
                Filter(BuildDefinitions, request.BuildDefinitions),
                Filter(WorkItemQueries, request.WorkItemQueries),
                Filter(ReleaseDefinitions, request.ReleaseDefinitions),
                Filter(TeamMembers, request.TeamMembers),
                request.PullRequest == null ? null : PullRequests);
        }

        private static IEnumerable<T> Merge<T>(ImmutableList<T> current, ImmutableList<T> changes) where T : EntityState
        {
            if (current == null || changes == null)
            {
                return changes ?? current;
            }

            return current.FullOuterJoinWithPrimaryMerge(changes, e => e.Id, (first, second) => second ?? first);
        }

        private static IEnumerable<T> Filter<T>(ImmutableList<T> entities, IEnumerable<EntityRequest> requests) where T : EntityState
        {
            return requests == null ? null : entities?.Where(e => requests.Any(r => r.Id == e.Id));
        }
    }
}
