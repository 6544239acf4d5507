/*
 * Talks to the Travis CI API, version 2 media type, to list a user's repositories and their builds
 * and to restart builds. SetConnectionSettings must run before the other instance calls, because
 * they read the stored settings; VerifyConnectionSettings and GetTravisAuthenticationToken use the
 * settings passed to them instead. Every request goes through ApiGet or ApiPost. These get an HTTP
 * client for the given settings, turn 401 and 403 into AuthenticationException, and deserialize
 * the body with string-enum and ISO-date converters. GetState groups each repository's builds by
 * branch, and QueueNewBuild reuses GetState to find the build to restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Web.Common;
using Web.Models;
using Web.Services.Builds;
using Web.Services.Travis.Entities;
using Web.Utils;
// ReSharper disable MethodSupportsCancellation
// ReSharper disable AccessToModifiedClosure

namespace Web.Services.Travis
{
    public class TravisAdapter : ServerAdapterBase<TravisConnectionSettings>
    {
        private readonly IConfigurationManager configurationManager;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly JsonSerializerSettings jsonSettings;
        private readonly InstanceLogger Log;
        /// <summary>
        /// Built once in the constructor; its configurator sets headers and the base address from
        /// whichever settings a request passes.
        /// </summary>
        private CachedHttpClient<TravisConnectionSettings> cachedHttpClient;
        private TravisConnectionSettings connectionSettings;
        /// <summary>
        /// Derived from LoginName. It stays null when no login name is set, which also turns off
        /// user detection in the metadata.
        /// </summary>
        private User currentUser;

        public TravisAdapter(
            IConfigurationManager configurationManager,
            string loggingInstanceId, 
            IHttpClientFactory httpClientFactory)
        {
            this.configurationManager = configurationManager;
            this.httpClientFactory = httpClientFactory;
            this.Log = new InstanceLogger(GetType());
            Log.InstanceId = loggingInstanceId;
            jsonSettings = new JsonSerializerSettings();
            jsonSettings.Converters.Add(new StringEnumConverter());
            jsonSettings.Converters.Add(new IsoDateTimeConverter());
            ConfigureHttpClient();
        }

        public override async Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken)
        {
            // Fetches only the first 100 repositories the login is a member of.
            var repos = await ApiGet<ReposResponseDto>("repos?member=" + connectionSettings.LoginName + "&limit=100");

            // Slugs have the form account/repo, so repositories are grouped into one space per
            // account. Example: slugs a/x and a/y become space a with definitions x and y.
            var reposGroupedByAccountName = repos.Repos.ToLookup(r => SplitRepoName(r.Slug).AccountName);

            List<SpaceMetadata> spaces = new();

            foreach (var group in reposGroupedByAccountName)
            {
                List<BuildDefinitionMetadata> buildDefinitions = new();
                foreach (var repo in @group)
                {
                    FullRepoName fullRepoName = SplitRepoName(repo.Slug);
                    // The definition id is the repo name without its account, so GetState rebuilds
                    // the full repo path from the space id plus the definition id.
                    var buildDefinition = new BuildDefinitionMetadata(
                        id: fullRepoName.LocalRepoName,
                        name: fullRepoName.LocalRepoName,
                        webUrl: WebUiAddressBase + repo.Slug,
                        category: repo.Slug
                    );
                    buildDefinitions.Add(buildDefinition);
                }

                var space = new SpaceMetadata(
                    group.Key, // Id
                    group.Key, // Name
                    null,
                    null,
                    buildDefinitions
                    );
                spaces.Add(space);
            }

            return new ServerMetadata(
                serverType: ServerType,
                id: ServerId,
                name: "Travis CI",
                null,
                currentUser: currentUser,
                spaces: spaces,
                canDetectUsers: currentUser != null,
                serverVersion: null
            );
        }

        /// <summary>
        /// Sends a request with the candidate settings, not the stored ones. A bad token or server
        /// type surfaces as AuthenticationException or HttpRequestException from
        /// EnsureResponseSuccess.
        /// </summary>
        public override async Task VerifyConnectionSettings(TravisConnectionSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            await ApiGet<AccountsResponseDto>("accounts", settings);
        }

        /// <summary>
        /// Replaces the settings used by all later calls; the token is not checked here.
        /// </summary>
        public override void SetConnectionSettings(TravisConnectionSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            connectionSettings = settings;

            if (settings.LoginName != null)
            {
                currentUser = new User(settings.LoginName, settings.LoginName);
                Log.Debug("Configuring adapter for Travis {0} for user '{1}'", settings.ServerType,
                    settings.LoginName);
            }
            else
            {
                Log.Debug("LoginName not set, cannot detect current user");
            }

        }

        /// <summary>
        /// Returns the user built from the login name without calling the server.
        /// </summary>
        public override async Task<User> GetCurrentUser()
        {
            return currentUser;
        }


        public override async Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken)
        {
            List<SpaceState> spaces = new List<SpaceState>();

            foreach (var spaceStateRequest in stateRequest.Spaces)
            {
                List<BuildDefinitionState> buildDefinitions = new List<BuildDefinitionState>();

                if (spaceStateRequest.BuildDefinitions is not null)
                {
                    foreach (var buildDefinitionRequest in spaceStateRequest.BuildDefinitions)
                    {
                        try
                        {
                            // The path repos/{space}/{definition}/builds is the original slug; the
                            // response carries the builds plus the commits they reference.
                            var buildsResponse = await ApiGet<BuildsResponseDto>("repos/" + spaceStateRequest.Id + "/" + buildDefinitionRequest.Id + "/builds");
                            // ToDictionary throws on duplicate commit ids, and the catch below
                            // logs and rethrows that.
                            var commitsById = buildsResponse.Commits.ToDictionary(c => c.Id);
                            // The lookup keeps branches in the order they first appear in the
                            // response; QueueNewBuild relies on that order.
                            var buildsGroupedByBranch = buildsResponse.Builds.ToLookup(b => GetBranchName(b, commitsById));

                            var branches = new List<BuildBranchState>();
                            foreach (var branchGroup in buildsGroupedByBranch)
                            {
                                var buildsOnBranch = new List<BuildState>();
                                // Builds are sorted by ascending id, so the last entry on each
                                // branch is the newest.
                                foreach (var build in branchGroup.OrderBy(b => b.Id))
                                {
                                    var webui = WebUiAddressBase + spaceStateRequest.Id + "/" + buildDefinitionRequest.Id + "/builds/" + build.Id;
                                    var commit = commitsById.GetOrDefault(build.CommitId);
                                    var triggeredBy = GetTriggeredBy(commit);
                                    var buildState = new BuildState(
                                        id: build.Id.ToString(),
                                        status: build.Status,
                                        startTime: build.StartedAt,
                                        finishTime: build.FinishedAt,
                                        triggeredByUser: triggeredBy,
                                        isPrivateBuild: false,
                                        webUrl: webui
                                    );
                                    buildsOnBranch.Add(buildState);
                                }
                                branches.Add(new BuildBranchState(branchGroup.Key, buildsOnBranch));
                            }

                            // A repository with no builds still gets one empty default branch, so
                            // its definition still appears in the state.
                            if (!branches.Any())
                            {
                                branches.Add(new BuildBranchState(BuildBranchState.DefaultBranchId, Array.Empty<BuildState>()));
                            }

                            var buildDefinitionState = new BuildDefinitionState(buildDefinitionRequest.Id, branches);
                            buildDefinitions.Add(buildDefinitionState);
                        }
                        catch (Exception e)
                        {
                            // Logs which repo failed and rethrows, so one failing repository fails
                            // the whole GetState call.
                            Log.Warn(e, "Cannot get repo status for " + spaceStateRequest.Id + "/" + buildDefinitionRequest.Id);
                            throw;
                        }
                    }
                }

                var spaceState = new SpaceState(
                    id: spaceStateRequest.Id, 
                    buildDefinitions: buildDefinitions
                );

                spaces.Add(spaceState);
            }

            return new ServerState(ServerId, ServerType, spaces);
        }

        private static User GetTriggeredBy(CommitDto commit)
        {
            // A build whose commit is missing from the response has no triggering user.
            if (commit == null) return null;

            User triggeredBy = null;
            // With no committer name the result is null, even when an author name exists.
            if (commit.CommitterName != null)
            {
                if (commit.CommitterEmail == "noreply@github.com")
                {
                    // This is a pull-request commit managed by github, so we don't want to show "GitHub noreply" item, but get the Author instead
                    triggeredBy = new User(commit.AuthorName, commit.AuthorName);
                }
                else
                {
                    triggeredBy = new User(commit.CommitterName, commit.CommitterName);
                }
            }

            return triggeredBy;
        }

        private string GetBranchName(BuildDto build, Dictionary<int, CommitDto> commitsById)
        {
            // CommitId 0 means the build has no commit, so it goes on the default branch.
            if (build.CommitId == 0) return BuildBranchState.DefaultBranchId;

            // Indexing throws if the commit is absent from the response. Example: normalized
            // branch N with pull request 42 becomes "N PR#42", so each pull request forms its own
            // branch group.
            var commit = commitsById[build.CommitId];
            string branchName = BranchNameNormalizer.GetNormalizedBranchName(commit.Branch);
            if (commit.PullRequestNumber.HasValue)
            {
                branchName += " PR#" + commit.PullRequestNumber.Value;
            }

            return branchName;
        }

        /// <summary>
        /// Restarts the newest build of the first branch group returned for the definition. With no
        /// builds, only the empty default branch exists and Last throws InvalidOperationException.
        /// </summary>
        public override async Task QueueNewBuild(string spaceName, string buildDefinitionId, string? branchName = null)
        {
            var request = StateUtils.GetSingleBuildDefintionRequest(ServerId, spaceName, buildDefinitionId);
            ServerState state = await GetState(request, CancellationToken.None);
            SpaceState spaceState = state.Spaces.Single();
            BuildDefinitionState buildDefinition = spaceState.BuildDefinitions.Single();

            BuildBranchState lastBranchState = buildDefinition.Branches.First();
            BuildState lastBuildOnBranch = lastBranchState.Builds.Last();
            // Posts an empty JSON body to builds/{id}/restart using the stored settings.
            await ApiPost<EmptyDto>("builds/" + lastBuildOnBranch.Id + "/restart", new EmptyDto(), connectionSettings, false);
        }

        /// <summary>
        /// Exchanges a GitHub token for a Travis access token. The temporary settings carry no
        /// Travis token, so no Authorization header is sent, and the request uses a fixed product
        /// user agent.
        /// </summary>
        public async Task<string> GetTravisAuthenticationToken(TravisServerType serverType, string githubToken)
        {
            var settings = new TravisConnectionSettings
            {
                ServerType = serverType
            };

            var authenticationResponse = await ApiPost<AuthenticationResponseDto>("auth/github", new AuthenticationRequestDto() { GithubToken = githubToken }, settings, fakeUserAgent: true);

            return authenticationResponse.AccessToken;
        }

        /// <summary>
        /// Base for links to the Travis web UI of the stored server type; slugs and build ids are
        /// appended to it. An unknown server type throws.
        /// </summary>
        public string WebUiAddressBase
        {
            get
            {
                switch (connectionSettings.ServerType)
                {
                    case TravisServerType.OpenSource:
                        return "https://travis-ci.org/";
                    case TravisServerType.Pro:
                        return "https://travis-ci.com/";
                    default:
                        throw new ArgumentException("Unknown server type");
                }
            }
        }

        public override string DisplayName => "Travis";

        /// <summary>
        /// Reports a null URL and plan, instead of throwing, when no settings have been set yet.
        /// </summary>
        public override async Task<ServerConnectionInfo> GetServerConnectionInfo()
        {
            return new ServerConnectionInfo
            {
                ServerType = ServerType,
                Url = connectionSettings is not null ? GetApiAddress(connectionSettings) : null,
                Plan = connectionSettings?.ServerType.ToString(),
                AuthenticationType = CredentialsType.OAuth.ToString()
            };
        }

        private static FullRepoName SplitRepoName(string repoName)
        {
            // Expects account/repo. Fewer than two parts throw IndexOutOfRangeException, and any
            // part after the second is dropped.
            var parts = repoName.Split('/');
            return new FullRepoName
            {
                AccountName = parts[0],
                LocalRepoName = parts[1]
            };
        }


        private string GetApiAddress(TravisConnectionSettings connectionSettings)
        {
            switch (connectionSettings.ServerType)
            {
                case TravisServerType.OpenSource:
                    return HostSettings.TravisOrgApiUrl;
                case TravisServerType.Pro:
                    return HostSettings.TravisComApiUrl;
                default:
                    throw new ArgumentException("Unknown server type");
            }
        }

        private Task<T> ApiGet<T>(string uri)
        {
            return ApiGet<T>(uri,  connectionSettings);
        }

        private async Task<T> ApiPost<T>(string uri, Object body, TravisConnectionSettings settings, bool fakeUserAgent)
        {
            var httpClient = cachedHttpClient.GetHttpClient(settings);
            
            // Replaces the client's default user agent with a fixed product token before posting.
            if (fakeUserAgent)
            {
                httpClient.DefaultRequestHeaders.UserAgent.Clear();
                httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("MyClient", "1.0.0"));
            }

            var json = JsonConvert.SerializeObject(body, jsonSettings);
            var response = await httpClient.PostAsync(uri, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
            EnsureResponseSuccess(response);
            return await GetJson<T>(response.Content);
        }

        private async Task<T> ApiGet<T>(string uri, TravisConnectionSettings settings)
        {
            var httpClient = cachedHttpClient.GetHttpClient(settings);
            var response = await httpClient.GetAsync(uri);
            EnsureResponseSuccess(response);
            return await GetJson<T>(response.Content);
        }

        /// <summary>
        /// 401 and 403 become AuthenticationException; any other non-success status throws
        /// HttpRequestException through EnsureSuccessStatusCode.
        /// </summary>
        private static void EnsureResponseSuccess(HttpResponseMessage response)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || // 401
                response.StatusCode == System.Net.HttpStatusCode.Forbidden)  // 403
            {
                throw new AuthenticationException("Authentication failed. Error code: " + response.StatusCode);
            }
            else // Ensure response is a success status code
            {
                response.EnsureSuccessStatusCode();
            }
        }

        private void ConfigureHttpClient()
        {
            cachedHttpClient = httpClientFactory.CreateCachedHttpClient<TravisConnectionSettings>(
                configurator: (httpMessageHandler, httpClient, settings) =>
                {
                    if (settings == null) throw new ArgumentNullException(nameof(settings));
                    httpMessageHandler.PreAuthenticate = true;
                    httpMessageHandler.AllowAutoRedirect = true;

                    // The Accept header selects version 2 of the Travis API. The token header is
                    // added only when a Travis token is present, and BaseAddress lets the relative
                    // paths in ApiGet and ApiPost resolve.
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.travis-ci.2+json"));
                    if (settings.TravisToken != null)
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", settings.TravisToken.Token.GetValue());
                    }

                    httpClient.BaseAddress = new Uri(GetApiAddress(settings));
                }
            );
        }

        private async Task<T> GetJson<T>(HttpContent httpContent)
        {
            var responseContent = await httpContent.ReadAsStringAsync();
            // Uses the same converters as request bodies, so enums are read as strings and dates
            // as ISO text.
            return JsonConvert.DeserializeObject<T>(responseContent, jsonSettings);
        }
    
        private static string ServerType => "travis";

        /// <summary>
        /// Any server type other than OpenSource maps to pro, while the address lookups throw for
        /// unknown types.
        /// </summary>
        private string ServerId => connectionSettings.ServerType == TravisServerType.OpenSource ? "os" : "pro";

        private class FullRepoName
        {
            public string? AccountName { get; set; }
            public string? LocalRepoName { get; set; }
        }
    }
}
