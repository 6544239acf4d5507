using NLog;
using System;
using System.Collections.Concurrent;

namespace Jalrivan.Common
{
    public static class NLogExtensions
    {
        private static readonly ConcurrentDictionary<string, DateTime> LastLogged = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Logs a message at most once in each period for the same logger and message format;
        /// repeats within the period are dropped.
        /// </summary>
        public static void LogOnce(this Logger logger, TimeSpan period, LogLevel level, Exception exception, string message, params object[] arguments)
        {
            var now = DateTime.UtcNow;
            var key = logger.Name + "|" + level + "|" + message;
            var last = LastLogged.GetOrAdd(key, DateTime.MinValue);
            if (now - last < period || !LastLogged.TryUpdate(key, now, last))
            {
                return;
            }

            logger.Log(level, exception, message, arguments);
        }

        public static void LogOnce(this Logger logger, TimeSpan period, LogLevel level, string message, params object[] arguments)
        {
            LogOnce(logger, period, level, null, message, arguments);
        }
    }

    /// <summary>
    /// A logger for one instance of a class: every message starts with the instance's id.
    /// </summary>
    public class InstanceLogger
    {
        private readonly Logger logger;

        public InstanceLogger(Type type)
        {
            logger = LogManager.GetLogger(type.FullName);
        }

        public string InstanceId { get; set; }

        public bool IsTraceEnabled => logger.IsTraceEnabled;

        public void Trace(string message, params object[] arguments) => Log(LogLevel.Trace, null, message, arguments);
        public void Trace(Exception exception, string message, params object[] arguments) => Log(LogLevel.Trace, exception, message, arguments);
        public void Debug(string message, params object[] arguments) => Log(LogLevel.Debug, null, message, arguments);
        public void Debug(Exception exception, string message, params object[] arguments) => Log(LogLevel.Debug, exception, message, arguments);
        public void Info(string message, params object[] arguments) => Log(LogLevel.Info, null, message, arguments);
        public void Info(Exception exception, string message, params object[] arguments) => Log(LogLevel.Info, exception, message, arguments);
        public void Warn(string message, params object[] arguments) => Log(LogLevel.Warn, null, message, arguments);
        public void Warn(Exception exception, string message, params object[] arguments) => Log(LogLevel.Warn, exception, message, arguments);
        public void Error(string message, params object[] arguments) => Log(LogLevel.Error, null, message, arguments);
        public void Error(Exception exception, string message, params object[] arguments) => Log(LogLevel.Error, exception, message, arguments);

        public void LogOnce(TimeSpan period, LogLevel level, Exception exception, string message, params object[] arguments)
        {
            logger.LogOnce(period, level, exception, Prefix(message), arguments);
        }

        public void LogOnce(TimeSpan period, LogLevel level, string message, params object[] arguments)
        {
            logger.LogOnce(period, level, null, Prefix(message), arguments);
        }

        private void Log(LogLevel level, Exception exception, string message, params object[] arguments)
        {
            logger.Log(level, exception, Prefix(message), arguments);
        }

        private string Prefix(string message)
        {
            return InstanceId == null ? message : "[" + InstanceId + "] " + message;
        }
    }
}
