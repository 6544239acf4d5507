/*
 * Extends the base notification with the URI of the entity it concerns and an optional web link,
 * and adds both to the text form.
 */
using System;
using Jalrivan.Entities.Uri.V1;
using JetBrains.Annotations;
using Web.ViewModels;

namespace Web.Services.Notification;

public class EntityNotification : Notification
{
    public EntityNotification(string title,
                              string message,
                              NotificationType type,
                              NotificationIconType icon,
                              EntityUri entityUri,
                              string webUrl)
        : base(title, message, type, icon)
    {
        // The URI is required, but webUrl is stored unchecked and may be null.
        if (entityUri == null)
            throw new ArgumentNullException(nameof(entityUri));

        EntityUri = entityUri;
        WebUrl    = webUrl;
    }

    [PublicAPI]
    public EntityUri EntityUri { get; }

    [PublicAPI]
    public string WebUrl { get; }

    public override string ToString()
    {
        // With a null WebUrl this yields e.g. "Title: t, Message: m, Type: x, Uri: u, WebUrl: ",
        // since null interpolates as empty.
        return $"{base.ToString()}, Uri: {EntityUri}, WebUrl: {WebUrl}";
    }
}
