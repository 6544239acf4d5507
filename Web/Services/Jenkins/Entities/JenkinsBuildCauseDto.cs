namespace Web.Services.Jenkins.Entities
{
    /// <summary>
    /// Only a cause by a user carries UserId and UserName.
    /// </summary>
    public class JenkinsBuildCauseDto
    {
        public string UserId { get; set; }

        public string UserName { get; set; }
    }
}
