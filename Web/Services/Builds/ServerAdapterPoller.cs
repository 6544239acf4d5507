/*
 * Keeps a cached copy of one build server's metadata and monitored state, and refreshes it from a
 * replaceable server adapter on a background loop started by DoStart. Each pass of UpdaterTask
 * runs the steps that are due: metadata, a full state refresh, a refresh of the sections without
 * notifications, and then a partial refresh of the entities reported through OnEntityChanged. Each
 * state request is built by BuildServerStateRequest from the monitoring settings and a pair of
 * filters, and partial results are merged onto the cached state with ApplyChanges. adapterLock
 * serializes calls that read or replace the caches through the adapter, and privateStateLock
 * guards the settings-derived notification state and the pending change set. Change events are
 * raised only when a deep comparison finds a difference, and always outside adapterLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Microsoft.AspNetCore.Authentication;
using Newtonsoft.Json;
using NLog;
using Nito.AsyncEx;
using Web.Common;
using Web.Models;
using Web.Models.Home;
using Web.Services.PushMonitoring;

namespace Web.Services.Builds
{
	public class ServerAdapterPoller : ServiceBase, ISelfUpdatingServerAdapter, ISpaceEventListener
	{
		private readonly IConfigurationManager configurationManager;
		private readonly ISpaceNotificationManager spaceNotificationManager;
		private readonly ISystemClock systemClock;
		private readonly InstanceLogger Log;

		private readonly IServerAdapterFactory serverAdapterFactory;
		private readonly string serverType;

		/// <summary>
		/// Held around adapter calls that read or replace cachedState or cachedMetadata, and around
		/// enabling or disabling notifications. UpdateServerState takes privateStateLock while
		/// holding this one, by way of BuildServerStateRequest.
		/// </summary>
		private readonly AsyncLock adapterLock = new AsyncLock();
		/// <summary>
		/// Guards serverMonitoringSettings updates, changedSinceLastCheck and
		/// spaceTypesWithNotifications. It is also held while building a state request, so a
		/// request never mixes two settings snapshots.
		/// </summary>
		private readonly AsyncLock privateStateLock = new AsyncLock();

		private ServerMetadata cachedMetadata;
		private IAsyncDisposable? spacesNotificationSubscription;
		private EventHandler<EventArgs> monitoringRestartedHandler;

		private ServerState cachedState;
		private CancellationTokenSource cancellationTokenSource;
		/// <summary>
		/// Entities reported by notifications since the last partial refresh. UpdaterTask swaps in
		/// a fresh set rather than clearing this one, so the old set can be used outside the lock.
		/// </summary>
		private HashSet<EntityUri> changedSinceLastCheck = new HashSet<EntityUri>();
		private Exception lastException;
		private ModuleStatusCode moduleStatusCode;
		private IServerAdapter serverAdapter;
		private IConnectionSettings serverConnectionSettings;

		private ServerMonitoringSettings serverMonitoringSettings;
		/// <summary>
		/// Per space, the entity types the notification source reports changes for. A space with no
		/// entry counts as having no notifications, so all of its sections are polled.
		/// </summary>
		private readonly Dictionary<SpaceUri, MonitorableEntityType[]> spaceTypesWithNotifications = new Dictionary<SpaceUri, MonitorableEntityType[]>();

		public ServerAdapterPoller(
			string serverType,
			IConfigurationManager configurationManager,
			IServerAdapterFactory serverAdapterFactory,
			string loggingInstanceId,
			ISpaceNotificationManager spaceNotificationManager,
			ISystemClock systemClock)
		{
			this.configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
			this.serverAdapterFactory = serverAdapterFactory ?? throw new ArgumentNullException(nameof(serverAdapterFactory));
			this.spaceNotificationManager = spaceNotificationManager ?? throw new ArgumentNullException(nameof(spaceNotificationManager));
			this.systemClock = systemClock;
			this.serverType = serverType ?? throw new ArgumentNullException(nameof(serverType));
			this.Log = new InstanceLogger(GetType());
			this.Log.InstanceId = loggingInstanceId;

			// Creates the adapter now, so the members that delegate to serverAdapter work before
			// DoStart.
			ReCreateServerAdapter();
		}

		/// <summary>
		/// Set by RunUpdateCycle to end the loop's wait early. Otherwise the loop runs a pass about
		/// once a second.
		/// </summary>
		private readonly AsyncAutoResetEvent pollCycleEvent = new AsyncAutoResetEvent();
		/// <summary>
		/// UpdaterTask holds this for a whole pass and pulses it at the end, so RunUpdateCycle can
		/// wait for a pass to finish.
		/// </summary>
		private readonly AsyncMonitor pollCycleCompletedEventMonitor = new AsyncMonitor();

		public void ScheduleRecheck()
		{
			// Setting both deadlines to MinValue makes them due on the next loop pass. The pass
			// that handles the full state also resets the schedule for the non-notified sections.
			this.nextMetadataUpdate = DateTime.MinValue;
			this.nextServerStateFullUpdate = DateTime.MinValue;
		}

		private readonly ExecutionTimeMeasurement metadataTime = new ExecutionTimeMeasurement();
		private readonly ExecutionTimeMeasurement pollingTime = new ExecutionTimeMeasurement();

		public SelfUpdatingAdapterStats GetStatistics()
		{
			var res = new SelfUpdatingAdapterStats();
			res.Polling = pollingTime.Statistics;
			res.Metadata = metadataTime.Statistics;

			return res;
		}

		public Task<ServerConnectionInfo> GetServerConnectionInfo()
		{
			return serverAdapter.GetServerConnectionInfo();
		}

		public bool NotificationsSupported => serverAdapter.NotificationsSupported;

		public string DisplayName => serverAdapter.DisplayName;

		public Task VerifyConnectionSettings(IConnectionSettings settings)
		{
			return serverAdapter.VerifyConnectionSettings(settings);
		}

		public void SetConnectionSettings(IConnectionSettings settings)
		{
			serverAdapter.SetConnectionSettings(settings);
			// The settings are kept so that ReCreateServerAdapter can apply them to a new adapter
			// instance.
			this.serverConnectionSettings = settings;
		}

		public event EventHandler<ValueChangedEvent<ServerState>> ServerStateChanged;
		public event EventHandler<ValueChangedEvent<ServerMetadata>> ServerMetadataChanged;
		public event EventHandler ConnectionStateChanged;
		public event EventHandler<ValueEventArgs<IConnectionSettings>> ConnectionSettingsUpdatedByAdapter;

		public async Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken)
		{
			if (cachedMetadata == null)
				await UpdateServerMetadata();

			return cachedMetadata;
		}

		/// <summary>
		/// The interface overload is rejected because state here is served from the cache by the
		/// parameterless GetState.
		/// </summary>
		public Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken) =>
			throw new NotSupportedException("Use caching GetState");

		public Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName)
		{
			return serverAdapter.QueueNewBuild(spaceName, buildDefinitionId, branchName);
		}

		/// <summary>
		/// Fetches the full state lazily on first use. Once the loop has recorded an error, callers
		/// get that exception instead of the possibly stale cache, until a later successful pass
		/// clears it.
		/// </summary>
		public async Task<ServerState> GetState()
		{
			if (cachedState == null)
				await UpdateServerStateFull();

			if (lastException != null)
				throw lastException;

			return cachedState;
		}

		public async Task Refresh()
		{
			// Metadata is fetched only if nothing is cached yet, but a full state update is always
			// done.
			if (cachedMetadata == null)
				await UpdateServerMetadata();
			await UpdateServerStateFull();
		}

		public async Task ForceRefresh()
		{
			Log.Debug("Recreating server adapter for '" + serverType + "'");
			// The new adapter starts with the stored connection settings. Metadata is fetched
			// explicitly, so the following Refresh only redoes the state.
			ReCreateServerAdapter();
			await UpdateServerMetadata();
			await Refresh();
		}

		public async Task SetMonitoringSettings(ServerMonitoringSettings monitoringSettings)
		{
			if (monitoringSettings == null) throw new ArgumentNullException(nameof(monitoringSettings));
			using (await privateStateLock.LockAsync())
			{
				this.serverMonitoringSettings = monitoringSettings;
				// Resubscribing under privateStateLock lets the subscription follow the new space
				// list. Dropping the cache and the full-update deadline makes the next pass
				// rebuild the state from scratch under the new settings.
				await ReSubscribeToSpaceNotifications();
				this.cachedState = null;

				this.nextServerStateFullUpdate = DateTime.MinValue;
			}
		}

		public async Task EnableNotifications(List<SpaceUri> spaceUris, List<Guid> teamIds)
		{
			using (await adapterLock.LockAsync())
			{
				await serverAdapter.EnableNotifications(spaceUris, teamIds);
			}
		}

		public async Task DisableNotifications(List<SpaceUri> spaceUris)
		{
			using (await adapterLock.LockAsync())
			{
				await serverAdapter.DisableNotifications(spaceUris);
			}
		}

		protected override void DoStart()
		{
			// The token source must exist before UpdaterTask starts, because the loop checks it on
			// every iteration.
			cancellationTokenSource = new CancellationTokenSource();

			// Best effort (otherwise it will fail in subscribe loop)
			ReSubscribeToSpaceNotifications().ConfigureAwait(false).GetAwaiter().GetResult();

			// The loop runs on the thread pool and DoStart returns at once. Cancellation comes
			// only through DoStop.
			Task.Run(UpdaterTask);
		}

		protected override void DoStop()
		{
			// Cancelling ends the loop after its current pass and wait. The restart handler is
			// detached so a later DoStart can attach a fresh one.
			cancellationTokenSource.Cancel();
			spaceNotificationManager.MonitoringRestarted -= monitoringRestartedHandler;
			monitoringRestartedHandler = null;

			if (spacesNotificationSubscription != null)
				Task.Run(async () =>
				{
					return spacesNotificationSubscription.DisposeAsync();
				});
		}

		private async Task ReSubscribeToSpaceNotifications()
		{
			// Without notification support or settings, no subscription is made, and all sections
			// are kept up to date by polling.
			if (!this.serverAdapter.NotificationsSupported)
				return;

			if (this.serverMonitoringSettings == null)
				return;

			// The restart handler is attached once per start and removed on stop, so repeated
			// resubscribes do not stack handlers.
			if (this.monitoringRestartedHandler == null)
			{
				monitoringRestartedHandler = (sender, args) => { Task.Run(async () => OnNotificationMonitoringRestarted()); };
				spaceNotificationManager.MonitoringRestarted += monitoringRestartedHandler;
			}
			// The previous subscription is disposed before a new one is made, so events are not
			// delivered twice for a space.
			if (this.spacesNotificationSubscription != null)
			{
				await this.spacesNotificationSubscription.DisposeAsync();
			}

			// Only spaces with at least one tracked setting are subscribed. For example, a space
			// whose build definitions are all untracked gets no events.
			var spaceUrisWithMonitoring = serverMonitoringSettings.Spaces
				.Where(s => s.GetAllMonitorableSettings().Any(e => e.IsTracked == true))
				.Select(s => serverMonitoringSettings.ServerUri.AddSpace(s.Id)).ToArray();

			spacesNotificationSubscription = await spaceNotificationManager.SubscribeToSpaceEvents(spaceUrisWithMonitoring, this);
		}

		private void ReCreateServerAdapter()
		{
			// The handler is removed from the old adapter first, so a replaced adapter cannot keep
			// forwarding settings updates.
			if (serverAdapter != null)
				serverAdapter.ConnectionSettingsUpdatedByAdapter -= ServerAdapterOnConnectionSettingsUpdatedByAdapter;
			serverAdapter = serverAdapterFactory.CreateAdapter(serverType, Log.InstanceId);
			serverAdapter.ConnectionSettingsUpdatedByAdapter += ServerAdapterOnConnectionSettingsUpdatedByAdapter;
			if (serverConnectionSettings != null)
				serverAdapter.SetConnectionSettings(serverConnectionSettings);
		}

		private void ServerAdapterOnConnectionSettingsUpdatedByAdapter(object sender, ValueEventArgs<IConnectionSettings> e)
		{
			// Re-raised with this poller as sender, so listeners see the poller rather than the
			// inner adapter.
			ConnectionSettingsUpdatedByAdapter?.Invoke(this, e);
		}

		private void ClearModuleError()
		{
			// Raises ConnectionStateChanged only on a transition back to Online, not after every
			// successful pass.
			if (this.moduleStatusCode != ModuleStatusCode.Online || this.lastException != null)
			{
				this.moduleStatusCode = ModuleStatusCode.Online;
				this.lastException = null;
				Log.Debug("Connection state changed to: " + moduleStatusCode);
				ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		private void SetModuleError(ModuleStatusCode code, Exception exception)
		{
			// This returns early when the status code is unchanged and the exception matches the
			// stored one by type and message, so the event does not fire again for a repeated
			// failure.
			if (code == moduleStatusCode && lastException?.GetType() == exception?.GetType() && lastException?.Message == exception?.Message)
				return;

			moduleStatusCode = code;
			this.lastException = exception;
			Log.Debug("Connection state changed to: " + moduleStatusCode);
			ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
		}

		private DateTime nextMetadataUpdate = DateTime.MinValue;
		private DateTime nextServerStateFullUpdate = DateTime.MinValue;
		private DateTime nextServerStateWithoutNotificationsUpdate = DateTime.MinValue;

		/// <summary>
		/// Both periods are read from the App settings on each call, so configuration changes take
		/// effect at the next rescheduling.
		/// </summary>
		private TimeSpan GetStatePollingPeriod()
		{
			var settings = configurationManager.GetOrCreateSettings<AppSettings>("App");
			return settings.DefaultPollingPeriod;
		}

		private TimeSpan GetMetadataPollingPeriod()
		{
			var settings = configurationManager.GetOrCreateSettings<AppSettings>("App");
			return settings.MetadataPollingPeriod;
		}

		private async Task UpdateServerStateFull()
		{
			await UpdateServerState(true, null);
		}

		private async Task UpdateServerStateWithoutNotifications()
		{
			await UpdateServerState(false, null);
		}

		private async Task UpdateServerStateChanges(HashSet<EntityUri> nextUpdateChanges)
		{
			await UpdateServerState(false, nextUpdateChanges);
		}

		/// <summary>
		/// Chooses one of three request shapes: everything, only the entities named in
		/// changedEntityUris, or only the sections the notification source does not cover. A
		/// partial request needs a cached base to merge into, so a missing cache forces the full
		/// shape.
		/// </summary>
		private async Task UpdateServerState(bool fullUpdate, HashSet<EntityUri>? changedEntityUris)
		{
			if (serverMonitoringSettings == null)
				return;

			var hasChanges = false;

			ServerState newState;
			ServerState oldState = null;
			using (await adapterLock.LockAsync())
			{
				// Read once, since SetMonitoringSettings may drop the cache meanwhile.
				var baseState = cachedState;
				ServerStateRequest stateRequest;
				if (fullUpdate || baseState == null)
				{
					// Get all state
					stateRequest = await GetStateRequestFullRefresh();
				}
				else if (changedEntityUris != null)
				{
					// Get only spaces changed since last check
					stateRequest = await GetStateRequestForChanges(changedEntityUris);
				}
				else
				{
					// Get everything which is not supported by notifications
					stateRequest = await GetStateRequestExceptNotifiedSections();
				}

				// When the filters leave no space to ask about, an empty state with the server's
				// id is used instead of calling the adapter. Merging that onto the base leaves the
				// base's spaces in place.
				if (stateRequest.Spaces.Any())
					using (pollingTime.Measure())
						newState = await serverAdapter.GetState(stateRequest, CancellationToken.None);
				else
					newState = new ServerState(serverMonitoringSettings.ServerUri.Id, serverMonitoringSettings.ServerUri.ServerType.ToString(), new SpaceState[0]);


				if (fullUpdate || baseState == null)
					newState = newState;
				else
					newState = baseState.ApplyChanges(newState);

				// cachedState is compared rather than baseState, because SetMonitoringSettings may
				// have set it to null meanwhile, and then any new state counts as a change.
				if (!ComparisonUtils.DeepEqualsSlow(cachedState, newState))
				{
					// This is called before the cache is replaced, so LogStateChange still sees
					// the old state in cachedState.
					LogStateChange(newState);
					hasChanges = true;
					oldState = cachedState;
					cachedState = newState;
				}
			}

			// The cache is replaced inside adapterLock, so a concurrent update cannot overwrite it
			// with an older state; the event is raised outside it, so handlers may call back into
			// the adapter methods without waiting on this lock.
			if (hasChanges)
			{
				ServerStateChanged?.Invoke(this, new ValueChangedEvent<ServerState>(oldState, newState));
			}
		}

		private void LogStateChange(ServerState newState)
		{
			if (Log.IsTraceEnabled)
			{
				// The full old and new states are serialized only at trace level, because indented
				// JSON of a whole server state can be large.
				var text = $"State changed. Old state:{Environment.NewLine}{(cachedState != null ? JsonConvert.SerializeObject(cachedState, Formatting.Indented) : "<null>")}{Environment.NewLine}New state: {Environment.NewLine}{(newState != null ? JsonConvert.SerializeObject(newState, Formatting.Indented) : "<null>")}";
				Log.Trace(text);
			}
			else
			{
				Log.Debug("State changed");
			}
		}

		/// <summary>
		/// Always calls the adapter, and moves nextMetadataUpdate on under the lock whether or not
		/// anything changed. An adapter exception skips the rescheduling here and propagates to the
		/// caller.
		/// </summary>
		public async Task UpdateServerMetadata()
		{
			ServerMetadata newMetadata = null;
			ServerMetadata oldMetadata = null;

			bool hasChanges = false;
			using (await adapterLock.LockAsync())
			{
				using (metadataTime.Measure())
				{
					newMetadata = await serverAdapter.GetMetadata(CancellationToken.None);
				}

				if (!ComparisonUtils.DeepEqualsSlow(cachedMetadata, newMetadata))
				{
					if (Log.IsTraceEnabled)
					{
						var text = $"Metadata changed. Old state:{Environment.NewLine}{(cachedMetadata != null ? JsonConvert.SerializeObject(cachedMetadata, Formatting.Indented) : "<null>")}{Environment.NewLine}New state: {Environment.NewLine}{(newMetadata != null ? JsonConvert.SerializeObject(newMetadata, Formatting.Indented) : "<null>")}";
						Log.Trace(text);
					}
					else
					{
						Log.Debug("Metadata changed. Old: '{0}'. New: '{1}'", cachedMetadata, newMetadata);
					}
					hasChanges = true;
					oldMetadata = cachedMetadata;
					cachedMetadata = newMetadata;
				}

				nextMetadataUpdate = systemClock.UtcNow.UtcDateTime.Add(GetMetadataPollingPeriod());
			}

			if (hasChanges)
			{
				// Raised outside adapterLock, as in UpdateServerState, so handlers can call back
				// into the poller.
				ServerMetadataChanged?.Invoke(this, new ValueChangedEvent<ServerMetadata>(oldMetadata, cachedMetadata));
			}
		}

		/// <summary>
		/// Only records the change. The refresh happens on the loop's next pass, so a burst of
		/// notifications for the same entity leads to one request.
		/// </summary>
		public async Task OnEntityChanged(EntityUri entityUri)
		{
			using (await privateStateLock.LockAsync())
			{
				changedSinceLastCheck.Add(entityUri);
			}
		}

		public async Task OnSpaceNotificationLevelChanged(SpaceUri spaceUri, MonitorableEntityType[] typesWithNotifications)
		{
			using (await privateStateLock.LockAsync())
			{
				spaceTypesWithNotifications[spaceUri] = typesWithNotifications;
			}
		}

		private async Task OnNotificationMonitoringRestarted()
		{
			using (await privateStateLock.LockAsync())
			{
				Log.Debug("Going to do a full refresh after notification monitoring started");

				// Pending changes are dropped because the forced full update on the next pass
				// covers them.
				changedSinceLastCheck.Clear();
				nextServerStateFullUpdate = DateTime.MinValue;
			}
		}

		/// <summary>
		/// Maps each changed URI to the nearest ancestor, starting with itself, that is a work item
		/// section, pull request section, build definition or release definition, in the order
		/// GetSelfWithAncestors yields them. A URI with no such ancestor is kept as is. For
		/// example, a change under a work item section becomes that section, so all tracked work
		/// item queries of that space are refetched.
		/// </summary>
		private async Task<ServerStateRequest> GetStateRequestForChanges(HashSet<EntityUri> changedUris)
		{
			var normalizedChangedUris = new HashSet<EntityUri>();
			foreach (var change in changedUris)
			{
				var splittedThisChange = false;
				foreach (var c in change.GetSelfWithAncestors())
				{
					splittedThisChange = true;

					// Only sections can be changed, because notifications are only for sections
					if (c is WorkItemSectionUri)
						normalizedChangedUris.Add(c);
					else if (c is PullRequestSectionUri)
						normalizedChangedUris.Add(c);
					else if (c is BuildDefinitionUri)
						normalizedChangedUris.Add(c);
					else if (c is ReleaseDefinitionUri)
						normalizedChangedUris.Add(c);
					else
						splittedThisChange = false;

					if (splittedThisChange)
						break;
				}

				if (!splittedThisChange)
					normalizedChangedUris.Add(change);
			}

			// Changed spaces - directly requested + dependent (active teams etc.)
			var changedSpaces = changedUris.Select(u => u.GetAncestorOrSelfOfType<SpaceUri>()).ToHashSet();

			return await BuildServerStateRequest(
				spaceUri => changedSpaces.Contains(spaceUri),
				(spaceUri, sectionUri, entityUri, hasSpaceSectionNotifications) => normalizedChangedUris.Contains(sectionUri) || normalizedChangedUris.Contains(entityUri) || normalizedChangedUris.Contains(spaceUri));
		}

		private async Task<ServerStateRequest> GetStateRequestExceptNotifiedSections()
		{
			// Keeps every space, but only the sections with no notifications for their entity
			// type. The notified sections are left to GetStateRequestForChanges.
			return await BuildServerStateRequest(spaceUri => true,
				(spaceUri, sectionUri, entityUri, hasSpaceSectionNotifications) => !hasSpaceSectionNotifications);
		}

		private async Task<ServerStateRequest> GetStateRequestFullRefresh()
		{
			return await BuildServerStateRequest(spaceUri => true,
				(spaceUri, sectionUri, entityUri, hasSpaceSectionNotifications) => true);
		}

		/// <summary>
		/// Must be called with privateStateLock held, because the dictionary is written by
		/// OnSpaceNotificationLevelChanged under that lock.
		/// </summary>
		private bool GetSpaceHasNotificationsInLock(SpaceUri spaceUri, MonitorableEntityType entityType)
		{
			var typesWithNotifications = spaceTypesWithNotifications.GetValueOrDefault(spaceUri);
			if (typesWithNotifications == null)
				return false;

			return typesWithNotifications.Any(t => t == entityType);
		}

		private delegate bool SpaceFilter(SpaceUri spaceUri);
		/// <summary>
		/// The filter gets the space, section and entity URIs plus whether the section's type has
		/// notifications in that space. For whole-section kinds, the section URI is passed as the
		/// entity URI.
		/// </summary>
		private delegate bool EntityFilter(SpaceUri spaceUri, EntityUri sectionUri, EntityUri entityUri, bool hasSpaceSectionNotifications);

		/// <summary>
		/// Walks the configured spaces under privateStateLock and builds one space request from
		/// each kind of tracked entity that passes the filters. Build definitions, release
		/// definitions and team members are filtered one by one, while work item queries and the
		/// pull request section are kept or dropped as a whole.
		/// </summary>
		private async Task<ServerStateRequest> BuildServerStateRequest(SpaceFilter spaceFilter, EntityFilter entityFilter)
		{
			using (await privateStateLock.LockAsync())
			{
				var result = new ServerStateRequest
				{
					Id = serverMonitoringSettings.ServerUri.Id,
					Spaces = new List<SpaceStateRequest>()
				};

				foreach (var s in serverMonitoringSettings.Spaces)
				{
					var spaceUri = serverMonitoringSettings.ServerUri.AddSpace(s.Id);
					if (!spaceFilter(spaceUri))
						continue;

					var spaceRequest = new SpaceStateRequest();
					spaceRequest.Id = s.Id;

					if (s.BuildDefinitions != null)
					{
						var sectionUri = spaceUri.AddBuildDefinitionSection();
						var hasNotifications = GetSpaceHasNotificationsInLock(spaceUri, MonitorableEntityType.BuildDefinition);
						spaceRequest.BuildDefinitions = s.BuildDefinitions
							.Where(b => b.IsTracked.GetValueOrDefault() && entityFilter(spaceUri, sectionUri, sectionUri.AddBuildDefinition(b.Id), hasNotifications))
							.Select(b => new BuildDefinitionRequest { Id = b.Id })
							.ToList();
					}

					if (s.WorkItemQueries != null)
					{
						var sectionUri = spaceUri.AddWorkItemSection();
						var hasNotifications = GetSpaceHasNotificationsInLock(spaceUri, MonitorableEntityType.WorkItem);

						// Skip queries for single refresh, because it is impossible to notify us if query results are changed
						var shouldRefreshQueries = entityFilter(spaceUri, sectionUri, sectionUri, hasNotifications);

						spaceRequest.WorkItemQueries = s.WorkItemQueries
							.Where(q => q.IsTracked.GetValueOrDefault() && shouldRefreshQueries)
							.Select(q => new WorkItemQueryRequest { Id = q.Id, Query = q.Query })
							.ToList();
					}
					if (s.ReleaseDefinitions != null)
					{
						var sectionUri = spaceUri.AddReleaseDefinitionSection();
						var hasNotifications = GetSpaceHasNotificationsInLock(spaceUri, MonitorableEntityType.ReleaseDefinition);
						spaceRequest.ReleaseDefinitions = s.ReleaseDefinitions
							.Where(d => d.IsTracked.GetValueOrDefault() && entityFilter(spaceUri, sectionUri, sectionUri.AddReleaseDefinition(d.Id), hasNotifications))
							.Select(d => new ReleaseDefinitionRequest { Id = d.Id })
							.ToList();
					}
					if (s.TeamMembers != null)
					{
						var sectionUri = spaceUri.AddTeamMemberSection();
						var hasNotifications = GetSpaceHasNotificationsInLock(spaceUri, MonitorableEntityType.TeamMember);
						spaceRequest.TeamMembers = s.TeamMembers
							.Where(t => t.IsTracked.GetValueOrDefault() && entityFilter(spaceUri, sectionUri, sectionUri.AddTeamMember(t.Id), hasNotifications))
							.Select(b => new TeamMemberRequest { Id = b.Id })
							.ToList();
					}
					if (s.PullRequest?.IsTracked == true)
					{
						var sectionUri = spaceUri.AddPullRequestSection();
						var hasNotifications = GetSpaceHasNotificationsInLock(spaceUri, MonitorableEntityType.PullRequest);

						// Skip queries for single refresh, because it is impossible to notify us if query results are changed
						var shouldRefreshQueries = entityFilter(spaceUri, sectionUri, sectionUri, hasNotifications);
						if (shouldRefreshQueries)
							spaceRequest.PullRequest = new PullRequestRequest();
					}

					// Spaces left with nothing to fetch are not sent, which lets UpdateServerState
					// skip the adapter call when no space remains.
					if (spaceRequest.BuildDefinitions?.Any() != true
						&& spaceRequest.WorkItemQueries?.Any() != true
						&& spaceRequest.ReleaseDefinitions?.Any() != true
						&& spaceRequest.TeamMembers?.Any() != true
						&& spaceRequest.PullRequest is null)
						// Nothing to refresh in space, skip
						continue;

					result.Spaces.Add(spaceRequest);
				}

				return result;
			}
		}

		private async Task UpdaterTask()
		{
			while (!cancellationTokenSource.Token.IsCancellationRequested)
			{
				// The monitor is held for the whole pass, so RunUpdateCycle cannot start waiting
				// in the middle of a pass and miss its end.
				using (await pollCycleCompletedEventMonitor.EnterAsync())
				{
					try
					{
						// Without monitoring settings the pass does nothing except pulse waiters.
						if (serverMonitoringSettings != null)
						{
							if (nextMetadataUpdate <= systemClock.UtcNow.UtcDateTime)
							{
								try
								{
									await UpdateServerMetadata();
								}
								finally
								{
									// Rescheduled in finally, so a failing metadata call is
									// retried after one period rather than on every one-second
									// pass. The exception still skips the rest of this pass.
									nextMetadataUpdate = systemClock.UtcNow.UtcDateTime.Add(GetMetadataPollingPeriod());
								}
							}

							if (nextServerStateFullUpdate <= systemClock.UtcNow.UtcDateTime)
							{
								try
								{
									await UpdateServerStateFull();
									ClearModuleError();
								}
								finally
								{
									nextServerStateFullUpdate = systemClock.UtcNow.UtcDateTime.Add(GetMetadataPollingPeriod());
									// A full update also covers the non-notified sections, so
									// their own deadline is pushed back too.
									nextServerStateWithoutNotificationsUpdate = systemClock.UtcNow.UtcDateTime.Add(GetStatePollingPeriod());
								}
							}

							if (nextServerStateWithoutNotificationsUpdate <= systemClock.UtcNow.UtcDateTime)
							{
								try
								{
									await UpdateServerStateWithoutNotifications();
									ClearModuleError();
								}
								finally
								{
									nextServerStateWithoutNotificationsUpdate = systemClock.UtcNow.UtcDateTime.Add(GetStatePollingPeriod());
								}
							}

							// The pending set is handed off and replaced under the lock.
							// OnEntityChanged calls made while the partial update runs go into the
							// new set for the next pass.
							HashSet<EntityUri> nextUpdateChanges = null;
							using (await privateStateLock.LockAsync())
							{
								// Changes since last pull
								if (changedSinceLastCheck.Any())
								{
									nextUpdateChanges = changedSinceLastCheck;
									changedSinceLastCheck = new HashSet<EntityUri>();
								}
							}

							if (nextUpdateChanges != null)
							{
								await UpdateServerStateChanges(nextUpdateChanges);
							}
						}
					}
					catch (AuthenticationException ex)
					{
						// An authentication failure pushes the next full update out to ten state
						// periods. For example, a 30-second DefaultPollingPeriod gives 300
						// seconds. The partial and non-notified steps keep their own schedules.
						Log.LogOnce(TimeSpan.FromMinutes(30), LogLevel.Warn, ex, "Authentication needed. Next status check will be delayed by polling time x 10");
						SetModuleError(ModuleStatusCode.NeedConfiguration, ex);

						var statePollingPeriod = GetStatePollingPeriod();
						nextServerStateFullUpdate = systemClock.UtcNow.UtcDateTime.Add(TimeSpan.FromSeconds(statePollingPeriod.TotalSeconds * 10)); // Do not make excess requests
					}
					catch (Exception ex)
					{
						Log.LogOnce(TimeSpan.FromMinutes(15), LogLevel.Warn, ex, "Exception in scheduled updater");
						// The base exception is stored, so GetState rethrows the innermost cause
						// rather than a wrapper.
						SetModuleError(ModuleStatusCode.Offline, ex.GetBaseException());
					}

					// Reached after both success and handled failure, so waiters in RunUpdateCycle
					// are always released at the end of a pass.
					pollCycleCompletedEventMonitor.PulseAll();
				}

				// Waits on pollCycleEvent with a one-second timeout, so a Set from RunUpdateCycle
				// starts the next pass early.
				await pollCycleEvent.WaitAsync(TimeSpan.FromMilliseconds(1000));
			}
		}

		/// <summary>
		/// Runs one extra pass and returns after it. Setting the event while holding the monitor,
		/// then waiting, which releases the monitor, ensures the pulse that ends the wait comes
		/// from a pass that starts after the request.
		/// </summary>
		public async Task RunUpdateCycle()
		{
			using (await pollCycleCompletedEventMonitor.EnterAsync())
			{
				pollCycleEvent.Set();
				await pollCycleCompletedEventMonitor.WaitAsync();
			}
		}
	}
}
