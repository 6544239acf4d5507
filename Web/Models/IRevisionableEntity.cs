/*
 * Exposes an entity's revision as a long number.
 */
namespace Web.Models
{
    public interface IRevisionableEntity
    {
        long Revision { get; }
    }
}
