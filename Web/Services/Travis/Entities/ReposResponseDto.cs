/*
 * Json.NET mapping of a repository with a summary of its last build, and of the response listing
 * repositories.
 */
using Newtonsoft.Json;

namespace Web.Services.Travis.Entities
{
	public class RepoDto
	{
		[JsonProperty("id")]
		public int Id { get; set; }

		[JsonProperty("slug")]
		public string Slug { get; set; }

		[JsonProperty("description")]
		public string Description { get; set; }

		/// <summary>
		/// Nullable because a repository may have no build yet.
		/// </summary>
		[JsonProperty("last_build_id")]
		public int? LastBuildId { get; set; }

		[JsonProperty("last_build_number")]
		public string LastBuildNumber { get; set; }

		/// <summary>
		/// Raw state text; unlike BuildDto.Status it is not mapped to BuildStatus here.
		/// </summary>
		[JsonProperty("last_build_state")]
		public string LastBuildState { get; set; }

		[JsonProperty("last_build_duration")]
		public int? LastBuildDuration { get; set; }

		/// <summary>
		/// Start and finish times stay as strings, unlike the DateTime fields on BuildDto.
		/// </summary>
		[JsonProperty("last_build_started_at")]
		public string LastBuildStartedAt { get; set; }

		[JsonProperty("last_build_finished_at")]
		public string LastBuildFinishedAt { get; set; }

		[JsonProperty("active")]
		public bool Active { get; set; }

		[JsonProperty("github_language")]
		public string GithubLanguage { get; set; }
	}

	public class ReposResponseDto
	{
		[JsonProperty("repos")]
		public RepoDto[] Repos { get; set; }
	}
}
