/*
 * Reference to a work item carrying only its integer id.
 */
namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class WorkItemRef
    {
        public int Id { get; set; }
    }
}
