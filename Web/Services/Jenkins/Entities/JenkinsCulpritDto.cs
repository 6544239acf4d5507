namespace Web.Services.Jenkins.Entities
{
    public class JenkinsCulpritDto
    {
        public string Id { get; set; }

        public string FullName { get; set; }
    }
}
