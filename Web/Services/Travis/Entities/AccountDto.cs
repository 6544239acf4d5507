/*
 * Json.NET mapping of an account and of the list response that wraps accounts.
 */
using System;
using Newtonsoft.Json;

namespace Web.Services.Travis.Entities
{
	public class AccountDto
	{
		[JsonProperty("id")]
		public int Id { get; set; }

		/// <summary>
		/// Typed as object, so whatever JSON value arrives is kept as is.
		/// </summary>
		[JsonProperty("name")]
		public Object Name { get; set; }

		[JsonProperty("login")]
		public string Login { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("repos_count")]
		public int? ReposCount { get; set; }

		[JsonProperty("avatar_url")]
		public string AvatarUrl { get; set; }
	}

	public class AccountsResponseDto
	{
		[JsonProperty("accounts")]
		public AccountDto[] Accounts { get; set; }
	}
}
