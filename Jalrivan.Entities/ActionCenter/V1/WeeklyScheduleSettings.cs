/*
 * ScheduleSettings subtype with start and end TimeSpans and a DayOfWeek-to-bool map.
 */
using System;
using System.Collections.Generic;

namespace Jalrivan.Entities.ActionCenter.V1;

public class WeeklyScheduleSettings : ScheduleSettings
{
    public TimeSpan StarTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public Dictionary<DayOfWeek, bool> Days { get; set; }
}
