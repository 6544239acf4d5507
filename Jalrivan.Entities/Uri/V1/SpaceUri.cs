/*
 * Marks a space under a server. It is the branching point of the hierarchy: each Add method
 * creates one kind of section URI (builds, releases, work item queries, work items, team members,
 * pull requests) with this space as parent. Server returns the parent.
 */
namespace Jalrivan.Entities.Uri.V1
{
    public class SpaceUri : EntityUri
    {
        public SpaceUri(ServerUri parent, string id) : base(parent, id)
        { }

        /// <summary>
        /// Section URIs take no id, so each call builds a new object for the same section under
        /// this space.
        /// </summary>
        public BuildDefinitionSectionUri AddBuildDefinitionSection()
        {
            return new BuildDefinitionSectionUri(this);
        }
        public ReleaseDefinitionSectionUri AddReleaseDefinitionSection()
        {
            return new ReleaseDefinitionSectionUri(this);
        }

        public WorkItemQuerySectionUri AddWorkItemQuerySection()
        {
            return new WorkItemQuerySectionUri(this);
        }

        public WorkItemSectionUri AddWorkItemSection()
        {
            return new WorkItemSectionUri(this);
        }

        public TeamMemberSectionUri AddTeamMemberSection()
        {
            return new TeamMemberSectionUri(this);
        }

        public PullRequestSectionUri AddPullRequestSection()
        {
            return new PullRequestSectionUri(this);
        }

        public ServerUri Server
        {
            get
            {
                return GetParent<ServerUri>();
            }
        }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.Space; }
        }
    }
}
