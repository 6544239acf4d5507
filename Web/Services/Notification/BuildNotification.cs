/*
 * Builds an entity notification for a build: the title and URI come from the build definition,
 * while the web link points at the specific build.
 */
using System;
using Jalrivan.Entities.Uri.V1;
using JetBrains.Annotations;
using Web.ViewModels;

namespace Web.Services.Notification;

public class BuildNotification : EntityNotification
{
    public BuildNotification(string message, NotificationType type, NotificationIconType icon, [NotNull] BuildDefinitionViewModel definition, [NotNull] BuildViewModel build)
        : base(definition.UniqueName, message, type, icon, definition.Uri, build.WebUrl)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        Build      = build;
    }

    public BuildDefinitionViewModel Definition { [PublicAPI] get; }
    public BuildViewModel           Build      { [PublicAPI] get; }

    public override string ToString()
    {
        // Appends the build id to the entity text, e.g. "..., WebUrl: w, Build id: 17"; a null
        // Build appends an empty id.
        return base.ToString() + ", Build id: " + Build?.Id;
    }
}
