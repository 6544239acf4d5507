/*
 * Project name and id; the id is kept as a string, not a Guid.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities
{
    public class ProjectDto
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
