/*
 * Json.NET mapping of one commit as returned alongside builds.
 */
using Newtonsoft.Json;

namespace Web.Services.Travis.Entities
{
	public class CommitDto
	{
		[JsonProperty("id")]
		public int Id { get; set; }

		[JsonProperty("sha")]
		public string Sha { get; set; }

		[JsonProperty("branch")]
		public string Branch { get; set; }

		[JsonProperty("message")]
		public string Message { get; set; }

		/// <summary>
		/// Kept as the raw string; no date parsing is done here.
		/// </summary>
		[JsonProperty("committed_at")]
		public string CommittedAt { get; set; }

		[JsonProperty("author_name")]
		public string AuthorName { get; set; }

		[JsonProperty("author_email")]
		public string AuthorEmail { get; set; }

		[JsonProperty("committer_name")]
		public string CommitterName { get; set; }

		[JsonProperty("committer_email")]
		public string CommitterEmail { get; set; }

		[JsonProperty("compare_url")]
		public string CompareUrl { get; set; }

		/// <summary>
		/// Nullable, so commits that are not from a pull request can leave it empty.
		/// </summary>
		[JsonProperty("pull_request_number")]
		public int? PullRequestNumber { get; set; }
	}
}
