using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalrivan.Common;
using Jalrivan.Entities;
using NLog;
using NLog.Config;
using Web.Common;

namespace Web.Services
{
    /// <summary>
    /// Follows AppSettings.ExtendedLogging with NLog's levels and removes old files from the log
    /// folder (GDC "logFolder") when it starts.
    /// </summary>
    public class LogManagementService : ILogManagementService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan LogRetention = TimeSpan.FromDays(7);

        /// <summary>
        /// The lowest level each requester wants; the lowest of all applies. Also the lock for
        /// ConfiguredLevels.
        /// </summary>
        private static readonly Dictionary<object, LogLevel> LevelRequests = new Dictionary<object, LogLevel>();

        /// <summary>
        /// The levels each rule had in the configuration, to go back to.
        /// </summary>
        private static readonly Dictionary<LoggingRule, LogLevel[]> ConfiguredLevels = new Dictionary<LoggingRule, LogLevel[]>();

        private readonly IConfigurationManager configurationManager;

        public LogManagementService(IConfigurationManager configurationManager)
        {
            this.configurationManager = configurationManager;
        }

        public void Start()
        {
            this.ApplySettings(this.configurationManager.GetOrCreateSettings<AppSettings>());
            this.configurationManager.SettingsChanged += this.ConfigurationManagerOnSettingsChanged;
            DeleteOldLogFiles();
        }

        public void Stop()
        {
            this.configurationManager.SettingsChanged -= this.ConfigurationManagerOnSettingsChanged;
        }

        /// <summary>
        /// Lowers the minimum level of every rule that writes to a target down to minLevel for
        /// requester; null withdraws its request.
        /// </summary>
        public static void SetMinimumLevel(object requester, LogLevel minLevel)
        {
            lock (LevelRequests)
            {
                if (minLevel == null)
                {
                    LevelRequests.Remove(requester);
                }
                else
                {
                    LevelRequests[requester] = minLevel;
                }

                var lowest = LevelRequests.Values.DefaultIfEmpty(LogLevel.Off).Min();
                foreach (var rule in LogManager.Configuration?.LoggingRules.Where(r => r.Targets.Count > 0) ?? Enumerable.Empty<LoggingRule>())
                {
                    var configured = ConfiguredLevels.GetOrAdd(rule, r => r.Levels.ToArray());
                    if (configured.Length == 0)
                    {
                        continue;
                    }

                    rule.DisableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
                    foreach (var level in configured)
                    {
                        rule.EnableLoggingForLevel(level);
                    }

                    if (lowest < configured.Min())
                    {
                        rule.EnableLoggingForLevels(lowest, configured.Min());
                    }
                }

                LogManager.ReconfigExistingLoggers();
            }
        }

        private void ApplySettings(AppSettings settings)
        {
            SetMinimumLevel(this, settings.ExtendedLogging ? LogLevel.Debug : null);
        }

        private void ConfigurationManagerOnSettingsChanged(object sender, ValueChangedEventArgs<ISettingsBase> e)
        {
            if (e.New is AppSettings newSettings)
            {
                this.ApplySettings(newSettings);
            }
        }

        private static void DeleteOldLogFiles()
        {
            var logFolder = GlobalDiagnosticsContext.Get("logFolder");
            if (!Directory.Exists(logFolder))
            {
                return;
            }

            foreach (var file in new DirectoryInfo(logFolder).EnumerateFiles("*", SearchOption.AllDirectories).Where(f => f.LastWriteTimeUtc < DateTime.UtcNow - LogRetention))
            {
                try
                {
                    file.Delete();
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Cannot delete old log file '{0}'", file.FullName);
                }
            }
        }
    }
}
