/*
 * Pairs the current user identity with the service host and its instance Guid.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities
{
    public class CollectionPropertiesDto
    {
        [JsonProperty("currentIdentity")]
        public UserDto CurrentIdentity { get; set; }

        [JsonProperty("serviceHost")]
        public ServiceHostDto ServiceHost { get; set; }
    }
}
