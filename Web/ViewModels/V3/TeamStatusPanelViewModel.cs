/*
 * Dashboard panel holding only an id and name, marked NotImplemented.
 */
using System;
using Jalrivan.Common;

namespace Web.ViewModels.V3;

[NotImplemented]
public class TeamStatusPanelViewModel : DashboardPanelViewModel
{
    public TeamStatusPanelViewModel(Guid id, string name) : base(id, name)
    {
    }
}
