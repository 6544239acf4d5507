/*
 * A node in a query tree: folders nest further nodes in Children, while queries can carry flat
 * WorkItems or WorkItemRelations links.
 */
namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class WorkItemQueryDto
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public string QueryType { get; set; }

        /// <summary>
        /// False if it's query
        /// </summary>
        public bool IsFolder { get; set; }

        public bool HasChildren { get; set; }

        public WorkItemQueryDto[] Children { get; set; }

        public WorkItemRef[] WorkItems { get; set; }

        public WorkItemLink[] WorkItemRelations { get; set; }
    }
}
