/*
 * Models a token endpoint response body. Each token field carries both Newtonsoft and
 * System.Text.Json name attributes, so either serializer maps the snake_case names. RequestId has
 * no attribute and uses its property name, and ExpiresIn is kept as a string.
 */
using Newtonsoft.Json;

namespace Web.Models
{
    public class OAuthTokenResponseModel
    {
        [JsonProperty(PropertyName = "access_token")]
        [System.Text.Json.Serialization.JsonPropertyName("access_token")]
        public string AccessToken { get; set; }
        
        [JsonProperty(PropertyName = "token_type")] 
        [System.Text.Json.Serialization.JsonPropertyName("token_type")]
        public string TokenType { get; set; }

        [JsonProperty(PropertyName = "expires_in")]
        [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        public string ExpiresIn { get; set; }

        [JsonProperty(PropertyName = "refresh_token")]
        [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }

        public int RequestId { get; set; }
    }
}
