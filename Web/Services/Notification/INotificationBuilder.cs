/*
 * Derives notifications by comparing old and new dashboard view models.
 */
using System.Collections.Generic;
using Web.ViewModels.V3;

namespace Web.Services.Notification
{
    public interface INotificationBuilder
    {
        IEnumerable<Notification> GetNotifications(ICollection<DashboardViewModel> oldModels, ICollection<DashboardViewModel> newModels);
    }
}
