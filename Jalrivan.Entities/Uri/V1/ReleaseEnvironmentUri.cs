namespace Jalrivan.Entities.Uri.V1
{
    public class ReleaseEnvironmentUri : EntityUri
    {
        public ReleaseEnvironmentUri(ReleaseUri parent, string id) : base(parent, id)
        { }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.ReleaseEnvironment; }
        }
    }
}
