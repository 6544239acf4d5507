using System;

namespace Web.Services.Jira
{
    /// <summary>
    /// An issue read with fields=summary,updated,key,creator and expand=changelog.
    /// </summary>
    public class IssueWithChangelog
    {
        public string Key { get; set; }

        public IssueFields Fields { get; set; }

        public IssueChangelog ChangeLog { get; set; }
    }

    public class IssueFields
    {
        public string Summary { get; set; }

        public DateTime? Updated { get; set; }

        public JiraUserDto Creator { get; set; }
    }

    public class IssueChangelog
    {
        public IssueHistory[] Histories { get; set; }
    }

    public class IssueHistory
    {
        public JiraUserDto Author { get; set; }
    }
}
