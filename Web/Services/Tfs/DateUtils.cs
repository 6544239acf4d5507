/*
 * Formats a UTC time in local time as " at <short time>" for today, and otherwise as "on MMM dd at
 * <short time>".
 */
using System;

namespace Web.Services.Tfs
{
    public static class DateUtils
    {
        public static string NiceLocalEventTimeFormat(DateTime utcDateTime)
        {
            var dateTime = utcDateTime.ToLocalTime();
            if (DateTime.Now.Date == dateTime.Date)
            {
                return " at " + dateTime.ToString("t");
            }
            return "on " + dateTime.ToString("MMM dd") + " at " + dateTime.ToString("t");
        }
    }
}
