/*
 * Json.NET mapping of a branch with its last build, and of the paged list response holding
 * branches.
 */
using System;
using Newtonsoft.Json;

namespace Web.Services.Travis.Entities
{
	public class BranchDto
	{
		/// <summary>
		/// Properties named with "@" carry response metadata rather than branch data.
		/// </summary>
		[JsonProperty("@type")]
		public string Type { get; set; }

		[JsonProperty("@href")]
		public string Href { get; set; }

		[JsonProperty("@representation")]
		public string Representation { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("default_branch")]
		public bool DefaultBranch { get; set; }

		[JsonProperty("exists_on_github")]
		public bool ExistsOnGithub { get; set; }

		[JsonProperty("last_build")]
		public BuildDto LastBuild { get; set; }
	}

	public class BranchesResponseDto
	{
		[JsonProperty("@type")]
		public string Type { get; set; }

		[JsonProperty("@href")]
		public string Href { get; set; }

		[JsonProperty("@representation")]
		public string Representation { get; set; }

		/// <summary>
		/// Limit, offset and end flags for walking the branch list page by page.
		/// </summary>
		[JsonProperty("@pagination")]
		public Pagination Pagination { get; set; }

		[JsonProperty("branches")]
		public BranchDto[] Branches { get; set; }
	}
}
