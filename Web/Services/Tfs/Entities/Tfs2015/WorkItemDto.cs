/*
 * Work item with its id, revision number and mapped fields object.
 */
namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class WorkItemDto
    {
        public int Id { get; set; }

        public int Rev { get; set; }

        public WorkItemFieldsDto Fields { get; set; }
    }
}
