/*
 * Dashboard panel that lists monitorable entities in a given mode; the entities are copied into an
 * immutable list at construction, so later changes to the source do not reach the panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Jalrivan.Entities.ActionCenter.V1;

namespace Web.ViewModels.V3
{
    public class EntityListPanelViewModel : DashboardPanelViewModel
    {
        public EntityListPanelViewModel(Guid id, string name, EntityListPanelMode mode, IEnumerable<IMonitorableEntityViewModel> entities) : base(id, name)
        {
            Mode = mode;
            Entities = entities.ToImmutableList();
        }

        public ImmutableList<IMonitorableEntityViewModel> Entities { get; private set; }
        public EntityListPanelMode Mode { get; }
    }
}
