/*
 * Publisher filter of a subscription, holding only the project id.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities
{
    public class PublisherInputsDto
    {
        [JsonProperty("projectId")]
        public string ProjectId { get; set; }
    }
}
