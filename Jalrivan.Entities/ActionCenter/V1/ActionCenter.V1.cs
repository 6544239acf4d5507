/*
 * Declares the data shapes of the action center. Dashboards hold panels and entity groups, and
 * list panels hold rules that filter builds, releases, work items and pull requests. Activities
 * and comments are attached to an entity URI. Nesting runs DashboardSettings to PanelSettings to
 * ActionRuleSettings to the per-kind filters, and DashboardSettings to EntityGroupSettings to
 * ServerMonitoringSettings. Apart from ToString overrides, the only behaviour is
 * DashboardSettings.Clone, which hands the copy to CloneUtils.DeepCloneUsingSerialization.
 * Activities, comments and dashboard info travel as IEventContent, and the Revisioned array types
 * pair a batch with a long revision.
 */
using Jalrivan.Common;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Events.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;

namespace Jalrivan.Entities.ActionCenter.V1
{
    
    /// <summary>
    /// Bundles one filter per entity kind with the entity group they apply to. Only
    /// CommonEntityFilter has an initializer, so BuildFilter, ReleaseFilter, WorkItemFilter and
    /// PullRequestFilter are null until assigned, and readers must allow for that.
    /// </summary>
    public class ActionRuleSettings
    {
        public Guid EntityGroupId
        {
            get;
            set;
        }
   
        public BuildFilter BuildFilter
        {
            get;
            set;
        }
   
        public ReleaseFilter ReleaseFilter
        {
            get;
            set;
        }
   
        public WorkItemFilter WorkItemFilter
        {
            get;
            set;
        }
   
        public PullRequestFilter PullRequestFilter
        {
            get;
            set;
        }
        public CommonEntityFilter CommonEntityFilter { get; set; } = new CommonEntityFilter();
    }
    
    /// <summary>
    /// A user's activity on the entity at TargetUri. Started is a non-nullable DateTime, while
    /// Finished and ExpiresAt may be null. InProgress is a separate flag that nothing here keeps in
    /// step with Finished.
    /// </summary>
    public class Activity : IEventContent
    {
   
        public Guid Id
        {
            get;
            set;
        }
   
        public EntityUri? TargetUri
        {
            get;
            set;
        }
   
        public ActivityType Type
        {
            get;
            set;
        }
   
        public Jalrivan.Entities.JalrivanUser? User
        {
            get;
            set;
        }
   
        public DateTime Started
        {
            get;
            set;
        }
        
        public DateTime? Finished
        {
            get;
            set;
        }
        
        public DateTime? ExpiresAt
        {
            get;
            set;
        }
        
        public bool InProgress
        {
            get;
            set;
        }
   
        public string LegacyInvestigationUserId
        {
            get;
            set;
        }
    }
    
    public class BuildFilter
    {
        public bool OnlyMyBuilds { get; set; }
        public string? BranchFilterRegex { get; set; }
        public bool InvertBranchFilterRegex { get; set; }
    }
    
    /// <summary>
    /// A message attached to the entity at TargetUri. ActivityId is optional and, when set, refers
    /// to an Activity by that Activity's Id.
    /// </summary>
    public class Comment : IEventContent
    {
        public Guid Id
        {
            get;
            set;
        }
        public EntityUri TargetUri
        {
            get;
            set;
        }
        public Guid? ActivityId
        {
            get;
            set;
        }
        public DateTime Created
        {
            get;
            set;
        }
        public DateTime LastUpdate
        {
            get;
            set;
        }
        public Jalrivan.Entities.JalrivanUser? Author
        {
            get;
            set;
        }
        public string Message
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Each bound is nullable, so any of them may be unset. ToString returns only the runtime type
    /// name, so two filters with different bounds print the same.
    /// </summary>
    public class CommonEntityFilter
    {
        public override string ToString() => this.GetType().Name ?? "";
        public Severity? MinSeverity { get; set; }
        public Severity? MaxSeverity { get; set; }
        public TimeSpan? LastActivitySince { get; set; }
    }
    
