namespace Jalrivan.Entities.Uri.V1
{
    public class BuildBranchUri : EntityUri
    {
        public BuildBranchUri(BuildDefinitionUri parent, string id) : base(parent, id)
        { }

        public BuildUri AddBuild(string id)
        {
            return new BuildUri(this, id);
        }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.BuildBranch; }
        }
    }
}
