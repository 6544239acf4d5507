namespace Jalrivan.Entities.Uri.V1
{
    public class WorkItemUri : EntityUri
    {
        public WorkItemUri(WorkItemSectionUri parent, string id) : base(parent, id)
        { }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.WorkItem; }
        }
    }
}
