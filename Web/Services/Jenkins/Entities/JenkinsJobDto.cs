using Newtonsoft.Json;

namespace Web.Services.Jenkins.Entities
{
    /// <summary>
    /// A job, folder or multi-branch job; folders and multi-branch jobs hold their children in
    /// Jobs.
    /// </summary>
    public class JenkinsJobDto
    {
        /// <summary>
        /// Jenkins' class name of the item, sent with every object whatever the tree filter.
        /// </summary>
        [JsonProperty("_class")]
        public string Class { get; set; }

        public bool IsMultiBranchJob => Class != null && Class.EndsWith("MultiBranchProject");

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Url { get; set; }

        public bool Buildable { get; set; }

        public JenkinsJobDto[] Jobs { get; set; }

        /// <summary>
        /// Newest first.
        /// </summary>
        public JenkinsBuildDto[] Builds { get; set; }
    }
}
