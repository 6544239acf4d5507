using Newtonsoft.Json;

namespace Web.Services.Jenkins.Entities
{
    public class JenkinsUserDto
    {
        [JsonProperty("id")]
        public string UserId { get; set; }

        [JsonProperty("fullName")]
        public string UserName { get; set; }
    }
}
