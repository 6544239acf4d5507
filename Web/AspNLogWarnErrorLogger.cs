/*
 * Passes ASP.NET Core log entries to NLog, keeping only Warning and above. The provider makes one
 * logger per category. Each logger writes every kept entry at NLog's Warn level, even when the
 * source level was Error or Critical. Scopes are accepted but have no effect.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Web
{
    public class NLogProvider : ILoggerProvider
    {
        public void Dispose() {}

        public ILogger CreateLogger(string categoryName)
        {
            return new AspNLogWarnErrorLogger(categoryName);
        }
    }

    public class AspNLogWarnErrorLogger : ILogger
    {
        private readonly global::NLog.Logger logger;
        private string categoryName;

        public AspNLogWarnErrorLogger(string categoryName)
        {
            this.categoryName = categoryName;
            // The NLog logger name is the category with "Asp." in front, so category
            // "Microsoft.Hosting" logs as "Asp.Microsoft.Hosting".
            logger = global::NLog.LogManager.GetLogger("Asp." + categoryName);
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (logLevel >= LogLevel.Warning)
            {
                // The event id comes first, then the formatted text, with any exception attached.
                logger.Warn(exception, "{0} {1}", eventId, formatter(state, exception));
            }
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel >= LogLevel.Warning;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return new Disposable();
        }

        private class Disposable : IDisposable
        {
            public void Dispose() { }
        }
    }
}
