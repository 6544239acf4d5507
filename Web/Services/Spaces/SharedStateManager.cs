/*
 * Keeps a local copy of shared spaces and their investigations in step with a service API, and
 * holds the current user's shared state. A background loop started by DoStart calls
 * LoadSpaceChanges, which sends the tracked spaces with their last known revisions to
 * get_space_updates and replaces the local copy with the reply; a revision change bumps
 * globalRevision and raises SpaceChanged. Investigation methods post to the API, wake the loop
 * through expectedSpaceChangeEvent, then wait up to 10 seconds for globalRevision to pass the
 * value read before posting. syncRoot guards spaces, trackedSpacesPerServer and globalRevision
 * increments.
 */
using Web.Services.ActionCenter;
using Jalrivan.Entities.Uri.V1;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Messages;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Web.Common;
using Web.Models;

namespace Web.Services.Spaces
{
    public class SharedStateManager : ServiceBase, ISharedStateManager
    {
        public event EventHandler SpaceChanged;
        public event EventHandler UserStatesChanged;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IConfigurationManager configurationManager;
        private readonly IHttpClientFactory httpClientFactory;
        /// <summary>
        /// Created by ConfigureHttpClient in the constructor; every Api* call gets its client from
        /// it, passing ServiceApiUrl as the key string.
        /// </summary>
        private CachedHttpClient<string> cachedHttpClient; 
        /// <summary>
        /// Bumped on each space or user-state change; investigation calls read it before posting
        /// and wait for it to grow.
        /// </summary>
        private int globalRevision;

        /// <summary>
        /// Longer than pollingTime, so a long-poll request that asks the server to wait up to 3
        /// minutes is not cut off by the client timeout.
        /// </summary>
        private readonly TimeSpan connectionTimeout = TimeSpan.FromMinutes(4);
        /// <summary>
        /// Set after each investigation post and by ForceCheck to cut short the updater loop's
        /// 5-second pause; an AutoResetEvent releases one wait per Set, and a Set made while
        /// nothing waits is kept for the next wait.
        /// </summary>
        private readonly AutoResetEvent expectedSpaceChangeEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent forceCheckModuleList = new AutoResetEvent(false);

        /// <summary>
        /// Sent as MaxWaitTime in each get_space_updates request.
        /// </summary>
        private readonly TimeSpan pollingTime = TimeSpan.FromMinutes(3);

        private readonly CancellationTokenSource serviceStoppedCts = new CancellationTokenSource();
        private readonly object syncRoot = new object();
        /// <summary>
        /// Tracked space URIs keyed by server; SetTrackedSpacesForServer replaces one server's
        /// whole array.
        /// </summary>
        private readonly Dictionary<EntityUri, EntityUri[]> trackedSpacesPerServer = new Dictionary<EntityUri, EntityUri[]>();
        /// <summary>
        /// Token for the in-flight space-updates request; replaced and cancelled whenever the
        /// tracked set changes, and cancelled on stop.
        /// </summary>
        private System.Threading.CancellationTokenSource spaceUpdatesCts = new CancellationTokenSource();
        private SharedUserState sharedUserState = new SharedUserState();
        /// <summary>
        /// Last known state per tracked space; entries start as Id-only placeholders and are
        /// replaced wholesale by each server reply.
        /// </summary>
        private Dictionary<EntityUri, SpaceDto> spaces = new Dictionary<EntityUri, SpaceDto>();

        public SharedStateManager(IConfigurationManager configurationManager, IHttpClientFactory httpClientFactory)
        {
            this.configurationManager = configurationManager;
            this.httpClientFactory = httpClientFactory;
            ConfigureHttpClient();
        }

