using System;
using Newtonsoft.Json;

namespace Web.Services.Jenkins.Entities
{
    public class JenkinsBuildDto
    {
        public int Number { get; set; }

        /// <summary>
        /// SUCCESS, UNSTABLE, FAILURE, ABORTED, NOT_BUILT, or null while the build runs.
        /// </summary>
        public string Result { get; set; }

        /// <summary>
        /// A missing result becomes None, an unknown one (such as NOT_BUILT) Other.
        /// </summary>
        public JenkinsBuildStatus Status => Result == null ? JenkinsBuildStatus.None :
            Enum.TryParse<JenkinsBuildStatus>(Result, true, out var status) ? status : JenkinsBuildStatus.Other;

        [JsonProperty("building")]
        public bool IsBuilding { get; set; }

        /// <summary>
        /// Start time in milliseconds since the Unix epoch, as Jenkins sends it.
        /// </summary>
        [JsonProperty("timestamp")]
        public long? TimeStampMs { get; set; }

        /// <summary>
        /// Local time, as the adapter compares it with DateTime.Now.
        /// </summary>
        public DateTime? TimeStamp => TimeStampMs == null ? (DateTime?)null : DateTimeOffset.FromUnixTimeMilliseconds(TimeStampMs.Value).LocalDateTime;

        /// <summary>
        /// Milliseconds; 0 while the build runs.
        /// </summary>
        [JsonProperty("duration")]
        public long? DurationMs { get; set; }

        public TimeSpan? Duration => DurationMs == null ? (TimeSpan?)null : TimeSpan.FromMilliseconds(DurationMs.Value);

        public string Url { get; set; }

        public JenkinsCulpritDto[] Culprits { get; set; }

        public JenkinsChangeSetDto ChangeSet { get; set; }

        public JenkinsActionDto[] Actions { get; set; }
    }
}
