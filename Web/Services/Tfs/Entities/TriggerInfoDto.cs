/*
 * The dotted name pr.sender.name is matched as a single flat JSON key, not as nested objects.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities
{
    public class TriggerInfoDto
    {
        [JsonProperty("pr.sender.name")]
        public string PrSenderName { get; set; }
    }
}
