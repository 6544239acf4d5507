/*
 * Generic page holding a list of items under value, together with the continuation token that came
 * with that page.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Web.Common;

namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class GraphResponseDto<T>
    {
        [JsonProperty("value")]
        public List<T> Value { get; set; }

        [JsonProperty("continuationToken")]
        public string ContinuationToken { get; set; }
    }
}
