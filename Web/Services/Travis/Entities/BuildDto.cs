/*
 * Json.NET mapping of one build and of the response listing builds together with their commits. It
 * also translates the raw state text into the shared BuildStatus.
 */
using System;
using Newtonsoft.Json;
using Web.Services.Builds;

namespace Web.Services.Travis.Entities
{
	public class BuildDto
	{
		[JsonProperty("id")]
		public int Id { get; set; }

		[JsonProperty("repository_id")]
		public int RepositoryId { get; set; }

		[JsonProperty("commit_id")]
		public int CommitId { get; set; }

		[JsonProperty("number")]
		public string Number { get; set; }

		[JsonProperty("event_type")]
		public string EventType { get; set; }

		[JsonProperty("pull_request")]
		public bool PullRequest { get; set; }

		[JsonProperty("pull_request_title")]
		public Object PullRequestTitle { get; set; }

		[JsonProperty("pull_request_number")]
		public int? PullRequestNumber { get; set; }

		[JsonProperty("state")]
		public string StateString { get; set; }

		/// <summary>
		/// Derived from StateString on each read. Both "failed" and "errored" give Failed, while
		/// null or any unlisted text such as "queued" gives None.
		/// </summary>
		public BuildStatus Status => StateString == "created" ? BuildStatus.Queued :
			StateString == "started" ? BuildStatus.Running :
			StateString == "passed" ? BuildStatus.Succeeded :
			StateString == "failed" ? BuildStatus.Failed :
			StateString == "errored" ? BuildStatus.Failed :
			StateString == "canceled" ? BuildStatus.Canceled :
			BuildStatus.None;

		[JsonProperty("started_at")]
		public DateTime? StartedAt { get; set; }

		[JsonProperty("finished_at")]
		public DateTime? FinishedAt { get; set; }

		[JsonProperty("duration")]
		public int? DurationMs { get; set; }

		[JsonProperty("job_ids")]
		public int[] JobIds { get; set; }
	}

	/// <summary>
	/// Builds and commits arrive as separate arrays; a build points to its commit through CommitId.
	/// </summary>
	public class BuildsResponseDto
	{
		[JsonProperty("builds")]
		public BuildDto[] Builds { get; set; }

		[JsonProperty("commits")]
		public CommitDto[] Commits { get; set; }
	}
}
