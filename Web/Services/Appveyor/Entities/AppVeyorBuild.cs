using System;

namespace Web.Services.Appveyor.Entities
{
    public class AppVeyorBuild
    {
        public int BuildId { get; set; }
        public int BuildNumber { get; set; }
        /// <summary>
        /// Identifies the build in its URL.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// queued, running, success, failed or cancelled; other values are logged and read as None.
        /// </summary>
        public string Status { get; set; }
        public string Branch { get; set; }
        /// <summary>
        /// Null unless the build is for a pull request.
        /// </summary>
        public int? PullRequestId { get; set; }
        public string CommitterName { get; set; }
        public string CommitterUsername { get; set; }
        public string AuthorName { get; set; }
        public string AuthorUsername { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? Finished { get; set; }
    }
}
