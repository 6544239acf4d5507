/*
 * Maps the login, numeric id, avatar URL, gravatar id, account type, name and email fields of a
 * user JSON object by their snake_case names.
 */
using Newtonsoft.Json;

namespace Web.Services.Github.Entities
{
    public class GithubUserDto
    {
        [JsonProperty("login")] public string Login { get; set; }
        [JsonProperty("id")] public int Id { get; set; }

        [JsonProperty("avatar_url")] public string AvatarUrl { get; set; }

        [JsonProperty("gravatar_id")] public string GravatarId { get; set; }

        [JsonProperty("type")] public string Type { get; set; }

        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("email")] public string Email { get; set; }
    }
}
