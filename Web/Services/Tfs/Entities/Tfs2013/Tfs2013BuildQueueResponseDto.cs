/*
 * Response to queuing a build, reduced to its status string.
 */
namespace Web.Services.Tfs.Entities.Tfs2013
{
    public class Tfs2013BuildQueueResponseDto
    {
        public string Status { get; set; }
    }
}
