/*
 * Wraps the configuration list that the server returns under the JSON key buildType.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Web.Services.TeamCity.Entities
{
    public class BuildConfigsResponse
    {
        [JsonProperty("buildType")]
        public List<BuildConfig> BuildConfigs { get; set; }
    }
}
