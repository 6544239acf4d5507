/*
 * Sends each server call to a TFS adapter chosen for the server's version, and picks that adapter
 * lazily. On the first call after settings are set, DetectVersion runs under an async lock. Then
 * the matching adapter is built, given the settings and subscribed to. SetConnectionSettings
 * stores new settings and drops the current adapter, so the next call detects the version again.
 * When the inner adapter changes the settings, its event hands them back; they are stored here and
 * raised again to this class's own listeners.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Uri.V1;
using Nito.AsyncEx;
using Web.Common;
using Web.Models;
using Web.Services.Builds;


namespace Web.Services.Tfs
{
    public class MultiVersionTfsAdapter : ServerAdapterBase<TfsConnectionSettings>
    {
        private readonly IConfigurationManager configurationManager;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly InstanceLogger Log;
        private TfsConnectionSettings settings;
        private TfsVersion tfsVersion;
        /// <summary>
        /// Null means the next delegating call must detect the version first; DetachAdapter puts it
        /// back to null.
        /// </summary>
        private TfsAdapterBase versionAdapter;
        /// <summary>
        /// Serializes lazy initialization so that concurrent first calls detect the version and
        /// subscribe only once; AsyncLock permits awaiting while it is held.
        /// </summary>
        private readonly AsyncLock syncRoot = new AsyncLock();

        public MultiVersionTfsAdapter(IConfigurationManager configurationManager, string loggingInstanceId, IHttpClientFactory httpClientFactory)
        {
            if (configurationManager == null)
                throw new ArgumentNullException(nameof(configurationManager));

            this.configurationManager = configurationManager;
            this.httpClientFactory = httpClientFactory;
            Log = new InstanceLogger(GetType());
            Log.InstanceId = loggingInstanceId;
        }

        public override bool NotificationsSupported => true;

        /// <summary>
        /// Azure DevOps settings map to Vsts with no network call. Other settings get a TFS 2015
        /// verify, and only an UnsupportedApiException drops to Tfs2013, so any other failure
        /// propagates to the caller.
        /// </summary>
        public async Task<TfsVersion> DetectVersion(TfsConnectionSettings settings)
        {
            try
            {
                var tfs2015 = new Tfs2015Adapter(configurationManager, Log.InstanceId, httpClientFactory);
                if (TfsAdapterBase.IsAzureDevops(settings))
                    return TfsVersion.Vsts;
                await tfs2015.VerifyConnectionSettings(settings);
                return TfsVersion.Tfs2015;
            }
            catch (UnsupportedApiException e)
            {
                Log.Debug(e, "Got unsupported api exception, switching to TFS 2013 API");
                return TfsVersion.Tfs2013;
            }
        }

        /// <summary>
        /// Like the other delegating calls below, this one waits for lazy initialization and then
        /// forwards to the version adapter. It throws InvalidOperationException if no settings were
        /// ever set.
        /// </summary>
        public override async Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken)
        {
            await EnsureAdapterInitialized();
            return await versionAdapter.GetMetadata(cancellationToken);
        }

        public override async Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken)
        {
            await EnsureAdapterInitialized();
            return await versionAdapter.GetState(stateRequest, cancellationToken);
        }

        /// <summary>
        /// Checks the given settings with a throwaway adapter of the detected version; stored
        /// settings and the cached adapter stay unchanged.
        /// </summary>
        public override async Task VerifyConnectionSettings(TfsConnectionSettings settings)
        {
            var version = await DetectVersion(settings);
            var adapter = CreateAdapter(version);

            await adapter.VerifyConnectionSettings(settings);
        }

        /// <summary>
        /// Detaching makes the next call detect the version again, since new settings may point to
        /// another server type.
        /// </summary>
        public override void SetConnectionSettings(TfsConnectionSettings settings)
        {
            this.settings = settings;
            DetachAdapter();
        }

        public override async Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null)
        {
            await EnsureAdapterInitialized();
            await versionAdapter.QueueNewBuild(spaceName, buildDefinitionId, branchName);
        }

        public override async Task<User> GetCurrentUser()
        {
            await EnsureAdapterInitialized();
            return await versionAdapter.GetCurrentUser();
        }

        public override async Task<ServerConnectionInfo> GetServerConnectionInfo()
        {
            await EnsureAdapterInitialized();
            return await versionAdapter.GetServerConnectionInfo();
        }

        /// <summary>
        /// Until an adapter exists, the name comes from the settings: Azure DevOps settings give
        /// "Azure DevOps", and anything else, including null settings, gives "TFS".
        /// </summary>
        public override string DisplayName => versionAdapter?.DisplayName ?? (settings != null && TfsAdapterBase.IsAzureDevops(settings) ? "Azure DevOps" : "TFS");

        /// <summary>
        /// Unsubscribes before dropping the reference, so a replaced adapter can no longer
        /// overwrite the stored settings.
        /// </summary>
        private void DetachAdapter()
        {
            if (versionAdapter != null)
                versionAdapter.ConnectionSettingsUpdatedByAdapter -= VersionAdapterOnSettingsUpdatedByAdapter;
            versionAdapter = null;
        }

        /// <summary>
        /// Returns at once if an adapter exists. Otherwise detection, creation, subscription and
        /// handing over settings all happen inside the lock, so a waiting caller finds the finished
        /// adapter.
        /// </summary>
        private async Task EnsureAdapterInitialized()
        {
            using (await syncRoot.LockAsync())
            {
                if (versionAdapter != null)
                    return;
                if (settings == null)
                    throw new InvalidOperationException("Settings not configured");
                tfsVersion = await DetectVersion(settings);
                versionAdapter = CreateAdapter(tfsVersion);
                versionAdapter.ConnectionSettingsUpdatedByAdapter += VersionAdapterOnSettingsUpdatedByAdapter;

                if (settings != null)
                    versionAdapter.SetConnectionSettings(settings);
                Log.Debug("TFS adapter initialized");
            }
        }

        /// <summary>
        /// Tfs2013 and Vsts get dedicated adapters; Tfs2015 and any other value fall through to the
        /// TFS 2015 / 2017 adapter.
        /// </summary>
        private TfsAdapterBase CreateAdapter(TfsVersion version)
        {
            if (version == TfsVersion.Tfs2013)
            {
                Log.Debug("Using TFS 2013 adapter");
                return new Tfs2013Adapter(configurationManager, Log.InstanceId, httpClientFactory);
            }

            if (version == TfsVersion.Vsts)
            {
                Log.Debug("Using VSTS adapter");
                return new VstsAdapter(configurationManager, Log.InstanceId, httpClientFactory);
            }

            Log.Debug("Using TFS 2015 / 2017 adapter");
            return new Tfs2015Adapter(configurationManager, Log.InstanceId, httpClientFactory);
        }

        /// <summary>
        /// Keeps the stored settings in step with the inner adapter so a later re-detection uses
        /// them. The cast throws if the value is not TfsConnectionSettings.
        /// </summary>
        private void VersionAdapterOnSettingsUpdatedByAdapter(object sender, ValueEventArgs<IConnectionSettings> valueEventArgs)
        {
            settings = (TfsConnectionSettings)valueEventArgs.Value;
            OnSettingsUpdatedByAdapter(valueEventArgs.Value);
        }

        public override async Task EnableNotifications(List<SpaceUri> spaceUris, List<Guid> teamIds)
        {
            await EnsureAdapterInitialized();
            await versionAdapter.EnableNotifications(spaceUris, teamIds);
        }

        public override async Task DisableNotifications(List<SpaceUri> spaceUris)
        {
            await EnsureAdapterInitialized();
            await versionAdapter.DisableNotifications(spaceUris);
        }
    }
}
