/*
 * One server project. ParentProjectId links it into the project tree, and the adapter skips a
 * project whose parent is null as the root.
 */
namespace Web.Services.TeamCity.Entities
{
    public class Project
    {
        public override string ToString()
        {
            return Name;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string ParentProjectId { get; set; }
        public string Description { get; set; }
        public string WebUrl { get; set; }
    }
}
