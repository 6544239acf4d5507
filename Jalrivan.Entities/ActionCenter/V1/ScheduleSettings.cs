/*
 * Declares a base class with no members; WeeklyScheduleSettings derives from it.
 */
using Jalrivan.Entities.Common.V1;
using Newtonsoft.Json;

namespace Jalrivan.Entities.ActionCenter.V1;

public class ScheduleSettings
{
}
