/*
 * One build request, reduced to the user it was requested for.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities.Tfs2013
{
    public class Tfs2013BuildRequestDto
    {
        [JsonProperty("requestedFor")]
        public UserDto RequestedFor { get; set; }
    }
}
