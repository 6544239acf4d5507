/*
 * Common base for dashboard panels, carrying each panel's fixed id and display name.
 */
using System;

namespace Web.ViewModels.V3;

public abstract class DashboardPanelViewModel
{
    public DashboardPanelViewModel(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    public Guid Id { get; }
    public string Name { get; }
}
