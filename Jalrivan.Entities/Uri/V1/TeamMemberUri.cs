namespace Jalrivan.Entities.Uri.V1
{
    public class TeamMemberUri : EntityUri
    {
        public TeamMemberUri(TeamMemberSectionUri parent, string id) : base(parent, id)
        { }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.TeamMember; }
        }
    }
}
