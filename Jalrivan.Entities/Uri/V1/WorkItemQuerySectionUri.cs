namespace Jalrivan.Entities.Uri.V1
{
    public class WorkItemQuerySectionUri : EntityUri
    {
        public WorkItemQuerySectionUri(SpaceUri parent) : base(parent, GetSection(UriSegmentType.WorkItemQuerySection))
        { }

        public WorkItemQueryUri AddWorkItemQuery(string id)
        {
            return new WorkItemQueryUri(this, id);
        }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.WorkItemQuerySection; }
        }
    }
}
