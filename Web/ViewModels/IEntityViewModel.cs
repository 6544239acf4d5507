/*
 * Exposes an entity's id, name, web URL and URI, and yields it with its descendants.
 */
using System.Collections.Generic;
using Jalrivan.Entities.Uri.V1;

namespace Web.ViewModels
{
    public interface IEntityViewModel
    {
        string Id { get; }
        string Name { get; }
        string WebUrl { get; }
        EntityUri Uri { get; }

        IEnumerable<EntityViewModelBase> GetEntityWithDescendants();
    }
}
