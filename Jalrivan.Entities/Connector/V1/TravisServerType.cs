/*
 * Two server kinds; OpenSource is 0, the enum's default value.
 */
namespace Jalrivan.Entities.Connector.V1;

public enum TravisServerType
{
    OpenSource = 0,

    Pro = 1
}
