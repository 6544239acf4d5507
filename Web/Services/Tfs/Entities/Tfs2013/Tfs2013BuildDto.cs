/*
 * Adds the list of build requests, each naming its requester, and a typed status to the shared
 * build fields and Reason parsing.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities.Tfs2013
{
    /// <summary>
    /// Seems to be TFS2013-exclusive
    /// </summary>
    public class Tfs2013BuildDto : BuildBaseDto
    {
        [JsonProperty("requests")]
        public Tfs2013BuildRequestDto[] Requests { get; set; }

        [JsonProperty("status")]
        public Tfs2013BuildStatus StatusCode { get; set; }
    }
}
