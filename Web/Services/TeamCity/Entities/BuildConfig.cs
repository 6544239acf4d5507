/*
 * Holds one build configuration read from the server's JSON. ToString returns Name, so a
 * configuration is shown by its name.
 */
using Newtonsoft.Json;

namespace Web.Services.TeamCity.Entities
{
    public class BuildConfig
    {
        public override string ToString()
        {
            return Name;
        }

        [JsonProperty("id")]
        public string Id { get; set; }
        public string Name { get; set; }
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string Description { get; set; }
        public string WebUrl { get; set; }
    }
}
