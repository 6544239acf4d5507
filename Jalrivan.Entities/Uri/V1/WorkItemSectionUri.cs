namespace Jalrivan.Entities.Uri.V1
{
    public class WorkItemSectionUri : EntityUri
    {
        public WorkItemSectionUri(SpaceUri parent) : base(parent, GetSection(UriSegmentType.WorkItemSection))
        { }

        public WorkItemUri AddWorkItem(string id)
        {
            return new WorkItemUri(this, id);
        }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.WorkItemSection; }
        }
    }
}
