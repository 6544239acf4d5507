/*
 * Request body for a GraphQL query, whose text is serialized under the "query" key.
 */
using Newtonsoft.Json;

namespace Web.Services.Gitlab.Entities
{
    public class GitlabQuery
    {
        [JsonProperty("query")]
        public string Query { get; set; }
    }
}
