/*
 * Receives callbacks when an entity changes and when a space's notified entity types change.
 */
using System.Threading.Tasks;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;

namespace Web.Services.PushMonitoring
{
    public interface ISpaceEventListener
    {
        Task OnEntityChanged(EntityUri uri);
        Task OnSpaceNotificationLevelChanged(SpaceUri spaceUri, MonitorableEntityType[] typesWithNotifications);
    }
}
