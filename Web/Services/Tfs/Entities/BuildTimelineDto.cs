/*
 * Maps a build timeline as a list of records, each with a result code and its issues, where each
 * issue carries only its message text; other timeline fields are ignored on deserialization.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Web.Services.Tfs.Entities
{
    public class BuildTimelineDto
    {
        [JsonProperty("records")]
        public List<TimelineRecordDto> Records { get; set; }
    }

    public class TimelineRecordDto
    {
        [JsonProperty("resultCode")]
        public string ResultCode { get; set; }

        [JsonProperty("issues")]
        public List<TimelineIssueDto> Issues { get; set; }
    }

    public class TimelineIssueDto
    {
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
