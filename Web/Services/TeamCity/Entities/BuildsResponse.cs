/*
 * Wraps the build list that the server returns under the JSON key build.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Web.Services.TeamCity.Entities
{
    public class BuildsResponse
    {
        [JsonProperty("build")]
        public List<BuildDto> Builds { get; set; }
    }
}
