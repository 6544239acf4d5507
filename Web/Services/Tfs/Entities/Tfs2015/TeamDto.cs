/*
 * Team reference holding only its string id and name.
 */
namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class TeamDto
    {
        public string Id { get; set; }
		public string Name { get; set; }
    }
}
