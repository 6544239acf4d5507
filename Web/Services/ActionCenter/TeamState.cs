/*
 * Immutable team record mapping entity URIs to their extensions; the init-only dictionary means
 * changes produce new records.
 */
using System.Collections.Immutable;
using Jalrivan.Entities.Uri.V1;

namespace Web.Services.ActionCenter;

public record TeamState
{
    /// <summary>
    /// Holds the same empty dictionary the property initializer already supplies, so it equals a
    /// freshly constructed TeamState.
    /// </summary>
    public static readonly TeamState Empty = new TeamState 
    {
        EntityExtensions = ImmutableDictionary<EntityUri, EntityExtensions>.Empty   
    };
    
    public ImmutableDictionary<EntityUri, EntityExtensions> EntityExtensions { get; init; } = ImmutableDictionary<EntityUri, EntityExtensions>.Empty;
}
