namespace Jalrivan.Entities.Uri.V1
{
    public class ReleaseDefinitionUri : EntityUri
    {
        public ReleaseDefinitionUri(ReleaseDefinitionSectionUri parent, string id) : base(parent, id)
        { }

        public ReleaseUri AddRelease(string id)
        {
            return new ReleaseUri(this, id);
        }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.ReleaseDefinition; }
        }
    }
}
