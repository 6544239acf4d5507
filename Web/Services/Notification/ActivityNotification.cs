/*
 * Builds an entity notification whose title, URI and web link all come from the given entity view
 * model, and keeps that model and the related activity for whoever handles the notification.
 */
using Jalrivan.Entities.ActionCenter.V1;
using JetBrains.Annotations;
using Web.ViewModels;

namespace Web.Services.Notification;

public class ActivityNotification : EntityNotification
{
    public ActivityNotification(string message, NotificationType type, NotificationIconType icon, IMonitorableEntityViewModel entityModel, [NotNull] Activity activity)
        : base(entityModel.UniqueName, message, type, icon, entityModel.Uri, entityModel.WebUrl)
    {
        EntityModel = entityModel;
        Activity    = activity;
    }

    public IMonitorableEntityViewModel EntityModel { [PublicAPI] get; }
    public Activity                    Activity    { [PublicAPI] get; }
}
