namespace Jalrivan.Entities.Uri.V1
{
    public class TeamMemberSectionUri : EntityUri
    {
        public TeamMemberSectionUri(SpaceUri parent) : base(parent, GetSection(UriSegmentType.TeamMemberSection))
        { }

        public TeamMemberUri AddTeamMember(string id)
        {
            return new TeamMemberUri(this, id);
        }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.TeamMemberSection; }
        }
    }
}
