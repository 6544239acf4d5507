/*
 * One membership link: the descriptor of the containing group and the descriptor of its member.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class MembershipDto
    {
        [JsonProperty("containerDescriptor")]
        public string ContainerDescriptor { get; set; }

        [JsonProperty("memberDescriptor")]
        public string MemberDescriptor { get; set; }
    }
}
