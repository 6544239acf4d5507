namespace Web.Services.Jenkins.Entities
{
    public class JenkinsServerDto
    {
        public JenkinsJobDto[] Jobs { get; set; }
    }
}
