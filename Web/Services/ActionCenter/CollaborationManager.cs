using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Uri.V1;
using Jalrivan.Service.Clients;
using Jalrivan.Service.Clients.Events;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Authentication;
using NLog;
using Web.Utils;

namespace Web.Services.ActionCenter
{
    /// <summary>
    /// Writes go straight to the activities and comments clients. The team-wide view is rebuilt
    /// from the streamed repositories whenever one of them raises Changed, so a write shows up here
    /// only after that rebuild.
    /// </summary>
    public class CollaborationManager : ServiceBase, ICollaborationManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly IActivitiesClient activitiesClient;
        private readonly ICommentsClient commentsClient;
        private readonly IStreamedRepository<Activity> activityStreamedRepository;
        private readonly IStreamedRepository<Comment> commentsStreamedRepository;
        private TeamState teamState;
        private readonly ISystemClock clock;
        private readonly TimeSpan connectionTimeout = TimeSpan.FromMinutes(4);
        private readonly CancellationTokenSource serviceStoppedCts = new CancellationTokenSource();
        private readonly object syncRoot = new object();
        private readonly Dictionary<EntityUri, EntityUri[]> trackedSpacesPerServer = new Dictionary<EntityUri, EntityUri[]>();
        private SharedUserState sharedUserState = new SharedUserState();
        private CancellationTokenSource spaceUpdatesCts = new CancellationTokenSource();
        private readonly AsyncLockSlim asyncLock = new AsyncLockSlim();

        public CollaborationManager(
            IConfigurationManager configurationManager,
            IHttpClientFactory httpClientFactory,
            IActivitiesClient activitiesClient,
            ICommentsClient commentsClient,
            IStreamedRepository<Activity> activityStreamedRepository,
            IStreamedRepository<Comment> commentsStreamedRepository,
            ISystemClock clock)
        {
            this.configurationManager = configurationManager;
            this.httpClientFactory = httpClientFactory;
            this.activitiesClient = activitiesClient;
            this.commentsClient = commentsClient;
            this.activityStreamedRepository = activityStreamedRepository;
            this.commentsStreamedRepository = commentsStreamedRepository;
            this.clock = clock;
        }

        [CanBeNull]
        public event EventHandler SpaceChanged;

        [CanBeNull]
        public event EventHandler EntityExtensionsChanged;

        public async Task<Activity> StartActivity(EntityUri targetUri, ActivityType activityType, TimeSpan? expireAfter)
        {
            EventLogger.Log("Collaboration.StartActivity", new { activityType });

            var activity = new Activity
                           {
                               Type = activityType,
                               TargetUri = targetUri,
                           };

            if (expireAfter.HasValue)
            {
                // ExpiresAt is the current UTC time plus the given span, for example 10:00 plus 30
                // minutes gives 10:30. With no span, ExpiresAt stays unset.
                activity.ExpiresAt = clock.UtcNow.DateTime.Add(expireAfter.Value);
            }

            return await activitiesClient.CreateActivityAsync(activity);
        }

        private async Task<Activity> GetActivityClone(EntityUri targetUri, Guid activityId)
        {
            // The found activity belongs to the shared team state that other callers read. Edits
            // are made on the value returned here, not on that instance.
            var state = await GetTeamState();
            var entityExtensions = state.EntityExtensions.GetValueOrDefault(targetUri);
            var activity = entityExtensions?.Activities?.FirstOrDefault(a => a.Id == activityId);

            // This throws both when the item has no extensions and when none of its activities has
            // this id, including when there is no team.
            if (activity == null)
            {
                throw new InvalidOperationException("Activity not found: " + activityId);
            }

            return activity.DeepCloneUsingSerialization();
        }

        public async Task StopActivity(EntityUri targetUri, Guid activityId)
        {
            var activity = await GetActivityClone(targetUri, activityId);
            EventLogger.Log("Collaboration.StopActivity", new { activityType = activity.Type });
            activity.InProgress = false;
            activity.Finished = clock.UtcNow.DateTime;
            await activitiesClient.UpdateActivityAsync(activity);
        }

        public async Task ResumeActivity(EntityUri targetUri, Guid activityId, TimeSpan? expireAfter)
        {
            var activity = await GetActivityClone(targetUri, activityId);
            EventLogger.Log("Collaboration.ResumeActivity", new { activityType = activity.Type });
            activity.InProgress = true;
            activity.Finished = null;
            if (expireAfter.HasValue)
            {
                activity.ExpiresAt = clock.UtcNow.DateTime.Add(expireAfter.Value);
            }
            else
            {
                // Resuming without a span clears any earlier expiry, so an expiry that has already
                // passed is not carried over.
                activity.ExpiresAt = null;
            }
            await activitiesClient.UpdateActivityAsync(activity);
        }

        public async Task<Comment> CreateComment(EntityUri targetUri, string message, Guid? activityId)
        {
            EventLogger.Log("Collaboration.CreateComment", null);
            return await commentsClient.CreateCommentAsync(new Comment
                                                                         {
                                                                             TargetUri = targetUri,
                                                                             Message = message,
                                                                             ActivityId = activityId,
                                                                         });
        }

