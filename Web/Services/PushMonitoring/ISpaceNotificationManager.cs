/*
 * Subscribes a listener to events of given spaces; disposing the returned handle asynchronously
 * ends the subscription. Also lists notified types per space.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;

namespace Web.Services.PushMonitoring
{
    public interface ISpaceNotificationManager : IService
    {
        event EventHandler<EventArgs> MonitoringRestarted;

        Task<IAsyncDisposable> SubscribeToSpaceEvents(SpaceUri[] spaceUris, ISpaceEventListener listener);
        Task<Dictionary<SpaceUri, MonitorableEntityType[]>> GetSpacesWithNotifications();
    }
}
