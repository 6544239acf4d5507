/*
 * Connects the build-monitoring service to a GitLab server through its GraphQL API. It lists the
 * projects the user belongs to as metadata, reports recent pipelines per project and branch,
 * gathers the user's open merge requests, and retries a pipeline to queue a build. Reads go
 * through RunGraphQLQuery as GET requests, so they pass the CacheCow caching handler built in
 * ConfigureHttpClient; the one mutation is POSTed. connectionSettings stays null until
 * SetConnectionSettings assigns it, and every query method reads it, so that call must come first.
 * It also rebuilds the HTTP client and clears the cached user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CacheCow.Client;
using CacheCow.Common;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using Web.Common;
using Web.Models;
using Web.Services.Builds;
using Web.Services.Gitlab.Entities;
using Web.Services.Travis.Entities;
using Web.Utils;

namespace Web.Services.Gitlab
{
    public class GitlabAdapter : Web.Services.Builds.ServerAdapterBase<GitlabConnectionSettings>
    {
        /// <summary>
        /// Id of the single aggregate space that holds every project as a build definition;
        /// GetBuildState looks up the request's space with this id to decide which projects to
        /// report.
        /// </summary>
        public static readonly string BuildSpaceId = "gitlab";
        /// <summary>
        /// Passed as MemoryCacheOptions.SizeLimit of the response cache; 100 * 1024 * 1024 =
        /// 104,857,600.
        /// </summary>
        private static readonly int HttpResponseCacheSizeBytes = 100 * 1024 * 1024; //100 Mb

        private readonly IConfigurationManager configurationManager;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly JsonSerializerSettings jsonSettings;
        /// <summary>
        /// Replaced on every ConfigureHttpClient call, so a settings change gets a freshly
        /// configured client rather than reusing the old token and base address.
        /// </summary>
        private CachedHttpClient<GitlabConnectionSettings> cachedHttpClient;
        /// <summary>
        /// Assigned only inside the handler-building callback of ConfigureHttpClient, so it is null
        /// until that callback runs; SetCacheExpirationInternal dereferences it.
        /// </summary>
        private InMemoryCacheStoreEx responseCacheStore;
        private GitlabConnectionSettings connectionSettings;
        private readonly InstanceLogger Log;
        /// <summary>
        /// Substituted for the first: argument of the paged projects queries; the shorter
        /// constructor passes 100.
        /// </summary>
        private readonly int responsePageSize;
        /// <summary>
        /// Filled lazily by EnsureUserLoaded and reset to null by SetConnectionSettings, so a new
        /// server or token never reuses the previous user.
        /// </summary>
        private User gitlabUser;

        public GitlabAdapter(IConfigurationManager configurationManager, string loggingInstanceId, IHttpClientFactory httpClientFactory) :
            this(configurationManager, loggingInstanceId, httpClientFactory, 100)
        {
        }

        public GitlabAdapter(IConfigurationManager configurationManager, string loggingInstanceId, IHttpClientFactory httpClientFactory, int responsePageSize)
        {
            this.configurationManager = configurationManager;
            this.httpClientFactory = httpClientFactory;
            this.responsePageSize = responsePageSize;

            Log = new InstanceLogger(GetType());
            Log.InstanceId = loggingInstanceId;

            // The same settings serialize POST bodies and deserialize every response: enums travel
            // as their names and dates as ISO strings.
            jsonSettings = new JsonSerializerSettings();
            jsonSettings.Converters.Add(new StringEnumConverter());
            jsonSettings.Converters.Add(new IsoDateTimeConverter());
            // Runs before any settings exist; the client-configuration callback throws
            // ArgumentNullException if it is ever invoked with null settings.
            ConfigureHttpClient();
        }

        /// <summary>
        /// Pages through member projects; each project becomes both a build definition in the
        /// aggregate gitlab space and a space of its own. Every page repeats metadata and
        /// currentUser, so the user and version in the result come from the last page's response.
        /// </summary>
        public override async Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken)
        {
            List<SpaceMetadata> spaces = new List<SpaceMetadata>();
            List<BuildDefinitionMetadata> buildDefinitions = new List<BuildDefinitionMetadata>();

            GitlabQueryResponse? response = null;
            do
            {
                string query = @"
                  query {
                    metadata{
                      version    
                    }                  
                    currentUser {
                      id
                      name
                    }
                    projects(membership:true, first:#responsePageSize# #afterBlock#) {
                      nodes {
                        id
                        name
                        webUrl
                        fullPath
                      }
                      pageInfo {
                        endCursor
                        hasNextPage
                      }
                    }  
                  }             
                ";
                // Fills the placeholders: the first page drops #afterBlock#, later pages add the
                // cursor, e.g. endCursor abc gives projects(membership:true, first:100 ,
                // after:"abc").
                query = query.Replace("#responsePageSize#", responsePageSize.ToString());
                string? endCursor = response?.Data?.Projects?.PageInfo.EndCursor;
                if (endCursor != null)
                    query = query.Replace("#afterBlock#", ", after:\"" + endCursor + "\"");
                else
                    query = query.Replace("#afterBlock#", "");

                response = await RunGraphQLQuery(query, connectionSettings);
                // A null Projects is treated as an empty page; the loop below then stops because
                // hasNextPage is not true.
                List<GitlabProject> projects = response.Data.Projects?.Nodes ?? new List<GitlabProject>();

                foreach (var project in projects)
                {
                    buildDefinitions.Add(new BuildDefinitionMetadata(GetShortId(project.Id), project.Name, project.WebUrl, GetCategory(project.FullPath)));
                    // The trailing true flag differs from the aggregate space below, which passes
                    // false.
                    spaces.Add(new SpaceMetadata(GetShortId(project.Id), project.Name, project.WebUrl, GetCategory(project.FullPath), null, null, null, null, true));
                }
            } while (response.Data.Projects?.PageInfo?.HasNextPage == true);

            var buildSpace = new SpaceMetadata(BuildSpaceId, "gitlab", null, null, buildDefinitions, null, null, null, false);
            spaces.Add(buildSpace);
            return new ServerMetadata(ServerType, ServerId, "gitlab", connectionSettings.ServerUrl, ConvertUser(response.Data.CurrentUser), spaces, true, response.Data.Metadata.Version);
        }

        /// <summary>
        /// Null input passes through as null, so pipelines or merge requests without a user keep a
        /// null user.
        /// </summary>
        User? ConvertUser(GitlabUser? user)
        {
            if (user == null)
            {
                return null;
            }

            return new User(GetShortId(user.Id), user.Name);
        }

        public override async Task<User?> GetCurrentUser()
        {
            await EnsureUserLoaded();
            return gitlabUser;
        }

        async Task EnsureUserLoaded()
        {
            if (gitlabUser != null)
            {
                return;
            }

            // GetCurrentUser is called here with the stored connection settings.
            gitlabUser = await GetCurrentUser(connectionSettings);
        }

        /// <summary>
        /// Takes explicit settings so VerifyConnectionSettings can test candidate settings without
        /// storing them.
        /// </summary>
        async Task<User> GetCurrentUser(GitlabConnectionSettings settings)
        {
            var query = @"
              query {                  
                currentUser {
                  id
                  name
                }
              }             
            ";

            GitlabQueryResponse response = await RunGraphQLQuery(query, settings);
            return ConvertUser(response.Data.CurrentUser);
        }

        /// <summary>
        /// Only running, success and failed keep a distinct status; pending, preparing and
        /// scheduled count as queued, and canceled, skipped, created, manual and unknown values all
        /// map to None.
        /// </summary>
        BuildStatus Convert(GitlabPipelineStatus status)
        {
            switch (status)
            {
                case GitlabPipelineStatus.Running:
                    return BuildStatus.Running;

                case GitlabPipelineStatus.Pending:
                case GitlabPipelineStatus.Preparing:
                case GitlabPipelineStatus.Scheduled:
                    return BuildStatus.Queued;

                case GitlabPipelineStatus.Success:
                    return BuildStatus.Succeeded;

                case GitlabPipelineStatus.Failed:
                    return BuildStatus.Failed;

                case GitlabPipelineStatus.Canceled:
                case GitlabPipelineStatus.Skipped:
                case GitlabPipelineStatus.Created:
                case GitlabPipelineStatus.Manual:
                    return BuildStatus.None;

                default:
                    return BuildStatus.None;
            }
        }

        string GetShortId(string gitlabId)
        {
            return gitlabId.Split("/", StringSplitOptions.None).Last();
        }

        /// <summary>
        /// Returns the parent namespace path. group/sub/project gives group/sub and project gives
        /// null. Empty segments are dropped, so /group//proj/ gives group.
        /// </summary>
        string? GetCategory(string? fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
                return null;

            var segments = fullPath.Split("/", StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length <= 1)
                return null;

            return string.Join("/", segments.Take(segments.Length - 1));
        }

        /// <summary>
        /// Build state errors propagate to the caller. Merge request errors are only logged through
        /// LogOnce with a one-hour span, so the build part still returns when the token lacks
        /// permission for merge requests.
        /// </summary>
        public override async Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken)
        {
            var buildSpaces = new List<SpaceState>();
            var prSpaces = new List<SpaceState>();

            var buildSpace = await GetBuildState(stateRequest);
            buildSpaces.Add(buildSpace);

            try
            {
                prSpaces = await GetPullRequestStates(stateRequest);
            }
            catch (Exception e)
            {
                Log.LogOnce(TimeSpan.FromHours(1), LogLevel.Warn, e, "Cannot get merge requests from GitLab. Make sure your token have permissions and you are running recent version of GitLab.");
            }

            var spaces = new List<SpaceState>();
            // Grouping by Id pairs a build space with the merge request space of the same id.
            // GetPullRequestStates returns a state for every requested space, including the gitlab
            // space, and such a pair is merged into one SpaceState below.
            var lookup = buildSpaces.Union(prSpaces).ToLookup(s => s.Id);
            foreach (var lg in lookup)
            {
                // Within a group, the build state is told apart by a non-null BuildDefinitions and
                // the merge request state by a non-null PullRequests; the two producers each pass
                // null for the other list.
                var buildSpaceState = lg.FirstOrDefault(s => s.BuildDefinitions != null);
                var prSpaceState = lg.FirstOrDefault(s => s.PullRequests != null);

                if (buildSpaceState != null && prSpaceState != null)
                {
                    var space = new SpaceState(buildSpaceState.Id, buildSpaceState.BuildDefinitions, null, null, null, prSpaceState.PullRequests);
                    spaces.Add(space);
                }
                else if (buildSpaceState != null)
                {
                    spaces.Add(buildSpaceState);
                }
                else if (prSpaceState != null)
                {
                    spaces.Add(prSpaceState);
                }
            }

            return new ServerState(ServerId, ServerType, spaces);
        }

        /// <summary>
        /// Pages through member projects with up to 30 pipelines each. It reports only projects
        /// whose short id appears among the build definitions of the request's gitlab space.
        /// </summary>
        async Task<SpaceState> GetBuildState(ServerStateRequest stateRequest)
        {
            var buildDefinitions = new List<BuildDefinitionState>();

            GitlabQueryResponse? response = null;
            do
            {
                var query = @"
                  query {
                   projects(membership:true, first:#responsePageSize# #afterBlock#) {
                    nodes {
                      id
                      name
                      webUrl
                      pipelines(first:30){        
                        nodes{
                          id
                          status
                          ref
                          startedAt
                          finishedAt    
                          user {
                            id
                            name
                          }         
                        }
                      }
                    }
                    pageInfo {
                        endCursor
                        hasNextPage
                    }               
                  }}            
                ";

                query = query.Replace("#responsePageSize#", responsePageSize.ToString());
                string? endCursor = response?.Data?.Projects?.PageInfo.EndCursor;
                if (endCursor != null)
                    query = query.Replace("#afterBlock#", ", after:\"" + endCursor + "\"");
                else
                    query = query.Replace("#afterBlock#", "");

                response = await RunGraphQLQuery(query, connectionSettings);

                // SingleOrDefault throws if the request has more than one gitlab space. With none,
                // the set is empty and no project is reported.
                var buildSpace = stateRequest.Spaces.SingleOrDefault(s => s.Id == BuildSpaceId);
                var buildSpaceProjects = buildSpace?.BuildDefinitions.Select(d => d.Id).ToHashSet() ?? new HashSet<string?>();

                var projects = response.Data.Projects?.Nodes ?? Enumerable.Empty<GitlabProject>();
                foreach (var project in projects)
                {
                    if (!buildSpaceProjects.Contains(GetShortId(project.Id)))
                    {
                        continue;
                    }

                    var pipelines = project.Pipelines?.Nodes ?? Enumerable.Empty<GitlabPipeline>();

                    var branches = new List<BuildBranchState>();
                    // Each distinct ref becomes one branch; a null or whitespace ref maps to the
                    // default branch id.
                    foreach (var grp in pipelines.GroupBy(p => p.Ref))
                    {
                        var states = new List<BuildState>();
                        foreach (var buildState in grp)
                        {
                            string buildId = buildState.Id.Split("/", StringSplitOptions.None).Last();
                            string buildUrl = project.WebUrl + "/-/pipelines/" + buildId;

                            var build = new BuildState(
                                id: buildId,
                                status: Convert(buildState.StatusTyped),
                                startTime: buildState.StartedAt,
                                finishTime: buildState.FinishedAt,
                                triggeredByUser: ConvertUser(buildState.User),
                                isPrivateBuild: false,
                                webUrl: buildUrl
                            );

                            states.Add(build);
                        }

                        // Ascending by finish time, with unfinished builds (null FinishTime)
                        // sorted as DateTime.MaxValue. A running build therefore comes last,
                        // otherwise the most recently finished one, which is what GetLastBuild
                        // takes with Last().
                        var builds = states.OrderBy(b => b.FinishTime ?? DateTime.MaxValue);
                        var branch = new BuildBranchState(id: string.IsNullOrWhiteSpace(grp.Key) ? BuildBranchState.DefaultBranchId : grp.Key, builds);
                        branches.Add(branch);
                    }

                    if (branches.Count == 0)
                    {
                        // Api fix, so I don't have to change state check logic
                        branches.Add(new BuildBranchState(BuildBranchState.DefaultBranchId, new BuildState[0]));
                    }

                    // The definition id is the project short id, matching the ids produced in
                    // GetMetadata.
                    var buildDefinition = new BuildDefinitionState(id: GetShortId(project.Id), branches);
                    buildDefinitions.Add(buildDefinition);
                }
            } while (response.Data.Projects?.PageInfo?.HasNextPage == true);

            return new SpaceState(BuildSpaceId, buildDefinitions: buildDefinitions, null, null, null, null);
        }

        /// <summary>
        /// Skips the query when no requested space asks for merge requests. Otherwise one query
        /// fetches the user's open assigned, review-requested and authored merge requests, groups
        /// them by project short id, and returns a state for every requested space, even an empty
        /// one.
        /// </summary>
        async Task<List<SpaceState>> GetPullRequestStates(ServerStateRequest stateRequest)
        {
            var spaces = new List<SpaceState>();

            if (stateRequest.Spaces.All(s => s.PullRequest == null))
            {
                return spaces;
            }

            // The query embeds the current user's id, so the user must be loaded first.
            await EnsureUserLoaded();

            var query = @"
                    fragment MRParts on MergeRequest {
	                    iid, upvotes,downvotes,state,title,createdAt,updatedAt,webUrl,author{id, name},reviewers{nodes{id,name}}, project{id,name} 
                    }

                    query {  
                      user(id: ""gid://gitlab/User/USER_ID"") {      
                        assignedMergeRequests(state:opened, sort: CREATED_ASC) {
                          nodes{...MRParts}  
                        }
                        reviewRequestedMergeRequests(state:opened, sort: CREATED_ASC){
     	                    nodes{...MRParts}         
                        }
                        authoredMergeRequests(state:opened, sort: UPDATED_DESC) {
    	                    nodes{...MRParts}  
                        } 
                      }  
                    }                         
                ".Replace("USER_ID", gitlabUser.Id);

            var response = await RunGraphQLQuery(query, connectionSettings);

            // Assigned and review-requested merge requests are combined and later marked incoming.
            ILookup<string?, MergeRequest> assigned = response.Data.User.AssignedMergeRequests.Nodes.Concat(response.Data.User.ReviewRequestedMergeRequests.Nodes)
                .ToLookup(r => GetShortId(r.Project.Id));

            ILookup<string?, MergeRequest> created = response.Data.User.AuthoredMergeRequests.Nodes.ToLookup(r => GetShortId(r.Project.Id));

            foreach (var space in stateRequest.Spaces)
            {
                List<PullRequestState> ps = new List<PullRequestState>();
                // Incoming entries are added before authored ones.
                ps.AddRange(assigned[space.Id].Select(r => ConvertPr(r, true)));
                ps.AddRange(created[space.Id].Select(r => ConvertPr(r, false)));

                // DistinctBy keeps the first occurrence of each id. A merge request both assigned
                // to and authored by the user therefore stays incoming, and one both assigned and
                // review-requested appears once. Ids are per-project iids, which is sufficient
                // because each space holds one project.
                ps = ps.DistinctBy(p => p.Id).ToList();
                var spaceState = new SpaceState(id: space.Id, buildDefinitions: null, null, null, null, pullRequests: ps);
                spaces.Add(spaceState);
            }

            return spaces;
        }

        /// <summary>
        /// Status is always Active because only opened merge requests are queried. hasReviews is
        /// true when there is any upvote or downvote, the user's own vote is reported as None, and
        /// the creation time is converted to UTC.
        /// </summary>
        PullRequestState ConvertPr(MergeRequest mergeRequest, bool isIncoming)
        {
            string id = mergeRequest.Iid;
            string name = mergeRequest.Title;
            var status = PullRequestStatus.Active;
            var isOutgoing = !isIncoming;
            User? createdBy = ConvertUser(mergeRequest.Author);
            DateTime creationTime = mergeRequest.CreatedAt.UtcDateTime;
            string prUrl = mergeRequest.WebUrl;
            IEnumerable<User?> reviewers = mergeRequest.Reviewers?.Nodes?.Select(r => ConvertUser(r)).ToList() ?? Enumerable.Empty<User>();
            bool hasVote = mergeRequest.UpVotes > 0 || mergeRequest.DownVotes > 0;
            return new PullRequestState(id, name,
                status,
                created: creationTime,
                prUrl,
                createdBy: createdBy,
                reviewers!,
                isIncoming: isIncoming,
                isOutgoing: isOutgoing,
                hasReviews: hasVote,
                myVote: PullRequestVote.None);
        }

        /// <summary>
        /// Collapses each line break and the indentation around it into one space. For example, a
        /// query beginning with { followed by a newline and indented currentUser becomes {
        /// currentUser. Whitespace after a newline is required for a match, and Trim removes the
        /// outer whitespace. The result is sent as the query parameter of a GET.
        /// </summary>
        async Task<GitlabQueryResponse> RunGraphQLQuery(string query, GitlabConnectionSettings connectionSettings)
        {
            string queryTransformed = Regex.Replace(query, @"\s*\r?\n\s+", " ", RegexOptions.Compiled).Trim();

            string requestUrl = "api/graphql?query=" + queryTransformed;
            GitlabQueryResponse response = await ApiGet<GitlabQueryResponse>(requestUrl, connectionSettings);
            ThrowIfResponseHasErrors(response);
            return response;
        }

        /// <summary>
        /// Mutations are sent in a JSON POST body built from GitlabQuery and serialized with
        /// jsonSettings.
        /// </summary>
        async Task<GitlabQueryResponse> RunGraphQLMutationCommand(string mutation, GitlabConnectionSettings connectionSettings)
        {
            GitlabQueryResponse response = await ApiPost<GitlabQueryResponse>("api/graphql", new GitlabQuery() { Query = mutation }, connectionSettings);
            ThrowIfResponseHasErrors(response);
            return response;
        }

        /// <summary>
        /// Any non-null Errors list fails the call, and only the first message is put into the
        /// exception.
        /// </summary>
        static void ThrowIfResponseHasErrors(GitlabQueryResponse response)
        {
            if (response.Errors != null)
                throw new InvalidOperationException("Gitlab call failed. Message: " + response.Errors.First().Message);
        }

        /// <summary>
        /// Succeeds only if the current-user query succeeds with the given settings.
        /// Authentication, HTTP and GraphQL errors surface as exceptions from the calls underneath.
        /// </summary>
        public override async Task VerifyConnectionSettings(GitlabConnectionSettings settings)
        {
            await GetCurrentUser(settings);
        }

        public override void SetConnectionSettings(GitlabConnectionSettings settings)
        {
            // Order matters: settings are stored first, because ConfigureHttpClient builds the
            // client that later reads them.
            connectionSettings = settings ?? throw new ArgumentNullException(nameof(settings));
            ConfigureHttpClient();
            gitlabUser = null; //will be refetched eventually

            Log.Debug("Configuring adapter for '{0}'.", settings.ServerUrl);
        }

        /// <summary>
        /// A CommitId of 0 maps to the default branch. Otherwise the commit must be present in
        /// commitsById, or the indexer throws KeyNotFoundException. A pull request number is
        /// appended, e.g. a normalized name plus PR 12 gives the name followed by " PR#12".
        /// </summary>
        private string GetBranchName(BuildDto build, Dictionary<int, CommitDto> commitsById)
        {
            if (build.CommitId == 0)
                return BuildBranchState.DefaultBranchId;

            var commit = commitsById[build.CommitId];
            var normalized = BranchNameNormalizer.GetNormalizedBranchName(commit.Branch);
            if (commit.PullRequestNumber.HasValue)
            {
                normalized = normalized + " PR#" + commit.PullRequestNumber.Value;
            }

            return normalized;
        }

        /// <summary>
        /// Queues work by retrying the last pipeline found for the definition. Its numeric id is
        /// turned back into a Ci::Pipeline global id for the pipelineRetry mutation.
        /// </summary>
        public override async Task QueueNewBuild(string spaceName, string buildDefinitionId, string? branchName = null)
        {
            var build = await GetLastBuild(spaceName, buildDefinitionId);

            var mutation = @"
             mutation {
                pipelineRetry(input:{id: ""gid://gitlab/Ci::Pipeline/" + build.Id + @"""}) {
                    pipeline {
                        id
                    }
                }                
             }   
            ";

            await RunGraphQLMutationCommand(mutation, connectionSettings);
        }

        /// <summary>
        /// Builds a one-space, one-definition request and reuses GetState. It then takes the first
        /// space, the first definition and the first branch, and from that branch the last build in
        /// finish-time order.
        /// </summary>
        private async Task<BuildState> GetLastBuild(string spaceName, string buildDefinitionId)
        {
            var stateRequest = new ServerStateRequest()
            {
                Spaces = new List<SpaceStateRequest>()
                {
                    new SpaceStateRequest()
                    {
                        Id = spaceName,
                        BuildDefinitions = new List<BuildDefinitionRequest>()
                        {
                            new BuildDefinitionRequest() { Id = buildDefinitionId }
                        }
                    }
                }
            };

            var existingState = await GetState(stateRequest, CancellationToken.None);
            var spaceState = existingState.Spaces.First();
            var definitionState = spaceState.BuildDefinitions!.First();
            return definitionState.Branches.First().Builds.Last();
        }

        private Task<T> ApiGet<T>(string uri)
        {
            return ApiGet<T>(uri, connectionSettings);
        }

        private async Task<T> ApiPost<T>(string uri, object body, GitlabConnectionSettings settings)
        {
            // The client comes from cachedHttpClient for the given settings, so the token and base
            // address set in ConfigureHttpClient apply.
            HttpClient httpClient = cachedHttpClient.GetHttpClient(settings);

            string bodyAsString = JsonConvert.SerializeObject(body, jsonSettings);

            HttpResponseMessage response = await httpClient.PostAsync(uri, new StringContent(bodyAsString, Encoding.UTF8, "application/json"));
            EnsureResponseSuccess(response);

            return await GetJson<T>(response.Content);
        }

        private async Task<T> ApiGet<T>(string uri, GitlabConnectionSettings settings)
        {
            HttpClient httpClient = cachedHttpClient.GetHttpClient(settings);

            HttpResponseMessage response = await httpClient.GetAsync(uri);
            EnsureResponseSuccess(response);

            return await GetJson<T>(response.Content);
        }

        /// <summary>
        /// 401 and 403 become AuthenticationException, which asks the user for a new token. Other
        /// non-success codes throw from EnsureSuccessStatusCode.
        /// </summary>
        private static void EnsureResponseSuccess(HttpResponseMessage response)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                throw new AuthenticationException("Authentication failed. Try reconnecting with a new token. Error code: " + response.StatusCode);
            }

            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Supplies two callbacks: one sets up the handler and client for given settings, the other
        /// wraps the base handler in a CacheCow caching handler backed by an in-memory store.
        /// </summary>
        private void ConfigureHttpClient()
        {
            cachedHttpClient = httpClientFactory.CreateCachedHttpClient<GitlabConnectionSettings>(
                (httpMessageHandler, httpClient, settings) =>
                {
                    if (settings == null)
                    {
                        throw new ArgumentNullException(nameof(settings));
                    }

                    httpMessageHandler.PreAuthenticate = true;
                    httpMessageHandler.AllowAutoRedirect = true;

                    // The token is sent as a Bearer authorization header on every request from
                    // this client.
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.Token.Token.GetValue());

                    // The trailing slash keeps the server path when relative URIs resolve. A
                    // server under /gitlab resolves api/graphql to /gitlab/api/graphql; without
                    // the slash, the gitlab segment would be replaced.
                    httpClient.BaseAddress = new Uri(settings.ServerUrl.TrimEnd('/') + "/");
                },
                baseHandler =>
                {
                    // SizeLimit comes from HttpResponseCacheSizeBytes.
                    var cacheOptions = new MemoryCacheOptions { SizeLimit = HttpResponseCacheSizeBytes };
                    responseCacheStore = new InMemoryCacheStoreEx(TimeSpan.Zero, cacheOptions);
                    // The store is constructed with TimeSpan.Zero and then given a one-hour
                    // expiration override, which SetCacheExpirationInternal can change later.
                    responseCacheStore.ExpirationTimeOverride = TimeSpan.FromHours(1);

                    var cachingHandler = new CacheCow.Client.CachingHandler(responseCacheStore);
                    cachingHandler.InnerHandler = baseHandler;
                    // With MustRevalidateByDefault, CacheCow revalidates stored responses with the
                    // server before reusing them.
                    cachingHandler.MustRevalidateByDefault = true;
                    cachingHandler.DoNotEmitCacheCowHeader = true;
                    cachingHandler.UseConditionalPutPatchDelete = false;

                    // Every response is reported as OK, so no response is rejected by validation.
                    cachingHandler.ResponseValidator = (message) =>
                    {
                        return ResponseValidationResult.OK;
                    };

                    return cachingHandler;
                });
        }

        /// <summary>
        /// Affects the store created by the most recent handler build; it needs that callback to
        /// have run.
        /// </summary>
        public void SetCacheExpirationInternal(TimeSpan timeSpan)
        {
            responseCacheStore.ExpirationTimeOverride = timeSpan;
        }

        /// <summary>
        /// Deserializes with the same jsonSettings used for request bodies.
        /// </summary>
        private async Task<T> GetJson<T>(HttpContent httpContent)
        {
            var content = await httpContent.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(content, jsonSettings);
        }

        public override string DisplayName => "Gitlab";

        public override async Task<ServerConnectionInfo> GetServerConnectionInfo()
        {
            return new ServerConnectionInfo()
            {
                ServerType = ServerType,
                AuthenticationType = CredentialsType.Token.ToString(),
                Url = connectionSettings.ServerUrl
            };
        }

        static string ServerType => "gitlab";

        /// <summary>
        /// Only the host of ServerUrl is used, so two URLs on the same host that differ only in
        /// path or port give the same server id.
        /// </summary>
        string ServerId => new Uri(connectionSettings.ServerUrl).Host;
    }
}