        public async Task DeleteComment(EntityUri targetUri, Guid commentId)
        {
            EventLogger.Log("Collaboration.DeleteComment", null);
            await commentsClient.DeleteCommentAsync(commentId);
        }

        public async Task UpdateComment(EntityUri targetUri, Guid commentId, string message)
        {
            EventLogger.Log("Collaboration.UpdateComment", null);
            await commentsClient.UpdateCommentAsync(new Comment
                                                    {
                                                        Id = commentId,
                                                        Message = message,
                                                    });
        }

        /// <summary>
        /// The new state is built without holding the lock, and only the swap is locked. If two
        /// rebuilds overlap, the last one to take the lock wins.
        /// </summary>
        private async Task BuildTeamState()
        {
            TeamState newState;

            if (configurationManager.HasTeam)
            {
                var activities = (await activityStreamedRepository.GetAll())
                    .GroupBy(k => k.TargetUri)
                    .ToDictionary(g => g.Key);

                var comments = (await commentsStreamedRepository.GetAll())
                    .GroupBy(k => k.TargetUri)
                    .ToDictionary(g => g.Key);

                // The set is the union of both key sets, so an item with only comments or only
                // activities still gets an entry, with an empty list for the other.
                var uris = new HashSet<EntityUri>();
                uris.AddRange(activities.Keys);
                uris.AddRange(comments.Keys);

                var extensions = uris.ToImmutableDictionary(
                    uri => uri,
                    uri => new EntityExtensions
                           {
                               Activities = activities.GetValueOrDefault(uri)?.ToImmutableList() ?? ImmutableList<Activity>.Empty,
                               Comments = comments.GetValueOrDefault(uri)?.ToImmutableList() ?? ImmutableList<Comment>.Empty,
                           });

                newState = new TeamState
                           {
                               EntityExtensions = extensions,
                           };
            }
            else
            {
                newState = TeamState.Empty;
            }

            using (await asyncLock.LockAsync())
            {
                teamState = newState;
            }

            // This is raised after the lock is released, so handlers can call GetTeamState and see
            // the new state.
            EntityExtensionsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void StreamedRepositoryOnChanged(object sender, RevisionEventArgs e)
        {
            // The rebuild runs on the thread pool so the thread raising Changed is not held up by
            // repository reads; a failed rebuild is logged and the previous state stays.
            Task.Run(async () =>
            {
                try
                {
                    await BuildTeamState();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Cannot rebuild team state");
                }
            });
        }

        public async Task<TeamState> GetTeamState()
        {
            // The first call builds the state lazily, and concurrent first callers may each build
            // it. After that, the state is refreshed only through Changed events, which are
            // subscribed in DoStart.
            if (teamState == null)
            {
                await BuildTeamState();
            }

            using (await asyncLock.LockAsync())
            {
                return teamState;
            }
        }

        /// <summary>
        /// Specifies tracked spaces per each tenant
        /// </summary>
        public void SetTrackedSpacesForServer(ServerUri serverUri, SpaceUri[] spaceUris)
        {
            // Every URI is checked before anything is stored, so a bad array leaves the server's
            // previous list untouched.
            foreach (var uri in spaceUris)
            {
                if (uri.Type != UriSegmentType.Space)
                {
                    throw new ArgumentException("Unexpected space uri type");
                }
            }

            lock (syncRoot)
            {
                // This replaces the server's earlier list. An empty array keeps the server's entry
                // with no spaces.
                trackedSpacesPerServer[serverUri] = spaceUris;
            }

            // A fresh source is put in place before the old one is cancelled. Cancelling tells
            // holders of the old token that the tracked spaces changed, while later readers get a
            // live token. The swap is atomic, so concurrent callers each cancel the source they
            // replaced.
            var spaceUpdates = Interlocked.Exchange(ref spaceUpdatesCts, new CancellationTokenSource());
            spaceUpdates.Cancel();
        }

        public SpaceUri[] GetTrackedSpaceUris()
        {
            lock (syncRoot)
            {
                // This flattens the lists of all servers. A space tracked by several servers
                // appears once per server.
                return trackedSpacesPerServer
                       .SelectMany(srv => srv.Value)
                       .OfType<SpaceUri>()
                       .ToArray();
            }
        }

        protected override void DoStart()
        {
            // The team state is kept current only while the service is started.
            activityStreamedRepository.Changed += StreamedRepositoryOnChanged;
            commentsStreamedRepository.Changed += StreamedRepositoryOnChanged;
        }

        protected override void DoStop()
        {
            activityStreamedRepository.Changed -= StreamedRepositoryOnChanged;
            commentsStreamedRepository.Changed -= StreamedRepositoryOnChanged;

            serviceStoppedCts.Cancel();

            spaceUpdatesCts.Cancel();
        }
    }
}
