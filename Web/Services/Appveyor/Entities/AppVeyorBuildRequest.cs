using Newtonsoft.Json;

namespace Web.Services.Appveyor.Entities
{
    public class AppVeyorBuildRequest
    {
        /// <summary>
        /// Names match the camelCase fields of the JSON body posted to api/builds.
        /// </summary>
        [JsonProperty("accountName")]
        public string AccountName { get; set; }

        [JsonProperty("projectSlug")]
        public string ProjectSlug { get; set; }

        /// <summary>
        /// Left out when null, so the project's default branch is built.
        /// </summary>
        [JsonProperty("branch", NullValueHandling = NullValueHandling.Ignore)]
        public string Branch { get; set; }
    }
}
