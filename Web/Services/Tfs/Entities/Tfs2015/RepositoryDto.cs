/*
 * Repository reference attached to a build, reduced to its type string.
 */
namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class RepositoryDto
    {
        public string Type { get; set; }
    }
}
