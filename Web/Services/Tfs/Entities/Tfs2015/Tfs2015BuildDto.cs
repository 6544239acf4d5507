/*
 * Adds status and result codes, requester, repository and raw links to the shared build fields.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class Tfs2015BuildDto : BuildBaseDto
    {
        [JsonProperty("status")]
        public Tfs2015BuildStatusCode StatusCode { get; set; }

        [JsonProperty("result")]
        public Tfs2015BuildResultCode ResultCode { get; set; }

        /// <summary>
        /// Reads _links.web.href through dynamic access, yielding null when _links is absent.
        /// </summary>
        public string Url
        {
            get { return Links?.web?.href; }
        }

        [JsonProperty("_links")]
        public dynamic Links { get; set; }

        [JsonProperty("requestedFor")]
        public UserDto RequestedFor { get; set; }

        [JsonProperty("repository")]
        public RepositoryDto Repository { get; set; }
    }
}
