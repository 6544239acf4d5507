/*
 * These classes form a request tree that names the entities to fetch state for. A server holds
 * spaces. Each space lists build definitions with their branches, work item queries with a query
 * text, release definitions, team members and an optional pull request, and every node is
 * identified by its Id.
 */
using System.Collections.Generic;
using Jalrivan.Entities;

namespace Web.Models
{
    public class EntityRequest
    {
        public string Id { get; set; }
    }

    public class ServerStateRequest : EntityRequest
    {
        public List<SpaceStateRequest> Spaces { get; set; }

        /// <summary>
        /// Returns the JSON text of the whole request rather than a digest, so equal requests with
        /// lists in the same order give equal strings.
        /// </summary>
        public string GetHash()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }

    public class SpaceStateRequest : EntityRequest
    {
        public List<BuildDefinitionRequest> BuildDefinitions { get; set; }

        public List<WorkItemQueryRequest> WorkItemQueries { get; set; }

        public List<ReleaseDefinitionRequest> ReleaseDefinitions { get; set; }

        public List<TeamMemberRequest> TeamMembers { get; set; }

        public PullRequestRequest PullRequest { get; set; }
    }

    public class BuildDefinitionRequest : EntityRequest
    {
        public List<BuildDefinitionBranchRequest> Branches { get; set; }
    }

    public class BuildDefinitionBranchRequest : EntityRequest
    {
    }

    public class WorkItemQueryRequest : EntityRequest
    {
        public string Query { get; set; }
    }

    public class ReleaseDefinitionRequest : EntityRequest
    {
    }

    public class TeamMemberRequest : EntityRequest
    {
    }

    public class PullRequestRequest : EntityRequest
    {
    }
}
