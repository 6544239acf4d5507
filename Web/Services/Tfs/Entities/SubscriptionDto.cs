/*
 * Subscription record that links a publisher and event type to a consumer and its action, with
 * status and resource version kept as plain strings.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities
{
    public class SubscriptionDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("publisherId")]
        public string PublisherId { get; set; }

        [JsonProperty("eventType")]
        public string EventType { get; set; }

        [JsonProperty("resourceVersion")]
        public string ResourceVersion { get; set; }

        [JsonProperty("consumerId")]
        public string ConsumerId { get; set; }

        [JsonProperty("consumerActionId")]
        public string ConsumerActionId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Both input objects start out non-null, so callers can set PublisherInputs.ProjectId or
        /// ConsumerInputs.Url on a new subscription without a null check.
        /// </summary>
        [JsonProperty("publisherInputs")]
        public PublisherInputsDto PublisherInputs { get; set; } = new PublisherInputsDto();

        [JsonProperty("consumerInputs")]
        public ConsumerInputsDto ConsumerInputs { get; set; } = new ConsumerInputsDto();
    }
}
