using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities
{
    /// <summary>
    /// Id formats differ between server versions, so compare Id only as opaque text. AccountName is
    /// never read from or written to JSON.
    /// </summary>
    public class UserDto
    {
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("uniqueName")]
        public string UniqueName { get; set; }

        /// <summary>
        /// The JSON name is "emailAddress", not the property name.
        /// </summary>
        [JsonProperty("emailAddress")]
        public string Email { get; set; }

        /// <summary>
        /// Example: 6E26E290-A544-4072-B93F-1BF059024070 in TFS 2017 and
        /// aad.YjVjODg1ODMtOTc0NC03MTc5LTkxZTktMGQ5NmM4NDk3ZDkx in TFS 2015.
        /// In TFS 2015 it can be matched with identityId from connection info.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// []TEAM FOUNDATION is usually a container
        /// </summary>
        [JsonProperty("isContainer")]
        public bool IsContainer { get; set; }

        /// <summary>
        /// TFS 2015
        /// </summary>
        [JsonProperty("isAadIdentity")]
        public bool IsAadIdentity { get; set; }

        /// <summary>
        /// TFS 2015
        /// </summary>
        [JsonProperty("subjectKind")]
        public string SubjectKind { get; set; }

        /// <summary>
        /// TFS 2015
        /// </summary>
        [JsonProperty("descriptor")]
        public string Descriptor { get; set; }

        /// <summary>
        /// TFS 2015
        /// </summary>
        [JsonProperty("originId")]
        public string OriginId { get; set; }

        /// <summary>
        /// TFS 2015
        /// </summary>
        [JsonIgnore]
        public string AccountName { get; set; }
    }
}
