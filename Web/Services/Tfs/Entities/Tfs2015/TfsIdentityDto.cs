/*
 * Maps an identity record: its ids, names, descriptor and subject descriptor, subject kind, and
 * whether it is a container.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class TfsIdentityDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("uniqueName")]
        public string UniqueName { get; set; }

        [JsonProperty("descriptor")]
        public string Descriptor { get; set; }

        [JsonProperty("subjectDescriptor")]
        public string SubjectDescriptor { get; set; }

        /// <summary>
        /// MemberOf and Members hold plain strings rather than nested identity objects, so they are
        /// not resolved here.
        /// </summary>
        [JsonProperty("memberOf")]
        public List<string> MemberOf { get; set; }

        [JsonProperty("members")]
        public List<string> Members { get; set; }

        [JsonProperty("isContainer")]
        public bool IsContainer { get; set; }

        [JsonProperty("subjectKind")]
        public string SubjectKind { get; set; }
    }
}
