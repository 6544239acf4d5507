/*
 * Build definition reference with name, path, numeric id and uri, shared by build results and
 * build requests.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities
{
    public class BuildDefinitionDto
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("id")]
        public int Id { get; set; }
        
        [JsonProperty("uri")]
        public string Uri { get; set; }
    }
}
