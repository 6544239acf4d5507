/*
 * Runs a background loop that ends the current user's focus mode once it has lasted longer than
 * the configured duration. DoStart launches TaskHandler, which calls TryExitExpiredFocus every
 * PollingPeriod until DoStop cancels cts. Each check reads the user state from
 * ISharedStateManager, compares its start time plus AppSettings.FocusModeDuration with the
 * injected UTC clock, and writes the cleared state back.
 */
using Microsoft.AspNetCore.Authentication;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Web.Services.Spaces;

namespace Web.Services.Builds
{
    public class FocusEnderService : ServiceBase, IFocusEnderService
    {
        private readonly IConfigurationManager configurationManager;
        private readonly ISharedStateManager sharedStateManager;
        private readonly ISystemClock systemClock;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read on every loop pass, so a new value applies once the current delay ends.
        /// </summary>
        public TimeSpan PollingPeriod
        { get; set; } = TimeSpan.FromMinutes(1);

        public FocusEnderService(IConfigurationManager configurationManager, ISharedStateManager sharedStateManager, ISystemClock systemClock)
        {
            this.configurationManager = configurationManager;
            this.sharedStateManager = sharedStateManager;
            this.systemClock = systemClock;
        }

        public async Task<bool> TryExitExpiredFocus()
        {
            var state = this.sharedStateManager.GetMyUserState();

            var settings = this.configurationManager.GetOrCreateSettings<AppSettings>("App");

            // Strict comparison: started at 10:00 with a 30-minute duration, the mode is kept at
            // 10:30:00 and cleared at any later instant; a null start date means focus mode is off
            // and yields false.
            if(state.FocusModeSinceDate != null &&
               state.FocusModeSinceDate.Value + settings.FocusModeDuration < this.systemClock.UtcNow)
            {
                Log.Info("Auto-exiting focus mode after {0}", settings.FocusModeDuration);
                state.FocusModeSinceDate = null;
                await this.sharedStateManager.SetMyUserState(state);
                return true;
            }

            return false;
        }

        protected override void DoStart()
        {
            Task.Run(TaskHandler);
        }

        protected override void DoStop()
        {
            this.cts.Cancel();
        }

        private async Task TaskHandler()
        {
            while (this.cts.Token.IsCancellationRequested == false)
            {
                try
                {
                    await TryExitExpiredFocus();
                }
                catch (Exception ex)
                {
                    // A failed check does not end the loop; the next one runs after the usual
                    // delay.
                    Log.LogOnce(TimeSpan.FromHours(1), LogLevel.Debug, ex, "Cannot check for expired focus mode");
                }

                // Cancellation during this delay throws out of the loop, so the task ends without
                // another check.
                await Task.Delay(PollingPeriod, this.cts.Token);
            }
        }
    }
}
