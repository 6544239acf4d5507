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
        public static void LogOnce(this Logger logger, TimeSpan period, LogLevel level, Exception exception, string message, params object[] args)
        {
            var now = DateTime.UtcNow;
            var key = logger.Name + "|" + level + "|" + message;
            var last = LastLogged.GetOrAdd(key, DateTime.MinValue);
            if (now - last < period || !LastLogged.TryUpdate(key, now, last))
            {
                return;
            }

            logger.Log(level, exception, message, args);
        }

        public static void LogOnce(this Logger logger, TimeSpan period, LogLevel level, string message, params object[] args)
        {
            LogOnce(logger, period, level, null, message, args);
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

        public void Trace(string message, params object[] args) => Log(LogLevel.Trace, null, message, args);
        public void Trace(Exception exception, string message, params object[] args) => Log(LogLevel.Trace, exception, message, args);
        public void Debug(string message, params object[] args) => Log(LogLevel.Debug, null, message, args);
        public void Debug(Exception exception, string message, params object[] args) => Log(LogLevel.Debug, exception, message, args);
        public void Info(string message, params object[] args) => Log(LogLevel.Info, null, message, args);
        public void Info(Exception exception, string message, params object[] args) => Log(LogLevel.Info, exception, message, args);
        public void Warn(string message, params object[] args) => Log(LogLevel.Warn, null, message, args);
        public void Warn(Exception exception, string message, params object[] args) => Log(LogLevel.Warn, exception, message, args);
        public void Error(string message, params object[] args) => Log(LogLevel.Error, null, message, args);
        public void Error(Exception exception, string message, params object[] args) => Log(LogLevel.Error, exception, message, args);

        public void LogOnce(TimeSpan period, LogLevel level, Exception exception, string message, params object[] args)
        {
            logger.LogOnce(period, level, exception, Prefix(message), args);
        }

        public void LogOnce(TimeSpan period, LogLevel level, string message, params object[] args)
        {
            logger.LogOnce(period, level, null, Prefix(message), args);
        }

        private void Log(LogLevel level, Exception exception, string message, params object[] args)
        {
            logger.Log(level, exception, Prefix(message), args);
        }

        private string Prefix(string message)
        {
            return InstanceId == null ? message : "[" + InstanceId + "] " + message;
        }
    }
}
