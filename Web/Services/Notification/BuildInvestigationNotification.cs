/*
 * Builds an EntityNotification whose name, URI and web link all come from the build definition,
 * alongside the caller's message, type and icon, then exposes that definition and its
 * investigation to handlers.
 */
using Jalrivan.Common;
using System;
using Web.Common;
using Web.Models;
using Web.Models.Notifications;
using Web.ViewModels;

namespace Web.Services.Notification
{
    /// <summary>
    /// Notification about an investigation on one build definition. It keeps the definition and the
    /// investigation for handlers to use.
    /// </summary>
    public class BuildInvestigationNotification : EntityNotification
    {
        public BuildInvestigationNotification(string message, NotificationType type, NotificationIconType icon, 
                                              BuildDefinitionViewModel definition, Investigation investigation) 
            : base(                                                                                               definition.UniqueName, message, type, icon, definition.Uri, definition.WebUrl
            )
        {
            if(definition == null)
                throw new ArgumentNullException(nameof(definition));

            // A null investigation is rejected with ArgumentNullException once the base has been
            // built.
            if (investigation == null)
                throw new ArgumentNullException(nameof(investigation));

            this.Definition = definition;
            this.Investigation = investigation;
        }

        /// <summary>
        /// Both properties are get-only, so the references set in the constructor cannot be
        /// replaced afterwards.
        /// </summary>
        public BuildDefinitionViewModel Definition
        {
            get;
        }

        public Investigation Investigation
        {
            get;
        }
    }
}
