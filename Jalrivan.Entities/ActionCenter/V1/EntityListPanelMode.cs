/*
 * Two panel modes with implicit values, ActionList 0 and WatchList 1.
 */
namespace Jalrivan.Entities.ActionCenter.V1;

public enum EntityListPanelMode
{
    ActionList,
    WatchList
}
