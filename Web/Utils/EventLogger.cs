using Newtonsoft.Json;
using NLog;

namespace Web.Utils
{
    /// <summary>
    /// Usage events: each is logged to the "EventLogger" logger, which NLog.config sends to the
    /// cloud service through HttpTarget while usage events are enabled.
    /// </summary>
    public static class EventLogger
    {
        private static readonly Logger Logger = LogManager.GetLogger("EventLogger");

        public static bool InTestMode { get; set; }

        public static void Log(string eventName, object data = null)
        {
            var logEvent = new LogEventInfo(LogLevel.Info, Logger.Name, eventName);
            logEvent.Properties["eventName"] = eventName;
            logEvent.Properties["data"] = JsonConvert.SerializeObject(data);
            logEvent.Properties["inTestMode"] = InTestMode;
            Logger.Log(logEvent);
        }
    }
}
