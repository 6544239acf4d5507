/*
 * Service host info, holding only its instance identifier as a Guid.
 */
using Newtonsoft.Json;
using System;

namespace Web.Services.Tfs.Entities
{
    public class ServiceHostDto
    {
        [JsonProperty("instanceId")]
        public Guid InstanceId { get; set; }
    }
}
