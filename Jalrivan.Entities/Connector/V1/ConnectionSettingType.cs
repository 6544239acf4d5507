/*
 * Numbers each connection kind explicitly; Unknown is 0, the default of an unset field.
 */
namespace Jalrivan.Entities.Connector.V1;

public enum ConnectionSettingType
{
    Unknown = 0,
    Tfs = 1,
    AppVeyor = 2,
    Jenkins = 3,
    Travis = 4,
    TeamCity = 5,
    CompatibleServer = 6,
    JalrivanService = 7,
    Gitlab = 8,
    Github = 9,
    Jira = 10
}
