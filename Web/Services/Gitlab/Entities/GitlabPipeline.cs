/*
 * Describes one pipeline run with its raw Status string, timing, triggering user and Ref.
 */
using System;

namespace Web.Services.Gitlab.Entities
{
    public class GitlabPipeline
    {
        public string Id { get; set; }
        
        public string Status { get; set; }

        public GitlabPipelineStatus StatusTyped
        {
            get
            {
                // Parses Status case-insensitively, so "success" maps to a member named Success.
                // Null or unrecognised text yields Unknown instead of throwing.
                return Enum.TryParse<GitlabPipelineStatus>(Status, ignoreCase: true, out var value) ? value : GitlabPipelineStatus.Unknown;
            }
        }

        public DateTime? StartedAt { get; set; }

        public DateTime? FinishedAt { get; set; }

        public GitlabUser User { get; set; }

        public string Ref { get; set; }
    }
}
