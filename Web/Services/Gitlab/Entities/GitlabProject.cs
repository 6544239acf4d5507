/*
 * Describes a project with its identifiers, FullPath, WebUrl and a page of its pipelines.
 */
namespace Web.Services.Gitlab.Entities
{
    public class GitlabProject
    {
        public string Id { get; set; }
        
        public string Name { get; set; }

        public string FullPath { get; set; }
        
        public string WebUrl { get; set; }

        public GitlabCollection<GitlabPipeline> Pipelines { get; set; }
    }
}
