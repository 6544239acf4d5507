/*
 * Carries server metadata, which here is only the reported Version string.
 */
namespace Web.Services.Gitlab.Entities
{
    public class GitlabMetadata
    {
        public string Version { get; set; }
    }
}