        /// <summary>
        /// Creates an investigation on the server and returns the id it assigns; the post is
        /// bounded to one minute, then the method waits up to 10 seconds for the local copy to
        /// change.
        /// </summary>
        public async Task<Guid> AddInvestigation(SpaceUri spaceUri, Investigation investigation)
        {
            using(var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
            {
                var request = new CreateInvestigationRequest
                {
                    SpaceId = spaceUri.ToString(),
                    Investigation = ConvertToDto(investigation),
                };

                // Read before the post so that any change picked up afterwards, including this
                // one, lets the wait below finish.
                var previousRevision = this.globalRevision;

                var serverResponse = await ApiPost<CreateInvestigationResponse>("v2.0/investigations/Start", request, cts.Token);
                // Wakes the updater loop so it polls soon instead of after up to 5 seconds.
                this.expectedSpaceChangeEvent.Set();

                // The boolean result is ignored: after 10 seconds without a change the method
                // returns anyway, possibly before the local copy shows the new investigation.
                await WaitForRevisionIncrease(previousRevision);

                return serverResponse.Id;
            }
        }

        /// <summary>
        /// Same post, wake and wait sequence as AddInvestigation, against the Resume endpoint.
        /// </summary>
        public async Task ResumeInvestigation(SpaceUri spaceUri, Guid investigationId)
        {
            using(var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
            {
                var request = new ResumeInvestigationRequest
                {
                    SpaceId = spaceUri.ToString(),
                    InvestigationId = investigationId,
                };

                var previousRevision = this.globalRevision;

                await ApiPost<EmptyDto>("v2.0/investigations/Resume", request, cts.Token);
                this.expectedSpaceChangeEvent.Set();

                await WaitForRevisionIncrease(previousRevision);
            }
        }

        /// <summary>
        /// Same post, wake and wait sequence as AddInvestigation, against the SetComment endpoint.
        /// </summary>
        public async Task SetInvestigationComment(SpaceUri spaceUri, Guid investigationId, string comment)
        {
            using(var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
            {
                var request = new SetInvestigationCommentRequest
                {
                    SpaceId = spaceUri.ToString(),
                    InvestigationId = investigationId,
                    Comment = comment,
                };

                var previousRevision = this.globalRevision;

                await ApiPost<EmptyDto>("v2.0/investigations/SetComment", request, cts.Token);
                this.expectedSpaceChangeEvent.Set();

                await WaitForRevisionIncrease(previousRevision);
            }
        }

        /// <summary>
        /// Same post, wake and wait sequence as AddInvestigation, against the Stop endpoint.
        /// </summary>
        public async Task StopInvestigation(SpaceUri spaceUri, Guid investigationId)
        {
            using(var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
            {
                var request = new DeleteInvestigationRequest
                {
                    SpaceId = spaceUri.ToString(),
                    InvestigationId = investigationId,
                };

                var previousRevision = this.globalRevision;

                await ApiPost<EmptyDto>("v2.0/investigations/Stop", request, cts.Token);
                this.expectedSpaceChangeEvent.Set();

                await WaitForRevisionIncrease(previousRevision);
            }
        }

        /// <summary>
        /// Returns a snapshot built from freshly converted Investigation objects, or null when the
        /// space is not in the local copy; a URI that is not a space throws ArgumentException.
        /// </summary>
        public SharedSpaceState GetSpaceState(SpaceUri spaceUri)
        {
            if(spaceUri.Type != UriSegmentType.Space)
            {
                throw new ArgumentException("Unexpected uri type");
            }

            lock (this.syncRoot)
            {
                if(this.spaces.TryGetValue(spaceUri, out var space))
                {
                    var result = new SharedSpaceState
                    {
                        SpaceUri = spaceUri,
                        Investigations = new List<Investigation>(),
                    };

                    // A placeholder space or one without investigations gives an empty list, not
                    // null.
                    if(space.Investigations != null)
                    {
                        foreach(var investigationDto in space.Investigations)
                        {
                            var investigation = ConvertFromDto(investigationDto);
                            result.Investigations.Add(investigation);
                        }
                    }

                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Every URI is validated before anything changes, so a bad entry leaves tracking
        /// untouched; an empty array stops tracking that server's spaces on the next poll.
        /// </summary>
        public void SetTrackedSpacesForServer(ServerUri serverUri, SpaceUri[] spaceUris)
        {
            foreach(var spaceUri in spaceUris)
            {
                if (spaceUri.Type != UriSegmentType.Space)
                {
                    throw new ArgumentException("Unexpected space uri type");
                }
            }

            lock (this.syncRoot)
            {
                this.trackedSpacesPerServer[serverUri] = spaceUris;
            }

            // The new source is installed before the old one is cancelled, so after the cancelled
            // poll returns, the loop's next request gets a live token and the new space set.
            var prevCts = this.spaceUpdatesCts;
            this.spaceUpdatesCts = new CancellationTokenSource();
            prevCts.Cancel();
        }

        /// <summary>
        /// Flattens all servers' arrays and keeps only SpaceUri instances; a space tracked for two
        /// servers appears twice.
        /// </summary>
        public SpaceUri[] GetTrackedSpaceUris()
        {
            lock (this.syncRoot)
            {
                return this.trackedSpacesPerServer.SelectMany(srv => srv.Value).OfType<SpaceUri>().ToArray();
            }
        }

        /// <summary>
        /// FocusEnderService reads this, changes FocusModeSinceDate and passes the result back
        /// through SetMyUserState.
        /// </summary>
        public SharedUserState GetMyUserState()
        {
            return this.sharedUserState.ShalowClone();
        }

        /// <summary>
        /// Stores a ShalowClone of the given state, bumps globalRevision and raises
        /// UserStatesChanged; nothing is sent to the server.
        /// </summary>
        public async Task SetMyUserState(SharedUserState state)
        {
            this.sharedUserState = state.ShalowClone();

            OnUserStatesChanged();
        }

        /// <summary>
        /// The array is taken under the lock; its SpaceDto entries are the ones held in the map.
        /// </summary>
        public SpaceDto[] GetSpaces()
        {
            lock (this.syncRoot)
            {
                return this.spaces.Values.ToArray();
            }
        }

        /// <summary>
        /// One poll step: reconcile the local map with the tracked set under the lock, send the
        /// revisions, then swap in the server's reply. Example: tracking A at revision 5 plus a
        /// newly added B sends {A:5, B:0}; a reply with A at 6 makes haveSpaceChanges true and
        /// raises SpaceChanged.
        /// </summary>
        public async Task LoadSpaceChanges()
        {
            SpaceUpdatesRequest request;
            lock (this.syncRoot)
            {
                // The caller already holds syncRoot, which GetTrackedSpaceIds relies on for
                // trackedSpacesPerServer.
                var spaceUris = GetTrackedSpaceIds();

                var removedSpaces = this.spaces.Keys.Except(spaceUris).ToArray();
                if(removedSpaces.Any())
                {
                    foreach(var uri in removedSpaces)
                    {
                        Log.Debug("Removing tracked space {0}", uri);
                        this.spaces.Remove(uri);
                    }
                }

                foreach(var uri in spaceUris)
                {
                    if(this.spaces.ContainsKey(uri) == false)
                    {
                        Log.Debug("Started tracking space {0}", uri);
                        // Placeholder holding only the Id; the request reports its revision as 0.
                        this.spaces[uri] = new SpaceDto {Id = uri.ToString()};
                    }
                }

                request = new SpaceUpdatesRequest
                {
                    ClientId = this.configurationManager.ClientId,
                    Spaces = this.spaces.Select(s => new SpaceStateDescriptionDto
                    {
                        Id = s.Key.ToString(),
                        Revision = s.Value?.Revision ?? 0,
                    }).ToArray(),
                    MaxWaitTime = this.pollingTime,
                };
            }

            // With nothing tracked, no request is sent and no event is raised.
            if(request.Spaces.Any())
            {
                Log.Debug("Getting updates for {0} spaces", this.spaces.Count);
                bool haveSpaceChanges = false;
                try
                {
                    // Uses the current spaceUpdatesCts token, so SetTrackedSpacesForServer or
                    // DoStop can abort this long poll; the OperationCanceledException is caught
                    // below and leaves haveSpaceChanges false.
                    var response = await ApiPost<SpaceStatesDto>("v1.0/get_space_updates", request, this.spaceUpdatesCts.Token);

                    if(response != null)
                    {
                        Log.Debug("Received updates for spaces");
                        lock(this.syncRoot)
                        {
                            // Pairs reply and local entries by Id and flags a change if any pair's
                            // revisions differ; spaces present on only one side are not compared.
                            haveSpaceChanges = response.Spaces.Join(this.spaces.Values, 
                                s => s.Id, 
                                s => s.Id, 
                                (s1, s2) => s1.Revision == s2.Revision).Any(same => !same);

                            // The reply replaces the whole map, so a tracked space missing from it
                            // drops out until the next pass adds its placeholder again.
                            this.spaces = response.Spaces.ToDictionary(s => EntityUri.Create(s.Id), s => s);
                        }
                    }
                }
                catch(OperationCanceledException)
                {
                    Log.Debug("Operation cancelled");
                }

                if(haveSpaceChanges)
                {
                    OnSpaceChanged();
                }
            }
        }

        /// <summary>
        /// Wakes the updater loop so it polls without waiting out its 5-second pause.
        /// </summary>
        public void ForceCheck()
        {
            this.expectedSpaceChangeEvent.Set();
            this.forceCheckModuleList.Set();
        }

        protected override void DoStart()
        {
            Task.Run(SpaceUpdaterHandler);
        }

        /// <summary>
        /// Cancelling both sources ends the loop condition and aborts any in-flight long poll; the
        /// loop still finishes its pause of up to 5 seconds before it sees the stop.
        /// </summary>
        protected override void DoStop()
        {
            this.serviceStoppedCts.Cancel();
            this.spaceUpdatesCts.Cancel();
        }

        

        /// <summary>
        /// Maps each field one to one; BuildDefinitionUri is parsed with EntityUri.Create.
        /// </summary>
        private Models.Investigation ConvertFromDto(InvestigationDto dto)
        {
            var result = new Models.Investigation();
            result.Id = dto.Id;
            result.Created = dto.Created;
            result.LastUpdate = dto.LastUpdate;
            result.EntityUri = EntityUri.Create(dto.BuildDefinitionUri);
            result.ExpiresAt = dto.ExpiresAt;
            result.InvestigatedBy = dto.InvestigatedBy;
            result.Comment = dto.Comment;
            result.IsActive = dto.IsActive;
            return result;
        }

        /// <summary>
        /// Inverse of ConvertFromDto; EntityUri is written back with ToString.
        /// </summary>
        private InvestigationDto ConvertToDto(Models.Investigation investigation)
        {
            var dto = new InvestigationDto();
            dto.Id = investigation.Id;
            dto.Created = investigation.Created;
            dto.LastUpdate = investigation.LastUpdate;
            dto.BuildDefinitionUri = investigation.EntityUri.ToString();
            dto.ExpiresAt = investigation.ExpiresAt;
            dto.InvestigatedBy = investigation.InvestigatedBy;
            dto.Comment = investigation.Comment;
            dto.IsActive = investigation.IsActive;

            return dto;
        }

        /// <summary>
        /// globalRevision is raised under the lock, but the event fires after the lock is released,
        /// so handlers can call back into methods that take syncRoot.
        /// </summary>
        private void OnSpaceChanged()
        {
            lock(this.syncRoot)
            {
                this.globalRevision++;
            }

            SpaceChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnUserStatesChanged()
        {
            lock (this.syncRoot)
            {
                this.globalRevision++;
            }
            UserStatesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Default 10-second limit used by each investigation call.
        /// </summary>
        private Task<bool> WaitForRevisionIncrease(int previousRevision)
        {
            return WaitForRevisionIncrease(previousRevision, TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Polls globalRevision every 100 ms and returns true as soon as it exceeds
        /// previousRevision, or false once maxWaitTime has passed on the UTC clock.
        /// </summary>
        private async Task<bool> WaitForRevisionIncrease(int previousRevision, TimeSpan maxWaitTime)
        {
            var waitUntil = DateTime.UtcNow.Add(maxWaitTime);
            while(true)
            {
                if(this.globalRevision > previousRevision)
                {
                    return true;
                }

                if(DateTime.UtcNow > waitUntil)
                {
                    return false;
                }

                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Unlike GetTrackedSpaceUris it neither locks nor filters by type; LoadSpaceChanges calls
        /// it while holding syncRoot.
        /// </summary>
        private EntityUri[] GetTrackedSpaceIds()
        {
            return this.trackedSpacesPerServer.SelectMany(kvp => kvp.Value).ToArray();
        }

        /// <summary>
        /// Runs until DoStop: each pass loads changes, logs any exception without stopping, then
        /// blocks for up to 5 seconds or until expectedSpaceChangeEvent is set.
        /// </summary>
        private async Task SpaceUpdaterHandler()
        {
            while (this.serviceStoppedCts.Token.IsCancellationRequested == false)
            {
                try
                {
                    await LoadSpaceChanges();
                }
                catch(Exception ex)
                {
                    Log.LogOnce(TimeSpan.FromMinutes(30), LogLevel.Warn, ex, "Exception in SpaceUpdaterHandler");
                }

                // A Set made since the last wait makes this return at once.
                this.expectedSpaceChangeEvent.WaitOne(5000);
            }
        }

        /// <summary>
        /// Serializes body as JSON with the shared API settings, posts it to uri relative to
        /// ServiceApiUrl and deserializes the reply into T; a failure status throws before the body
        /// is read.
        /// </summary>
        private async Task<T> ApiPost<T>(string uri, object body, CancellationToken cancellationToken)
        {
            var client = this.cachedHttpClient.GetHttpClient(this.configurationManager.ServiceApiUrl);

            var bodyString = JsonConvert.SerializeObject(body, JsonSerializerUtils.DefaultApiSettings);
            using (var response = await client.PostAsync(uri, new StringContent(bodyString, System.Text.Encoding.UTF8, "application/json"), cancellationToken))
            {
                EnsureResponseSuccess(response);

                return await GetJson<T>(response.Content);
            }
        }

        private async Task ApiDelete(string uri, CancellationToken cancellationToken)
        {
            var client = this.cachedHttpClient.GetHttpClient(this.configurationManager.ServiceApiUrl);

            using (var response = await client.DeleteAsync(uri, cancellationToken))
            {
                EnsureResponseSuccess(response);
            }
        }

        private async Task<T> ApiGet<T>(string uri)
        {
            var client = this.cachedHttpClient.GetHttpClient(this.configurationManager.ServiceApiUrl);

            using (var response = await client.GetAsync(uri))
            {
                EnsureResponseSuccess(response);

                return await GetJson<T>(response.Content);
            }
        }

        /// <summary>
        /// 401 and 403 become Common.AuthenticationException, which sets credential failures apart;
        /// any other non-success status throws HttpRequestException from EnsureSuccessStatusCode.
        /// </summary>
        private static void EnsureResponseSuccess(HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized ||
                response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new Common.AuthenticationException("Authentication failed. Error code: " + response.StatusCode);
            }

            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Configures each client the factory builds: pre-authentication on, redirects off, JSON
        /// accepted, a 4-minute timeout, and the key string as base address.
        /// </summary>
        private void ConfigureHttpClient()
        {
            this.cachedHttpClient = this.httpClientFactory.CreateCachedHttpClient<string>((httpMessageHandler, httpClient, serviceApiUrl) =>
            {
                httpMessageHandler.PreAuthenticate = true;
                httpMessageHandler.AllowAutoRedirect = false;

                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpClient.Timeout = this.connectionTimeout;
                httpClient.BaseAddress = new Uri(serviceApiUrl);
            });
        }

        /// <summary>
        /// Reads the whole body as a string, then deserializes it with the shared API settings.
        /// </summary>
        private async Task<T> GetJson<T>(HttpContent httpContent)
        {
            var data = await httpContent.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<T>(data, JsonSerializerUtils.DefaultApiSettings);
        }
    }
}
