/*
 * Keeps three streamed repositories (dashboard info, activities, comments) loaded for the current
 * team. Start subscribes to settings and hub-reconnect events and launches a background loop. The
 * event handlers only signal an auto-reset event, and the loop does every load itself, so loads
 * never overlap. The loop waits until a team is set and the hub is connected, loads the three
 * repositories in sequence, then sleeps until the next signal. Failed loads are retried after a
 * growing, jittered delay. Stop cancels the loop and unsubscribes; Start must run before Stop,
 * because Stop uses the token source that Start creates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Service.Clients.Events;
using NLog;
using Nito.AsyncEx;
using Web.Common;

namespace Web.Services
{
    public class StreamedRepositoryLoader : IStreamedRepositoryLoader
    {
        private readonly IConfigurationManager configurationManager;
        private readonly IClientHubConnection clientHubConnection;
        private readonly IStreamedRepository<DashboardInfo> dashboardsInfoRepository;
        private readonly IStreamedRepository<Activity> activityRepository;
        private readonly IStreamedRepository<Comment> commentRepository;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Signals coalesce: several Set calls before the loop waits again release only one
        /// WaitAsync, and a Set with no waiter stays pending so the next wait returns at once.
        /// </summary>
        private readonly AsyncAutoResetEvent needToReloadRepositories = new AsyncAutoResetEvent();

        public StreamedRepositoryLoader(
            IConfigurationManager configurationManager,
            IStreamedRepository<DashboardInfo> dashboardsInfoRepository,
            IStreamedRepository<Activity> activityRepository,
            IStreamedRepository<Comment> commentRepository, 
            IClientHubConnection clientHubConnection)
        {
            this.configurationManager = configurationManager;
            this.dashboardsInfoRepository = dashboardsInfoRepository;
            this.activityRepository = activityRepository;
            this.commentRepository = commentRepository;
            this.clientHubConnection = clientHubConnection;
        }

        public void Start()
        {
            cancellationTokenSource = new CancellationTokenSource();
            configurationManager.SettingsChanged += ConfigurationManagerOnSettingsChanged;
            clientHubConnection.Reconnected += ClientHubConnectionOnReconnected;

            // The returned task is discarded, so an exception that escapes the loop ends it
            // unobserved, such as cancellation while it waits for a team or a connection.
            _ = Task.Run(async () =>
            {
                await ReloadFullStateInBackground();
            }, cancellationTokenSource.Token);
        }

        public void Stop()
        {
            cancellationTokenSource.Cancel();
            configurationManager.SettingsChanged -= ConfigurationManagerOnSettingsChanged;
            clientHubConnection.Reconnected -= ClientHubConnectionOnReconnected;
        }

        /// <summary>
        /// A reconnect only signals the loop; if there is still no team, the loop keeps waiting
        /// instead of loading.
        /// </summary>
        private async void ClientHubConnectionOnReconnected(object sender, EventArgs eventArgs)
        {
            needToReloadRepositories.Set();
        }

        private void ConfigurationManagerOnSettingsChanged(object sender, ValueChangedEventArgs<Jalrivan.Entities.ISettingsBase> e)
        {
            // Only a change between two AppSettings values counts. Equals handles null ids, so a
            // user appearing or disappearing counts as a change. Example: the same user id with a
            // different TeamId triggers a reload, while changes to other fields do not.
            if (e.New is AppSettings newSettings && e.Old is AppSettings oldSettings)
            {
                if (
                    !Equals(newSettings.JalrivanUser?.Id, oldSettings.JalrivanUser?.Id) 
                    || newSettings.TeamId != oldSettings.TeamId
                )
                {
                    needToReloadRepositories.Set();
                }
            }
        }

        private async Task ReloadFullStateInBackground()
        {
            int attempt = 0;
            while(!cancellationTokenSource.IsCancellationRequested)
            {
                // Each signal re-checks both conditions, so a reload requested while there is no
                // team or no connection is deferred until both hold.
                while(!configurationManager.HasTeam || !clientHubConnection.IsConnected)
                {
                    await needToReloadRepositories.WaitAsync(cancellationTokenSource.Token);
                }

                try
                {
                    Log.Debug("Loading team state");

                    await dashboardsInfoRepository.Load(false);
                    await activityRepository.Load(false);
                    await commentRepository.Load(false);

                    Log.Info("Loaded team state");
                    // A success resets the backoff, so the next failure starts again at the
                    // shortest delay.
                    attempt = 0;
                    await needToReloadRepositories.WaitAsync(cancellationTokenSource.Token);
                }
                catch (Exception e)
                {
                    // Cancellation during the wait after a load throws into this catch; returning
                    // here ends the loop instead of logging it as a load failure.
                    if (cancellationTokenSource.IsCancellationRequested) return;
                    
                    Log.Warn(e, "Cannot load team state");
                    TimeSpan timeToWaitBeforeNextTry;
                    // attempt counts consecutive failures. Attempts 0–9 wait 2000–2199 ms, because
                    // Random.Next excludes its upper bound. Attempts 10–19 wait 5000–5999 ms, and
                    // from 20 on the wait is 25000–34999 ms. Example: the 12th failure in a row
                    // (attempt 11) waits about 5.5 s.
                    if (attempt < 10)
                    {
                        timeToWaitBeforeNextTry = TimeSpan.FromMilliseconds(Random.Shared.Next(2000, 2200)); // 10 attempts, frequency 1 attempt per 2-2.2 seconds
                    }
                    else if (attempt < 20)
                    {
                        timeToWaitBeforeNextTry = TimeSpan.FromMilliseconds(Random.Shared.Next(5000, 6000)); // 10 attempts, frequency 1 attempt per 5-6 seconds
                    }
                    else 
                    {
                        timeToWaitBeforeNextTry = TimeSpan.FromMilliseconds(Random.Shared.Next(25000, 35000)); // Infinitely, frequency 1 attempt per 25-35 seconds
                    }
                    
                    // The delay takes no token, so after Stop the loop exits only once it wakes
                    // and the outer condition sees the cancellation.
                    await Task.Delay(timeToWaitBeforeNextTry);
                    attempt++;
                }
            }
        }
    }
}
