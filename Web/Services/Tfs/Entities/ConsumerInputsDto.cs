/*
 * Consumer settings of a subscription: the target url and which messages and resource details to
 * send, all kept as strings even where flag-like.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities
{
    public class ConsumerInputsDto
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("detailedMessagesToSend")]
        public string DetailedMessagesToSend { get; set; }

        [JsonProperty("messagesToSend")]
        public string MessagesToSend { get; set; }

        [JsonProperty("resourceDetailsToSend")]
        public string ResourceDetailsToSend { get; set; }


    }
}
