namespace Jalrivan.Entities.Uri.V1
{
    public class ReleaseDefinitionSectionUri : EntityUri
    {
        public ReleaseDefinitionSectionUri(SpaceUri parent) : base(parent, GetSection(UriSegmentType.ReleaseDefinitionSection))
        { }

        public ReleaseDefinitionUri AddReleaseDefinition(string id)
        {
            return new ReleaseDefinitionUri(this, id);
        }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.ReleaseDefinitionSection; }
        }
    }
}
