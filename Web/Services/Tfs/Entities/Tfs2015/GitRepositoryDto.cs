/*
 * Git repository reference used by pull requests, reduced to its name.
 */
namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class GitRepositoryDto
    {
        public string Name { get; set; }
    }
}
