/*
 * Maps a group subject: descriptor, display and principal names, subject kind, domain, meta type
 * and the IsAadIdentity flag. Each property binds to the JSON key of the same name in camel case.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class SecurityGroupDto
    {
        [JsonProperty("descriptor")]
        public string Descriptor { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("principalName")]
        public string PrincipalName { get; set; }

        [JsonProperty("subjectKind")]
        public string SubjectKind { get; set; }

        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("isAadIdentity")]
        public bool IsAadIdentity { get; set; }

        [JsonProperty("metaType")]
        public string MetaType { get; set; }
    }
}
