/*
 * Json.NET bodies for trading a GitHub token for an access token.
 */
using Newtonsoft.Json;

namespace Web.Services.Travis.Entities
{
	public class AuthenticationRequestDto
	{
		[JsonProperty("github_token")]
		public string GithubToken { get; set; }
	}

	public class AuthenticationResponseDto
	{
		[JsonProperty("access_token")]
		public string AccessToken { get; set; }
	}
}