    /// <summary>
    /// Event payload describing a dashboard by Id, Name and sharing state. LastSettingsChangeBy is
    /// nullable, while Owner is not marked nullable.
    /// </summary>
    public class DashboardInfo:IEventContent
    {
        public Guid Id
        {
            get;
            set;
        }
        public long Revision
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }
        public bool IsShared
        {
            get;
            set;
        }
        public DateTime LastSettingsChangeDate
        {
            get;
            set;
        }
        public Jalrivan.Entities.JalrivanUser? LastSettingsChangeBy
        {
            get;
            set;
        }
        public Jalrivan.Entities.JalrivanUser Owner { get; set; }
    }
    
    [SettingsKey("Dashboard")]
    public class DashboardSettings:ISettingsBase
    {
        /// <summary>
        /// Sets Version to 1, so every instance built through this constructor starts at 1 unless a
        /// later assignment overwrites it.
        /// </summary>
        public DashboardSettings()
        {
            Version = 1;
        }
        
        public int Version
        {
            get;
            set;
        }
        public Guid Id
        {
            get;
            set;
        }
        /// <summary>
        /// The lists and the Tags dictionary start empty rather than null, so callers can add to
        /// them without a null check.
        /// </summary>
        public List<PanelSettings> Panels { get; set; } = new();
        public List<EntityGroupSettings> EntityGroups { get; set; } = new();
   
        /// <summary>
        /// Elements are typed by interface, so each one can be any IConnectionSettings
        /// implementation, with its own Type value.
        /// </summary>
        public List<IConnectionSettings> UsedConnections { get; set; } = new();
        public Dictionary<string,string> Tags { get; set; } = new();
        public string Name
        {
            get;
            set;
        }
        public bool IsShared
        {
            get;
            set;
        }
        
        /// <summary>
        /// The copy comes from CloneUtils.DeepCloneUsingSerialization and is typed as
        /// ISettingsBase, so it needs a cast to reach DashboardSettings members.
        /// </summary>
        public Jalrivan.Entities.ISettingsBase Clone()
        {
            return CloneUtils.DeepCloneUsingSerialization(this);
        }
    }
    
    public class EntityGroupSettings
    {
        public Guid Id
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }

        public override string ToString() => $"{nameof(Name)}: {Name}, {nameof(Id)}: {Id}";
        public List<ServerMonitoringSettings> MonitoringSettings { get; set; } = new();
    }
    
    /// <summary>
    /// A panel whose Rules list starts empty. Mode has no initializer, so it holds the enum's zero
    /// value until assigned.
    /// </summary>
    public class EntityListPanelSettings : PanelSettings
    {
        public EntityListPanelMode Mode { get; set; }
        public List<ActionRuleSettings> Rules { get; set; } = new();
    }
    
    /// <summary>
    /// Abstract, so only subclasses such as EntityListPanelSettings are created. ToString prefixes
    /// the runtime type name, which lets panels of different kinds print differently.
    /// </summary>
    public abstract class PanelSettings
    {
        [System.ComponentModel.DataAnnotations.Required]
        public Guid Id
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }

        public override string ToString()
        {
            return $"{this.GetType().Name}: {nameof(Name)}: {Name}, {nameof(Id)}: {Id}";
        }
    }
    
    public class PullRequestFilter
    {
        public Jalrivan.Entities.ActionCenter.V1.PullRequestFilterMode Mode { get; set; }
    }
    
    public class ReleaseFilter
    {
        public bool OnlyMyReleases { get; set; }
    }
    
    /// <summary>
    /// Pairs an Activity array with a long Revision under IRevisioned. Content has no initializer
    /// and is null until set.
    /// </summary>
    public class RevisionedActivityArray : Jalrivan.Entities.Common.V1.IRevisioned<Jalrivan.Entities.ActionCenter.V1.Activity[]>
    {
        public Activity[] Content
        {
            get;
            set;
        }

        public long Revision
        {
            get;
            set;
        }
    }
    
    /// <summary>
    /// Same pairing as RevisionedActivityArray, for Comment arrays. Content is null until set.
    /// </summary>
    public class RevisionedCommentArray : Jalrivan.Entities.Common.V1.IRevisioned<Jalrivan.Entities.ActionCenter.V1.Comment[]>
    {
        public Comment[] Content
        {
            get;
            set;
        }

        public long Revision
        {
            get;
            set;
        }
    }
}
