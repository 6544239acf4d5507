/*
 * Maps connection data: the authorized user, with display name, id, descriptors and a property
 * bag, plus an instance Guid kept as a real Guid rather than a string.
 */
using Newtonsoft.Json;
using System;

namespace Web.Services.Tfs.Entities
{
    public class ConnectionDataDto
    {
        [JsonProperty("authorizedUser")]
        public ConnectionDataUserDto AuthorizedUser { get; set; } 

        [JsonProperty("instanceId")]
        public Guid InstanceId { get; set; }
    }

    public class ConnectionDataUserDto
    {
        [JsonProperty("providerDisplayName")]
        public string ProviderDisplayName { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
        
        [JsonProperty("descriptor")]
        public string Descriptor { get; set; }
        
        [JsonProperty("subjectDescriptor")]
        public string SubjectDescriptor { get; set; }
        
        [JsonProperty("properties")]
        public System.Collections.Generic.Dictionary<string , ConnectionDataUserPropertyDto> Properties { get; set; }
    }

    public class ConnectionDataUserPropertyDto
    {
        /// <summary>
        /// Each entry in Properties is a JSON object whose string sits under the "$value" key, so a
        /// property is read as Properties[name].Value.
        /// </summary>
        [JsonProperty("$value")]
        public string Value { get; set; }
    }
}
