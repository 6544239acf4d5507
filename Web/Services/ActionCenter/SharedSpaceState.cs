/*
 * Mutable holder pairing a space's entity URI with its investigations.
 */
using Jalrivan.Entities.Uri.V1;
using Web.Models;

namespace Web.Services.ActionCenter;

public class SharedSpaceState
{
    public EntityUri SpaceUri { get; set; }
    
    public List<Investigation> Investigations { get; set; }
}
