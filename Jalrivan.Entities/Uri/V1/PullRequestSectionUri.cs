namespace Jalrivan.Entities.Uri.V1
{
    public class PullRequestSectionUri : EntityUri
    {
        public PullRequestSectionUri(SpaceUri parent) : base(parent, GetSection(UriSegmentType.PullRequestSection))
        { }

        public PullRequestUri AddPullRequest(string id)
        {
            return new PullRequestUri(this, id);
        }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.PullRequestSection; }
        }
    }
}
