/*
 * Request body for queuing a build, with the configuration sent under buildType.
 */
using Newtonsoft.Json;

namespace Web.Services.TeamCity.Entities
{
    public class BuildStartRequest
    {
        [JsonProperty("buildType")]
        public BuildConfig BuildConfig { get; set; }
    }
}
