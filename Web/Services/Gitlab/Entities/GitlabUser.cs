/*
 * Minimal user reference holding an Id and a display Name.
 */
namespace Web.Services.Gitlab.Entities
{
    public class GitlabUser
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
