/*
 * Kind of change an event reports; Created is 0, the default.
 */
namespace Jalrivan.Entities.Events.V1;

public enum EventAction
{
    Created = 0,
    Updated = 1,
    Deleted = 2
}
