/*
 * Metadata for one space: its category, optional lists of build definitions, work item queries,
 * release definitions and team members, and a pull request flag. GetEntityWithDescendants flattens
 * the space and its definitions and queries into one sequence for walking the tree.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Web.Models
{
    public class SpaceMetadata : EntityMetadata
    {
        public SpaceMetadata(string id, string name, string webUrl,
            string category = null,
            IEnumerable<BuildDefinitionMetadata> buildDefinitions = null,
            IEnumerable<WorkItemQueryMetadata> workItemQueries = null,
            IEnumerable<ReleaseDefinitionMetadata> releaseDefinitions = null,
            IEnumerable<TeamMemberMetadata> teamMembers = null, 
            bool pullRequest = false) : base(id, name, webUrl)
        {
            // Omitted collections stay null rather than becoming empty, so readers must null-check
            // each list. The null-conditional calls keep the constructor from failing when an
            // argument is left out.
            BuildDefinitions = buildDefinitions?.ToImmutableList();
            WorkItemQueries = workItemQueries?.ToImmutableList();
            ReleaseDefinitions = releaseDefinitions?.ToImmutableList();
            TeamMembers = teamMembers?.ToImmutableList();
            Category = category;
            PullRequest = pullRequest;
        }

        /// <summary>
        /// Yields the space, then build definitions, work item queries and release definitions with
        /// their descendants, in that order. Team members and the pull request flag are not walked,
        /// and null lists are skipped.
        /// </summary>
        public override IEnumerable<EntityMetadata> GetEntityWithDescendants()
        {
            yield return this;

            if (BuildDefinitions != null)
            {
                foreach (var child in BuildDefinitions.SelectMany(se => se.GetEntityWithDescendants()))
                {
                    yield return child;
                }
            }

            if (WorkItemQueries != null)
            {
                foreach (var child in WorkItemQueries.SelectMany(se => se.GetEntityWithDescendants()))
                {
                    yield return child;
                }
            }

            if (ReleaseDefinitions != null)
            {
                foreach (var child in ReleaseDefinitions.SelectMany(se => se.GetEntityWithDescendants()))
                {
                    yield return child;
                }
            }
        }

        public ImmutableList<BuildDefinitionMetadata> BuildDefinitions { get; }
        public ImmutableList<WorkItemQueryMetadata> WorkItemQueries { get; }
        public ImmutableList<ReleaseDefinitionMetadata> ReleaseDefinitions { get; }
        public ImmutableList<TeamMemberMetadata> TeamMembers { get; }
        public string Category { get; }
        public bool PullRequest { get; }
    }
}
