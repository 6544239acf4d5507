/*
 * Wraps a build's latest changes, which the server lists under the JSON key change.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Web.Services.TeamCity.Entities
{
    public class ChangeContainer
    {
        [JsonProperty("change")]
        public List<ChangeDto> Changes { get; set; }
    }
}
