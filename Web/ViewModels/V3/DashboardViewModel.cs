/*
 * Builds a read-only dashboard view model from settings or raw values, and derives its overall
 * severity, attention flag and status icon from the entities in its watch-list panels. The
 * constructor copies panels and tags into immutable collections, then runs SetSeverity, which must
 * finish before the icon is chosen because the icon is mapped from Severity.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Web.Services;

namespace Web.ViewModels.V3;

public class DashboardViewModel
{
    public DashboardViewModel(DashboardSettings settings, bool isOwnedByMe, DashboardPanelViewModel[] panels) :
        this(settings.Id, settings.Name, settings.IsShared, isOwnedByMe, settings.Tags, panels)
    {
    }

    [SuppressMessage("ReSharper", "ParameterOnlyUsedForPreconditionCheck.Global")]
    public DashboardViewModel(Guid id, string name, bool isShared, bool isOwnedByMe,
        IDictionary<string, string> tags, params DashboardPanelViewModel[] panels)
    {
        // A params array can still be passed explicitly as null, so it is rejected here.
        if (panels == null)
        {
            throw new ArgumentNullException(nameof(panels));
        }

        Id = id;
        Name = name;
        Panels = panels.ToImmutableList();
        IsShared = isShared;
        IsOwnedByMe = isOwnedByMe;
        Tags = tags.ToImmutableDictionary();
        // SetSeverity reads Panels, so it must run after Panels is assigned.
        SetSeverity();

        IconType = GetDashboardStatusIcon(Severity);
    }

    public Guid Id { get; }
    public string Name { get; }
    public Severity Severity { get; private set; }
    public bool NeedsAttention { get; private set; }
    public bool IsShared { get; }
    public bool IsOwnedByMe { get; }
    public DashboardIconType IconType { get; }
    public ImmutableList<DashboardPanelViewModel> Panels { get; }
    public ImmutableDictionary<string, string> Tags { get; set; }

    private DashboardIconType GetDashboardStatusIcon(Severity severity)
    {
        return severity switch
        {
            Severity.Ok => DashboardIconType.GreenSquareCheck,
            Severity.Info => DashboardIconType.BlueInfo,
            Severity.Warning => DashboardIconType.YellowWarning,
            Severity.Critical => DashboardIconType.RedWarning,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private void SetSeverity()
    {
        // Only watch-list entity panels count, and their entities are joined in panel order into
        // one sequence.
        var trackedEntities = Panels.OfType<EntityListPanelViewModel>()
            .Where(p => p.Mode == EntityListPanelMode.WatchList)
            .SelectMany(p => p.Entities);

        // An entity adds to NeedsAttention only if it needs attention and is neither acknowledged
        // nor being worked on.
        var status = DashboardStatusAggregator.Aggregate(GetEntitiesAffectingStatus(trackedEntities), entity => entity.Severity,
            entity => entity.NeedsAttention && !entity.IsAcknowledged && !entity.IsWorkedOn);

        Severity = status.Severity;
        NeedsAttention = status.NeedsAttention;
    }

    private static IEnumerable<IMonitorableEntityViewModel> GetEntitiesAffectingStatus(IEnumerable<IMonitorableEntityViewModel> trackedEntities)
    {
        foreach (var entity in trackedEntities)
        {
            // The worked-on entity is yielded before the loop stops, so for A, B (worked on), C
            // across all watch lists, only A and B are aggregated.
            yield return entity;
            
            if (entity.IsWorkedOn)
            {
                // Once an entity is being worked on, stop going further down the list.
                break;
            }
        }
    }
}
