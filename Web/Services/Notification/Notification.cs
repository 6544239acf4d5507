/*
 * Holds the immutable title, message, type and icon of a user-facing notification and renders
 * title, message and type as one line of text.
 */
using System;
using JetBrains.Annotations;
using Web.ViewModels;

namespace Web.Services.Notification;

public class Notification
{
    private const string LabelTitle   = "Title";
    private const string LabelMessage = "Message";
    private const string LabelType    = "Type";

    public Notification(
        string title,
        string message,
        NotificationType type,
        NotificationIconType icon)
    {
        // Title is checked before message, so when both are null the exception names title.
        if (title == null)
            throw new ArgumentNullException(nameof(title));

        Message = message ?? throw new ArgumentNullException(nameof(message));
        Type    = type;
        Icon    = icon;
        Title   = title;
    }

    [PublicAPI]
    public string Title { get; }

    [PublicAPI]
    public string Message { get; }

    [PublicAPI]
    public NotificationType Type { get; }

    [PublicAPI]
    public NotificationIconType Icon { get; }

    public override string ToString()
    {
        // Icon is left out of the text; the labels come from the constants above.
        return $"{LabelTitle}: {Title}, {LabelMessage}: {Message}, {LabelType}: {Type}";
    }
}
