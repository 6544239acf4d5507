using System.Collections.Generic;
using System.Collections.Immutable;
using Jalrivan.Entities;

namespace Web.Models
{
    public class WorkItemQueryState : EntityState
    {
        public WorkItemQueryState(string id, IEnumerable<WorkItemState> workItems) : base(id)
        {
            WorkItems = workItems.ToImmutableList();
        }

        public ImmutableList<WorkItemState> WorkItems { get; }
    }

    public class WorkItemState : EntityState
    {
        public WorkItemState(string id, WorkItemType type, DateTime? date, User author, long revision, string description, string url) : base(id)
        {
            Type = type;
            LastChangeDate = date;
            LastChangeBy = author;
            Revision = revision;
            Name = description;
            WebUrl = url;
        }

        public WorkItemType Type { get; }
        public DateTime? LastChangeDate { get; }
        public User LastChangeBy { get; }
        public long Revision { get; }
        public string Name { get; }
        public string WebUrl { get; }
    }

    public class WorkItemQueryMetadata : EntityMetadata
    {
        public WorkItemQueryMetadata(string id, string name, string webUrl, string category)
            : base(id, name, webUrl)
        {
            Category = category;
        }

        public string Category { get; }
    }
}
