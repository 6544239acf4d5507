namespace Jalrivan.Entities.Uri.V1
{
    public class BuildUri : EntityUri
    {
        public BuildUri(BuildBranchUri parent, string id) : base(parent, id)
        { }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.Build; }
        }
    }
}
