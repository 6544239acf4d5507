/*
 * Starts and stops the application's background services in a fixed order, and keeps the client
 * registration and usage statistics up to date. Start loads AppSettings, creates a client secret
 * if none exists, repairs branch tracking settings and makes sure the full user record is loaded.
 * It then starts the services it fetches from the service provider and arms a timer that refreshes
 * the client registration every 30 minutes and logs an App.Running event. Changes to AppSettings
 * reach ConfigurationManagerOnSettingsChanged, which refreshes logging context values and turns
 * CEP off once ServiceBaseUrl is set. Start must run before Stop.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Common.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Service.Clients;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Web.Common;
using Web.Utils;
using Web.ViewModels;
using Web.ViewModels.V3;

namespace Web.Services
{
    public class ApplicationService : IService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan ClientRegistrationInterval = TimeSpan.FromMinutes(30);
        private readonly IConfigurationManager configurationManager;
        private IAccountApi30Client accountApiClient;
        private readonly IServiceProvider serviceProvider;
        private readonly ISystemClock systemClock;

        /// <summary>
        /// Set in Start and used by LogStats to report run time.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// Null until the first successful registration, so the first call always does the work.
        /// </summary>
        private DateTime? lastClientRegistrationUpdate;
        private Timer updateClientRegistrationTimer;
        /// <summary>
        /// 0 when idle and 1 while OnUpdateClientRegistrationTimer runs; changed only through
        /// Interlocked and Volatile so timer threads see each other's writes.
        /// </summary>
        private int clientRegistrationRunning;

        /// <summary>
        /// These four are resolved in Start rather than in the constructor, so they stay null until
        /// Start reaches them; subscriptionManager and dashboardService are assigned last, after
        /// the initial registration call.
        /// </summary>
        private IJalrivanAccountManager accountManager;
        private IServerCollectionManager serverCollectionManager;
        private ISubscriptionManager subscriptionManager;
        private IDashboardService dashboardService;

        public ApplicationService(IConfigurationManager configurationManager, ISystemClock systemClock, IServiceProvider serviceProvider)
        {
            this.configurationManager = configurationManager;
            this.systemClock = systemClock;
            this.serviceProvider = serviceProvider;
        }

        public void Start()
        {
            Log.Debug("Starting application");
            this.startTime = DateTime.UtcNow;
            // Started before the event is subscribed and before any settings are read, since every
            // step below loads or saves settings through it.
            this.configurationManager.Start();
            this.configurationManager.SettingsChanged += this.ConfigurationManagerOnSettingsChanged;
            var appSettings = this.configurationManager.GetOrCreateSettings<AppSettings>(AppSettings.Key);
            // Applies the stored EnableCEP and test-mode values to the logging context before the
            // services start logging.
            this.UpdateLoggingSettings(appSettings);
            // Only a missing secret triggers this, so an existing one is kept across restarts; the
            // new value is a 32-hex-digit Guid wrapped in ProtectedString and saved at once.
            if (appSettings.ClientSecret == null)
            {
                Log.Debug("Generating client secret");
                appSettings.ClientSecret = new ProtectedString(Guid.NewGuid().ToString("N"));
                this.configurationManager.SaveSettings(AppSettings.Key, appSettings);
            }

            NLog.GlobalDiagnosticsContext.Set("clientId", appSettings.ClientId);
            this.serviceProvider.GetService<ILogManagementService>().Start();
            // Must be assigned before EnsureJalriVanUserLoaded, whose TryLoadJalriVanUser calls
            // it.
            this.accountApiClient = this.serviceProvider.GetService<IAccountApi30Client>();
            this.FixBranchTrackingSettings();
            this.EnsureJalriVanUserLoaded();
            this.serviceProvider.GetService<IServerCollectionManager>().Start();
            // Must be set before the direct call below, which calls UpdateClientRegistration on
            // it; serverCollectionManager is set as well, though LogStats does not run on that
            // first call because subscriptionManager is still null.
            this.accountManager = this.serviceProvider.GetService<IJalrivanAccountManager>();
            this.serverCollectionManager = this.serviceProvider.GetService<IServerCollectionManager>();
            // Runs the first registration synchronously. On success the next one, this time with
            // statistics, comes about 30 minutes later. On failure lastClientRegistrationUpdate
            // stays null and the first timer tick retries.
            this.OnUpdateClientRegistrationTimer(null);
            this.serviceProvider.GetService<ClientHubConnection>().Start();
            this.serviceProvider.GetService<IJalrivanTeamManager>().Start();
            this.serviceProvider.GetService<IClientDiagnosticService>().Start();
            this.serviceProvider.GetService<ISubscriptionManager>().Start();
            this.serviceProvider.GetService<IStreamedRepositoryLoader>().Start();
            this.serviceProvider.GetService<Web.Services.ActionCenter.ICollaborationManager>().Start();
            this.serviceProvider.GetService<Web.Services.PushMonitoring.ISpaceNotificationManager>().Start();
            this.serviceProvider.GetService<Web.Services.Notification.INotificationManager>().Start();
            this.serviceProvider.GetService<Web.Services.Builds.IInvestigationCompleterService>().Start();
            this.serviceProvider.GetService<IDashboardService>().Start();
            this.serviceProvider.GetService<IClientStateReporter>().Start();
            this.serviceProvider.GetService<Web.Services.Spaces.ISharedStateManager>().Start();
            this.serviceProvider.GetService<Web.Services.Builds.IFocusEnderService>().Start();
            // Assigned only after the services have started, which lets timer ticks include
            // LogStats while the direct call above does not.
            this.subscriptionManager = this.serviceProvider.GetService<ISubscriptionManager>();
            this.dashboardService = this.serviceProvider.GetService<IDashboardService>();
            // First tick after 5 seconds, then every 10; each tick returns early until
            // ClientRegistrationInterval has passed since the last success.
            this.updateClientRegistrationTimer = new Timer(this.OnUpdateClientRegistrationTimer, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));
            Log.Debug("Application started. In TM: {0}. ClientId: {1}. User email: '{2}'", configurationManager.InTestMode, configurationManager.ClientId, appSettings.JalrivanUserEmail);
            EventLogger.Log("App.Started", new
            {
                configurationManager.IsFirstStart,
                configurationManager.InTestMode
            });
            // Written last, so the port file appears only after every service above has started.
            this.WriteAppPort();
        }

        public void WriteAppPort()
        {
            // Overwrites app.port in the data folder with the web port as decimal text, so port
            // 5000 becomes the file content 5000.
            var appPortFile = Path.Combine(this.configurationManager.DataFolder, "app.port");
            File.WriteAllText(appPortFile, this.configurationManager.WebPort.ToString());
        }

        public void Stop()
        {
            Log.Debug("Stopping application");
            // Disposed first so no new registration ticks start while services stop; this throws
            // if Start never assigned the timer.
            this.updateClientRegistrationTimer.Dispose();
            // Services stop in roughly the reverse of their start order, and the configuration
            // manager, started first, stops last.
            this.serviceProvider.GetService<Web.Services.Builds.IFocusEnderService>().Stop();
            this.serviceProvider.GetService<Web.Services.Spaces.ISharedStateManager>().Stop();
            this.serviceProvider.GetService<IClientStateReporter>().Stop();
            this.serviceProvider.GetService<IDashboardService>().Stop();
            this.serviceProvider.GetService<Web.Services.Builds.IInvestigationCompleterService>().Stop();
            this.serviceProvider.GetService<Web.Services.Notification.INotificationManager>().Stop();
            this.serviceProvider.GetService<Web.Services.PushMonitoring.ISpaceNotificationManager>().Stop();
            this.serviceProvider.GetService<Web.Services.ActionCenter.ICollaborationManager>().Stop();
            this.serviceProvider.GetService<IServerCollectionManager>().Stop();
            this.serviceProvider.GetService<IStreamedRepositoryLoader>().Stop();
            this.serviceProvider.GetService<ISubscriptionManager>().Stop();
            this.serviceProvider.GetService<IClientDiagnosticService>().Stop();
            this.serviceProvider.GetService<IJalrivanTeamManager>().Stop();
            this.serviceProvider.GetService<ClientHubConnection>().Stop();
            this.configurationManager.Stop();
            Log.Debug("Stopped application");
            EventLogger.Log("App.Stopped", null);
        }

        private void ConfigurationManagerOnSettingsChanged(object sender, ValueChangedEventArgs<ISettingsBase> e)
        {
            // Events for other settings types are ignored; when Old is missing or of another type,
            // oldSettings is null and any non-empty new ServiceBaseUrl counts as a change.
            if (e.New is AppSettings newSettings)
            {
                var oldSettings = e.Old as AppSettings;
                this.UpdateLoggingSettings(newSettings);
                // Example: old URL null or empty and new URL non-empty turns CEP off; clearing the
                // URL later does not turn CEP back on here.
                if (oldSettings?.ServiceBaseUrl != newSettings.ServiceBaseUrl && !string.IsNullOrEmpty(newSettings.ServiceBaseUrl))
                {
                    // enterprise
                    this.DisableCepForEnterprise();
                }
            }
        }

        private void DisableCepForEnterprise()
        {
            // Reads the current stored settings rather than the event's copy, and saves only while
            // EnableCEP is still true, so a repeated change event finds nothing to do and does not
            // save again.
            var appSettings = this.configurationManager.GetOrCreateSettings<AppSettings>(AppSettings.Key);
            if (appSettings.EnableCEP)
            {
                Log.Debug("Disabling CEP for enterprise mode");
                appSettings.EnableCEP = false;
                this.configurationManager.SaveSettings(AppSettings.Key, appSettings);
            }
        }

        private void UpdateLoggingSettings(AppSettings appSettings)
        {
            var enableCep = appSettings.EnableCEP;
            // Test mode forces CEP off in the logging context only; the stored EnableCEP value
            // stays as it is.
            if (this.configurationManager.InTestMode)
            {
                enableCep = false;
            }

            Log.Debug("Settings update. EnableCEP: {0}. ServiceBaseUrl: {1}", enableCep, appSettings.ServiceBaseUrl);
            // bool.ToString gives True or False, lowered here to true or false.
            NLog.GlobalDiagnosticsContext.Set("enableCEP", enableCep.ToString().ToLower());
            EventLogger.InTestMode = this.configurationManager.InTestMode;
        }

        /// <summary>
        /// Runs once at start-up and then every 10 seconds from the timer, but only does work once
        /// 30 minutes have passed since the last success. A failed attempt leaves the timestamp
        /// unchanged, so it is retried on the next 10-second tick. A tick that comes while an
        /// earlier one is still running returns at once, so slow calls never overlap.
        /// </summary>
        private void OnUpdateClientRegistrationTimer(object state)
        {
            // Exchange stores 1 and returns the old value, so only the tick that saw 0 proceeds;
            // every exit path below writes 0 back, or all later ticks would return here.
            if (Interlocked.Exchange(ref this.clientRegistrationRunning, 1) == 1)
            {
                return;
            }

            if (this.lastClientRegistrationUpdate != null)
            {
                // Example: a last success 20 minutes ago gives a delay below 30 minutes, so the
                // tick resets the flag and returns; at 30 minutes or more it continues.
                var delay = this.systemClock.UtcNow.DateTime - this.lastClientRegistrationUpdate;
                if (delay < ClientRegistrationInterval)
                {
                    Volatile.Write(ref this.clientRegistrationRunning, 0);
                    return;
                }
            }

            try
            {
                // On the first call from Start, accountManager is already assigned but
                // subscriptionManager is still null, so registration happens without stats. Moving
                // this call above line 72 would throw here; the catch below would only log the
                // error. Waited for, so a failure reaches the catch and the next tick retries.
                this.accountManager.UpdateClientRegistration().ConfigureAwait(false).GetAwaiter().GetResult();

                // Null only on the direct call from Start, since the field is assigned after that
                // call.
                if (this.subscriptionManager != null)
                {
                    this.LogStats().ConfigureAwait(false).GetAwaiter().GetResult();
                }

                // Set only after both calls succeed. An exception escaping LogStats, such as from
                // fetching servers or settings outside its own try blocks, therefore makes the
                // next tick repeat the registration as well.
                this.lastClientRegistrationUpdate = this.systemClock.UtcNow.DateTime;
            }
            catch (Exception exc)
            {
                Log.Error(exc, "Client regisration update error");
            }
            finally
            {
                Volatile.Write(ref this.clientRegistrationRunning, 0);
            }
        }

        private async Task LogStats()
        {
            // Materialised once so the count and the per-server projection use the same list.
            var servers = this.serverCollectionManager.GetServersIncludingNotConfigured().ToArray();
            var appSettings = this.configurationManager.GetOrCreateSettings<AppSettings>(AppSettings.Key);
            object moduleStats = null;
            try
            {
                // One anonymous object per server, carrying only its ServerType.
                moduleStats = servers.Select(m => new { Type = m.ServerType });
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Failed to collect module stats");
            }

            SubscriptionInfo? subscriptionInfo = null;
            var hasPaidSubscription = false;
            try
            {
                subscriptionInfo = this.subscriptionManager.SubscriptionInfo;
                if (subscriptionInfo == null)
                {
                    hasPaidSubscription = false;
                }
                else
                {
                    // Paid means an active subscription whose StatusDescription contains
                    // "subscription is active" and does not contain "trial", both per ContainsCI;
                    // a null description makes the first test false. Example: "subscription is
                    // active (trial)" gives false.
                    hasPaidSubscription = subscriptionInfo.HasActiveSubscription && subscriptionInfo.StatusDescription?.ContainsCI("subscription is active") == true &&
                        subscriptionInfo.StatusDescription?.ContainsCI("trial") != true;
                }
            }
            catch (Exception exception)
            {
                Log.Warn(exception, "Failed to load subscription info");
            }

            FeatureLimitsViewModel? featureLimitsVm = null;
            try
            {
                // Only FeatureLimits is kept; on failure it stays null and is reported as null.
                var vm = await this.dashboardService.GetDashboardCollectionViewModel();
                featureLimitsVm = vm.FeatureLimits;
            }
            catch (Exception exception)
            {
                Log.Warn(exception, "Failed to get dashboard vm");
            }

            long memoryUsage = 0;
            long workingSet = 0;
            long peakWorkingSet = 0;
            long availableMemoryBytes = 0;
            try
            {
                // Passing true makes GetTotalMemory wait for a full collection before measuring,
                // which adds a pause each time stats are logged.
                memoryUsage = GC.GetTotalMemory(true);
                availableMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            }
            catch (Exception exception)
            {
                Log.Warn(exception, "Failed to get memory usage stats");
            }

            // Truncated to whole minutes, so 95.7 minutes of uptime is reported as 95 minutes.
            var runTime = TimeSpan.FromMinutes((int)(DateTime.UtcNow - this.startTime).TotalMinutes);
            var cpu = TimeSpan.Zero;
            double cpuLoad = 0;
            try
            {
                var process = System.Diagnostics.Process.GetCurrentProcess();
                cpu = process.TotalProcessorTime;
                // Because of the truncation, runTime is zero throughout the first minute; this
                // guard keeps the ratio from being computed against zero then.
                if (runTime.TotalSeconds > 1)
                {
                    // A ratio of CPU time to wall time, not a percentage: 90 seconds of CPU over
                    // 30 minutes (1800 seconds) gives 0.05. TotalProcessorTime sums all threads,
                    // so the value can exceed 1 on several cores.
                    cpuLoad = Math.Round(cpu.TotalSeconds / runTime.TotalSeconds, 5);
                }

                workingSet = process.WorkingSet64;
                peakWorkingSet = process.PeakWorkingSet64;
            }
            catch (Exception exception)
            {
                Log.Warn(exception, "Failed to get process stats");
            }

            // Any value not reached because its block above failed keeps its initial default (0,
            // TimeSpan.Zero, false or null), so one failed source does not stop the event;
            // Subscription is null when no SubscriptionInfo was available.
            EventLogger.Log("App.Running", new
            {
                ServersCount = servers.Length,
                ServerStats = moduleStats,
                appSettings.DefaultPollingPeriod,
                RunTime = runTime,
                MemoryUsageInBytes = memoryUsage,
                WorkingSetInBytes = workingSet,
                PeakWorkingSetInBytes = peakWorkingSet,
                AvailableMemoryBytes = availableMemoryBytes,
                ProcessorTime = cpu,
                CpuLoadPercenage = cpuLoad,
                appSettings.ClientId,
                Os = EnvironmentUtils.GetOsType().ToString(),
                Is64BitOsProcess = Environment.Is64BitOperatingSystem,
                appSettings.TeamId,
                Subscription = subscriptionInfo != null ? new
                {
                    Level = subscriptionInfo.FeatureLevel.ToString(),
                    subscriptionInfo.TrialLockOut,
                    subscriptionInfo.HasActiveSubscription
                } : null,
                HasPaidSubscription = hasPaidSubscription,
                FeatureLimits = featureLimitsVm,
            });
        }

        /// <summary>
        /// Find and fix old invalid branch tracking settings
        /// </summary>
        private void FixBranchTrackingSettings()
        {
            // Runs on every start; a null transform list is left alone.
            var branchTrackingSettings = this.configurationManager.GetOrCreateSettings<BranchTrackingSettings>("BranchTracking");
            if (branchTrackingSettings.BranchDisplayNameTransforms != null)
            {
                var distinctMatchCount = branchTrackingSettings.BranchDisplayNameTransforms.Select(t => t.Match).Distinct().Count();
                var transformCount = branchTrackingSettings.BranchDisplayNameTransforms.Count;
                // Example: transforms with Match values a, b, a give 2 distinct against 3 entries,
                // so the list is rebuilt without the duplicate and saved; lists without duplicates
                // are neither changed nor saved.
                if (distinctMatchCount != transformCount)
                {
                    Log.Info("Fixing branch tracking settings");
                    // The comparer is keyed on Match, so the deduplication uses the same key as
                    // the count above.
                    branchTrackingSettings.BranchDisplayNameTransforms = branchTrackingSettings.BranchDisplayNameTransforms
                        .Distinct(new KeyEqualityComparer<RegexTransform, string>(t => t.Match)).ToList();
                    this.configurationManager.SaveSettings("BranchTracking", branchTrackingSettings);
                }
            }
        }

        private void EnsureJalriVanUserLoaded()
        {
            // Applies only when the older email-only value is present but the full user object is
            // missing.
            if (this.configurationManager.JalrivanUserEmail != null && this.configurationManager.JalrivanUser == null)
            {
                Log.Info("Need to load full user info");
                // One synchronous attempt comes first, and it can block Start for up to the
                // 10-second timeout in TryLoadJalriVanUser.
                var success = this.TryLoadJalriVanUser();
                if (!success)
                {
                    // Not awaited, so the retry loop runs in the background while Start continues.
                    // It tries at once, then once a minute, and stops once the user is loaded or
                    // the email is cleared.
                    Task.Run(async () =>
                    {
                        while (this.configurationManager.JalrivanUserEmail != null && this.configurationManager.JalrivanUser == null)
                        {
                            this.TryLoadJalriVanUser();
                            await Task.Delay(TimeSpan.FromMinutes(1));
                        }
                    });
                }
            }
        }


        private bool TryLoadJalriVanUser()
        {
            try
            {
                var cts = new System.Threading.CancellationTokenSource();
                // Limits the account call to 10 seconds; a timeout surfaces as an exception and is
                // reported as false.
                cts.CancelAfter(TimeSpan.FromSeconds(10));
                var user = this.accountApiClient.GetAccountAsync(cts.Token).ConfigureAwait(false).GetAwaiter().GetResult();
                var settings = this.configurationManager.GetOrCreateSettings<AppSettings>();
                // Writing both the user and the obsolete email makes the condition checked by
                // EnsureJalriVanUserLoaded false; a null user throws at user.Email and is reported
                // as a failed load.
                settings.JalrivanUser = user;
                settings.JalrivanUserEmail = user.Email;
                this.configurationManager.SaveSettings(settings);
                Log.Info("Loaded JalriVan user info");
                return true;
            }
            catch (Exception exc)
            {
                Log.Warn(exc, "Cannot load JalriVan user");
                return false;
            }
        }
    }
}
