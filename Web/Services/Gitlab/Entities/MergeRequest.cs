/*
 * Describes one merge request with its vote counts, state, timestamps, author, owning project and
 * reviewers.
 */
using System;

namespace Web.Services.Gitlab.Entities
{
    public class MergeRequest
    {
        public string Iid { get; set; }

        public int UpVotes { get; set; }

        public int DownVotes { get; set; }

        public string State { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// These timestamps are non-nullable, so when the value is missing they stay at
        /// default(DateTimeOffset) instead of null.
        /// </summary>
        public DateTimeOffset CreatedAt { get; set; }

        public DateTimeOffset UpdatedAt { get; set; }

        public string WebUrl { get; set; }

        public GitlabUser Author { get; set; }

        public GitlabProject Project { get; set; }

        /// <summary>
        /// Set to an empty collection so Reviewers is not null when the field is absent from the
        /// JSON. The Nodes list inside it still starts out null.
        /// </summary>
        public GitlabCollection<GitlabUser> Reviewers { get; set; } = new GitlabCollection<GitlabUser>();
    }
}
