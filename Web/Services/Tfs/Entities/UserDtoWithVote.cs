/*
 * A user plus the integer vote they cast, as used for pull request reviewers.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities
{
    public class UserDtoWithVote : UserDto
    {
        [JsonProperty("vote")]
        public int Vote { get; set; }
    }
}
