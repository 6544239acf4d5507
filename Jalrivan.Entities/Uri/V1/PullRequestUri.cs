namespace Jalrivan.Entities.Uri.V1
{
    public class PullRequestUri : EntityUri
    {
        public PullRequestUri(PullRequestSectionUri parent, string id) : base(parent, id)
        { }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.PullRequest; }
        }
    }
}
