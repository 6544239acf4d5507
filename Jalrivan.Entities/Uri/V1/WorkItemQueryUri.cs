namespace Jalrivan.Entities.Uri.V1
{
    public class WorkItemQueryUri : EntityUri
    {
        public WorkItemQueryUri(WorkItemQuerySectionUri parent, string id) : base(parent, id)
        { }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.WorkItemQuery; }
        }
    }
}
