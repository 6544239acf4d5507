using Newtonsoft.Json;
using System;

namespace Web.Services.Tfs.Entities
{
    /// <summary>
    ///     Common info about builds in old TFS and VSTS
    /// </summary>
    public class BuildBaseDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        ///     Should be parsed to <see cref="Services.Tfs.BuildReason" /> enum
        /// </summary>
        [JsonProperty("reason")]
        public string ReasonString { get; set; }

        /// <summary>
        ///     <see cref="ReasonString" />
        /// </summary>
        public BuildReason Reason
        {
            // Never throws. Null, empty and unrecognised text all give BuildReason.None, and case
            // is ignored.
            get
            {
                if (string.IsNullOrEmpty(ReasonString))
                {
                    return BuildReason.None;
                }
                // TryParse also accepts numeric text and comma lists, which can yield values that
                // have no named member.
                if (Enum.TryParse(ReasonString, true, out BuildReason res))
                {
                    return res;
                }
                return BuildReason.None;
            }
        }

        /// <summary>
        /// The times are nullable, so a missing or null time stays null instead of failing.
        /// </summary>
        [JsonProperty("queueTime")]
        public DateTime? QueueTime { get; set; }

        [JsonProperty("startTime")]
        public DateTime? StartTime { get; set; }

        [JsonProperty("finishTime")]
        public DateTime? FinishTime { get; set; }

        [JsonProperty("definition")]
        public BuildDefinitionDto Definition { get; set; }

        [JsonProperty("triggerInfo")]
        public TriggerInfoDto TriggerInfo { get; set; }

        /// <summary>
        /// Has no attribute. "sourceBranch" still binds because Newtonsoft matches names
        /// case-insensitively.
        /// </summary>
        public string SourceBranch { get; set; }

        /// <summary>
        ///     This property contains serialized JSON string.
        ///     It can be parsed to any model or simply Dictionary with strings.
        ///     Keys and values depend on template of build
        /// </summary>
        /// <example>
        ///     {
        ///     "system.debug":"true",
        ///     "BuildConfiguration":"debug",
        ///     "BuildPlatform":"\"any cpu\"",
        ///     "system.pullRequest.pullRequestId":"1936",
        ///     "ChangedBy":"Fooo Barr"
        ///     }
        /// </example>
        [JsonProperty("parameters")]
        public string Parameters { get; set; }
    }
}
