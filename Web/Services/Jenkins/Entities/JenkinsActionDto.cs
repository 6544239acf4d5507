namespace Web.Services.Jenkins.Entities
{
    /// <summary>
    /// One of a build's actions; most actions carry neither field.
    /// </summary>
    public class JenkinsActionDto
    {
        public JenkinsBuildCauseDto[] Causes { get; set; }

        public JenkinsRevisionDto LastBuiltRevision { get; set; }
    }

    public class JenkinsRevisionDto
    {
        public JenkinsBranchDto[] Branch { get; set; }
    }

    public class JenkinsBranchDto
    {
        public string Name { get; set; }
    }
}
