/*
 * Builds ServerStateRequest trees. One helper targets a single build definition by its server,
 * space and definition ids. The other derives a request from server metadata using per-category
 * predicates and keeps only the spaces that end up asking for something.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalrivan.Entities.Uri.V1;

namespace Web.Models
{
    public static class StateUtils
    {
        /// <summary>
        /// Produces a request that names exactly one space with one build definition; all other
        /// categories stay null.
        /// </summary>
        public static ServerStateRequest GetSingleBuildDefintionRequest(string serverId, string spaceId, string buildDefintionId)
        {
            return new ServerStateRequest
            {
                Id = serverId,
                Spaces = new List<SpaceStateRequest>
                {
                    new SpaceStateRequest
                    {
                        Id = spaceId,
                        BuildDefinitions = new List<BuildDefinitionRequest>
                        {
                            new BuildDefinitionRequest
                            {
                                Id = buildDefintionId
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Each filter chooses which entities of its category are requested. A null filter leaves
        /// that category null for every space.
        /// </summary>
        public static ServerStateRequest ConvertToRequest(ServerMetadata metadata,
            Predicate<BuildDefinitionMetadata> buildDefinitionFilter = null,
            Predicate<WorkItemQueryMetadata> workItemQueryFilter = null,
            Predicate<ReleaseDefinitionMetadata> releaseDefinitionFilter = null,
            Predicate<TeamMemberMetadata> teamMemberFilter = null,
            Predicate<SpaceMetadata> pullRequestFilter = null)
        {
            var result = new ServerStateRequest
            {
                Id = metadata.Id,
                Spaces = new List<SpaceStateRequest>()
            };
            foreach (var space in metadata.Spaces)
            {
                // A category list is null when its filter is null or the space has no such list;
                // otherwise it holds the ids that passed. The pull request entry reuses the space
                // Id.
                var spaceRequest = new SpaceStateRequest
                {
                    Id = space.Id,
                    BuildDefinitions = buildDefinitionFilter == null ? null :
                        space.BuildDefinitions?.Where(b => buildDefinitionFilter(b)).Select(
                            b => new BuildDefinitionRequest {Id = b.Id}).ToList(),
                    WorkItemQueries = workItemQueryFilter == null ? null :
                        space.WorkItemQueries?.Where(q => workItemQueryFilter(q)).Select(
                            q => new WorkItemQueryRequest {Id = q.Id}).ToList(),
                    ReleaseDefinitions = releaseDefinitionFilter == null ? null :
                        space.ReleaseDefinitions?.Where(r => releaseDefinitionFilter(r)).Select(
                            b => new ReleaseDefinitionRequest {Id = b.Id}).ToList(),
                    TeamMembers = teamMemberFilter == null ? null :
                        space.TeamMembers?.Where(r => teamMemberFilter(r)).Select(
                            b => new TeamMemberRequest {Id = b.Id}).ToList(),
                    PullRequest = pullRequestFilter != null && pullRequestFilter(space) ? 
                        new PullRequestRequest {Id=space.Id} : null
                };
                // A null list makes ?.Count > 0 false, so a space is kept only if some list is
                // non-empty or it has a pull request entry. For example, a build filter matching
                // none of three definitions, with no other filter, drops that space.
                if (spaceRequest.BuildDefinitions?.Count > 0 ||
                    spaceRequest.WorkItemQueries?.Count > 0 ||
                    spaceRequest.ReleaseDefinitions?.Count > 0 ||
                    spaceRequest.TeamMembers?.Count > 0 ||
                    spaceRequest.PullRequest != null)
                {
                    result.Spaces.Add(spaceRequest);
                }
            }
            // Spaces is an empty list, not null, when no space qualifies.
            return result;
        }
    }
}
