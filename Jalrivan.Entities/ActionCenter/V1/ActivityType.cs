/*
 * Numbered kinds of activity, with Unknown as 0, the default value.
 */
namespace Jalrivan.Entities.ActionCenter.V1;

public enum ActivityType
{
    Unknown = 0,
    WorkOn = 1,
    Investigate = 2,
    Review = 3
}
