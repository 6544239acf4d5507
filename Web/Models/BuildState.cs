/*
 * Immutable snapshot of one build: its status, optional queue, start and finish times, triggering
 * user, privacy flag, web URL and contributors. The two shorter constructors both funnel into the
 * full one with an empty contributor list, so Contributors is never null when they are used.
 */
using System.Collections.Immutable;
using System;
using System.Collections.Generic;
using System.Linq;
using Web.Services.Builds;
using Jalrivan.Common;
using Jalrivan.Entities;

namespace Web.Models;

public class BuildState : EntityState
{
    public BuildState(
        string id, 
        BuildStatus status, 
        DateTime? queueTime,
        DateTime? startTime,
        DateTime? finishTime, 
        User triggeredByUser, 
        bool isPrivateBuild, 
        string webUrl, 
        IEnumerable<User> contributors)
        : base(id)
    {
        Status = status;
        QueueTime = queueTime;
        StartTime = startTime;
        FinishTime = finishTime;
        TriggeredByUser = triggeredByUser;
        IsPrivateBuild = isPrivateBuild;
        WebUrl = webUrl;
        // ToImmutableList throws ArgumentNullException on a null source, so callers of this
        // overload must pass a sequence, even an empty one.
        Contributors = ImmutableList.ToImmutableList(contributors);
    }

    public BuildState(
        string id,
        BuildStatus status,
        DateTime? queueTime,
        DateTime? startTime,
        DateTime? finishTime,
        User triggeredByUser,
        bool isPrivateBuild,
        string webUrl)
        : this(
            id,
            status,
            queueTime,
            startTime,
            finishTime,
            triggeredByUser,
            isPrivateBuild,
            webUrl,
            Enumerable.Empty<User>())
    {
    }

    /// <summary>
    /// This overload differs from the one above only by lacking queueTime, so a call with seven
    /// arguments binds here and its first DateTime? is read as the start time, not the queue time.
    /// </summary>
    public BuildState(
        string id,
        BuildStatus status,
        DateTime? startTime,
        DateTime? finishTime,
        User triggeredByUser,
        bool isPrivateBuild,
        string webUrl)
        : this(
            id,
            status,
            queueTime: null,
            startTime,
            finishTime,
            triggeredByUser,
            isPrivateBuild,
            webUrl,
            Enumerable.Empty<User>())
    {
    }

    public BuildStatus Status { get; }

    public DateTime? QueueTime { get; }
    
    public DateTime? StartTime { get; }

    public DateTime? FinishTime { get; }

    public User TriggeredByUser { get; }

    public ImmutableList<User> Contributors { get; }

    public bool IsPrivateBuild { get; }

    public string WebUrl { get; }
}
