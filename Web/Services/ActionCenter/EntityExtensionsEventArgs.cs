using System;

namespace Web.Services.ActionCenter
{
    /// <summary>
    /// This carries the changed extensions. CollaborationManager raises its change event with
    /// EventArgs.Empty instead.
    /// </summary>
    public class EntityExtensionsEventArgs : EventArgs
    {
        public EntityExtensions ChangedExtensions { get; set; }
    }
}
