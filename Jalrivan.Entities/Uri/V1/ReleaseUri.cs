namespace Jalrivan.Entities.Uri.V1
{
    public class ReleaseUri : EntityUri
    {
        public ReleaseUri(ReleaseDefinitionUri parent, string id) : base(parent, id)
        { }

        public ReleaseEnvironmentUri AddEnvironment(string id)
        {
            return new ReleaseEnvironmentUri(this, id);
        }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.Release; }
        }
    }
}
