/*
 * Wraps a single build definition reference under the definition key.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities
{
    public class BuildRequestDto
    {
        [JsonProperty("definition")]
        public BuildDefinitionDto Definition { get; set; }
    }
}
