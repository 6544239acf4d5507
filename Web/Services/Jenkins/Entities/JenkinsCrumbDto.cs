namespace Web.Services.Jenkins.Entities
{
    /// <summary>
    /// Sent back as a header named CrumbRequestField with the value Crumb on POST requests.
    /// </summary>
    public class JenkinsCrumbDto
    {
        public string Crumb { get; set; }

        public string CrumbRequestField { get; set; }
    }
}
