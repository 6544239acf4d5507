using System;
using System.Collections.Immutable;
using System.Linq;
using Jalrivan.Entities.ActionCenter.V1;

namespace Web.Services.ActionCenter
{
    /// <summary>
    /// This is the per-item view of activities and comments. Both lists default to empty, so a new
    /// or Empty instance holds no null lists.
    /// </summary>
    public record EntityExtensions
    {
        public static readonly EntityExtensions Empty = new EntityExtensions();

        public ImmutableList<Activity> Activities { get; init; } =
            ImmutableList<Activity>.Empty;

        public ImmutableList<Comment> Comments { get; init; } = ImmutableList<Comment>.Empty;

        /// <summary>
        /// Both the flag and the type must match. The result is an empty array when nothing
        /// matches.
        /// </summary>
        public Activity[] GetActivitiesInProgress(ActivityType type)
        {
            return Activities
                   .Where(a => a.InProgress && a.Type == type)
                   .ToArray();
        }
    }
}
