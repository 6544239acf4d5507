/*
 * Sorts a set of monitorable entities and records the highest severity among them as the overall
 * alert level.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Jalrivan.Entities;
using Jalrivan.Entities.Common.V1;

namespace Web.ViewModels
{
    public class ActiveAlertsViewModel
    {
        public ActiveAlertsViewModel(IEnumerable<MonitorableEntityViewModelBase> entities, EntitySortOptions entitySortOptions)
        {
            if (entities == null) throw new ArgumentNullException("entities");
            if (entitySortOptions == null) throw new ArgumentNullException("entitySortOptions");

            Entities = EntitySorter.Sort(entities, entitySortOptions).ToImmutableList();
            // Max throws on an empty sequence, so DefaultIfEmpty makes an empty entity list report
            // Severity.Ok.
            Severity = Entities.Select(e => e.Severity).DefaultIfEmpty(Severity.Ok).Max();
        }

        public ImmutableList<MonitorableEntityViewModelBase> Entities { get; }

        public Severity Severity { get; }
    }
}
