/*
 * Talks to a build server's REST API, sending either authenticated or guest requests, and turns
 * projects, build configurations and recent builds into metadata and state. SetConnectionSettings
 * has to run before any call that reads connectionSettings; it clears the cached instance id,
 * version, user and builds so they are fetched again. Server info and the current user load lazily
 * on first need. GetState refreshes cachedBuilds incrementally and then groups builds by
 * configuration and branch. Every request gets its client from cachedHttpClient, whose callback
 * builds the base address and credentials from the settings passed in.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Web.Common;
using Web.Models;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using JetBrains.Annotations;
using Web.Services.Builds;
using Web.Services.TeamCity.Entities;
using Web.Utils;

namespace Web.Services.TeamCity
{
    public class TeamCityAdapter : ServerAdapterBase<TeamCityConnectionSettings>
    {
        private readonly TeamCityAdapterSettings adapterSettings;
        private readonly IConfigurationManager configurationManager;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly JsonSerializerSettings jsonSettings;
        private readonly InstanceLogger Log;

        /// <summary>
        /// Recent builds ordered by Id, newest first, holding at most MaxTrackedBuilds. The list is
        /// replaced as a whole on each refresh and stays null until the first refresh after new
        /// settings.
        /// </summary>
        private ImmutableList<BuildDto> cachedBuilds;
        /// <summary>
        /// Created once in the constructor. Each request asks it for a client for the given
        /// settings, set up by the callback in ConfigureHttpClient.
        /// </summary>
        private CachedHttpClient<TeamCityConnectionSettings> cachedHttpClient;
        private HttpClient configuredHttpClient;
        private HttpClientHandler configuredHttpClientHandler;

        /// <summary>
        /// Null until SetConnectionSettings runs; metadata, state and queue calls need it set.
        /// </summary>
        private TeamCityConnectionSettings connectionSettings;
        private User currentUser;
        /// <summary>
        /// Null means server info has not yet been loaded for the current settings.
        /// </summary>
        private string instanceId;
        private Version teamCityVersion;
        /// <summary>
        /// Becomes false when the server or the configured API version has a major version below
        /// 10. It decides whether the builds query asks for failedToStart builds.
        /// </summary>
        private bool isV10OrNewer = true;

        public TeamCityAdapter(IConfigurationManager configurationManager, string loggingInstanceId, IHttpClientFactory httpClientFactory)
        {
            this.configurationManager = configurationManager;
            this.httpClientFactory = httpClientFactory;
            Log = new InstanceLogger(GetType()) { InstanceId = loggingInstanceId };
            jsonSettings = new JsonSerializerSettings();
            // The same settings are used to read and to write JSON, so enums travel as strings and
            // dates use the server's compact format.
            jsonSettings.Converters.Add(new StringEnumConverter());
            jsonSettings.Converters.Add(new TeamCityDateTimeConvertor());

            adapterSettings = configurationManager.GetOrCreateSettings<TeamCityAdapterSettings>(TeamCityAdapterSettings.Key);
            ConfigureHttpClient();
        }

        /// <summary>
        /// Checks the given settings by requesting server info with them, without storing them. A
        /// 401 or 403 raises AuthenticationException, and any other error code raises
        /// HttpRequestException.
        /// </summary>
        public override async Task VerifyConnectionSettings(TeamCityConnectionSettings settings)
        {
            await ApiGet<Server>("server", settings);
        }

        public override void SetConnectionSettings(TeamCityConnectionSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            // The cached instance id, version and user belong to the earlier settings, so they are
            // reset and loaded again from the server these settings name.
            connectionSettings = settings;
            instanceId = null;
            teamCityVersion = null;
            currentUser = null;
            // Reset to true so that the next server info load decides it again.
            isV10OrNewer = true;
            
            configuredHttpClient = null;
            
            // Dropping the cache makes the next GetState download a full window instead of only
            // newer builds.
            cachedBuilds = null;
            Log.Debug("Configuring adapter for '{0}'. Authenticated: '{1}'. Api version: '{2}'",
                settings.ServerUrl,
                settings.Credentials != null,
                settings.ApiVersion);
        }

        /// <summary>
        /// Loads the user and server info, then all projects and build configurations, and returns
        /// one space per non-root project with that project's configurations as build definitions.
        /// </summary>
        public override async Task<ServerMetadata> GetMetadata(System.Threading.CancellationToken cancellationToken)
        {
            await EnsureCurrenUserLoaded();
            await EnsureServerInfoIsLoaded();

            // ToDictionary throws if two projects share an Id. The dictionary also serves the
            // parent walk below.
            var projects = (await ApiGet<ProjectsResponse>("projects")).Projects.ToDictionary(p => p.Id, p => p);
            // A project with no configurations gets an empty group from the lookup rather than an
            // error.
            var buildConfigs = (await ApiGet<BuildConfigsResponse>("buildTypes")).BuildConfigs.ToLookup(c => c.ProjectId);

            var spaces = new List<SpaceMetadata>();

            foreach (var project in projects)
            {
                //Skip the root
                if (project.Value.ParentProjectId == null)
                    continue;
                
                var projectFullName = "";
                var prjIter = project.Value;
                // Walks up the parents until the top-level _Root and puts each ancestor's name in
                // front. For C under B under A under _Root the name becomes A :: B :: C. A parent
                // id missing from the dictionary throws KeyNotFoundException.
                while (prjIter.ParentProjectId != null && prjIter.ParentProjectId != "_Root")
                {
                    prjIter = projects[prjIter.ParentProjectId];
                    projectFullName = prjIter.Name + " :: " + projectFullName;
                }

                var definitions = buildConfigs[project.Value.Id].Select(ConvertBuildConfig).ToList();
                var spaceMetadata = new SpaceMetadata(project.Value.Id, projectFullName + project.Value.Name, project.Value.WebUrl, buildDefinitions: definitions);
                spaces.Add(spaceMetadata);
            }

            // Throws UriFormatException when ServerUrl is not a valid absolute URI.
            var serverHostname = new Uri(connectionSettings.ServerUrl).Host;
            // teamCityVersion was set by EnsureServerInfoIsLoaded above. The authenticated flag is
            // true only when the current user actually loaded.
            return new ServerMetadata("teamcity",
                instanceId,
                serverHostname,
                connectionSettings.ServerUrl,
                currentUser,
                spaces,
                currentUser != null,
                teamCityVersion.ToString(2));

        }

        /// <summary>
        /// Refreshes the build cache, then reports each requested definition's builds, up to five
        /// per branch, with the oldest first.
        /// </summary>
        public override async Task<ServerState> GetState(ServerStateRequest stateRequest, System.Threading.CancellationToken cancellationToken)
        {
            await UpdateCachedBuilds();

            var states = new List<SpaceState>();

            var buildByConfig = cachedBuilds.ToLookup(b => b.BuildTypeId);

            foreach (var spaceRequest in stateRequest.Spaces)
            {
                // A space that names no definitions gets a null definition list, not an empty one.
                List<BuildDefinitionState> definitionStates = null;

                if (spaceRequest.BuildDefinitions != null)
                {
                    definitionStates = new List<BuildDefinitionState>();

                    foreach (var definitionRequest in spaceRequest.BuildDefinitions)
                    {
                        // A build whose normalized branch name is null is grouped under the
                        // default branch id.
                        var buildsByBranch = buildByConfig[definitionRequest.Id].ToLookup(b => BranchNameNormalizer.GetNormalizedBranchName(b.BranchName) ?? BuildBranchState.DefaultBranchId);

                        var branchStates = new List<BuildBranchState>();

                        foreach (var branches in buildsByBranch)
                        {
                            // A higher Id counts as newer: the five highest Ids are kept and then
                            // reversed into ascending order. Ids 7, 9, 3, 12, 8, 10 give 7, 8, 9,
                            // 10, 12.
                            var buildsStates = branches.OrderByDescending(b => b.Id).Take(5).Reverse().Select(ConvertBuild);
                            var branchState = new BuildBranchState(branches.Key, buildsStates);
                            branchStates.Add(branchState);
                        }

                        if (branchStates.Any())
                        {
                            definitionStates.Add(new BuildDefinitionState(definitionRequest.Id, branchStates));
                        }
                        else
                        {
                            // A definition with no cached builds still appears, as a default
                            // branch that has no builds.
                            definitionStates.Add(new BuildDefinitionState(definitionRequest.Id, new BuildBranchState(BuildBranchState.DefaultBranchId, Array.Empty<BuildState>())));
                        }
                    }

                }

                var space = new SpaceState(spaceRequest.Id, definitionStates);
                states.Add(space);
            }

            return new ServerState(stateRequest.Id, "teamcity", states);
        }

        /// <summary>
        /// Returns null when there are no credentials or the load failed. Because currentUser stays
        /// null after a failure, the next call tries again.
        /// </summary>
        public override async Task<User> GetCurrentUser()
        {
            await EnsureCurrenUserLoaded();
            return currentUser;
        }

        /// <summary>
        /// Posts a request naming only the configuration id to the queue endpoint, using the
        /// current settings. The reply is parsed as an empty DTO.
        /// </summary>
        public override async Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null)
        {
            var request = new BuildStartRequest
            {
                BuildConfig = new BuildConfig
                {
                    Id = buildDefinitionId
                }
            };

            await ApiPost<EmptyDto>("buildQueue", request, connectionSettings);
        }

        /// <summary>
        /// Reports what is already known without contacting the server. Each field is null until
        /// the settings or the server info are loaded.
        /// </summary>
        public override async Task<ServerConnectionInfo> GetServerConnectionInfo()
        {
            return new ServerConnectionInfo
            {
                ServerType = "teamcity", 
                ServerVersion = teamCityVersion?.ToString(2), AuthenticationType = connectionSettings?.Credentials?.Type.ToString(),
                Url = connectionSettings?.ServerUrl
            };
        }

        /// <summary>
        /// Returns the host of the server URL when settings are set and the URL is absolute, and a
        /// fixed name otherwise.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                if (connectionSettings != null && Uri.TryCreate(connectionSettings.ServerUrl, UriKind.Absolute, out Uri uri))
                {
                    return uri.Host;
                }
                return "TeamCity";
            }
        }

        /// <summary>
        /// Merges newly fetched builds into the cache. Only builds after a chosen build are
        /// requested, so that running builds are fetched again until they finish.
        /// </summary>
        private async Task UpdateCachedBuilds()
        {
            // This has to run first because isV10OrNewer shapes the query below.
            await EnsureServerInfoIsLoaded();

            BuildDto buildToDownloadSince = null;

            if (cachedBuilds != null)
            {
                // The cache is newest first, so the last running index is the oldest running
                // build. With no running build the query starts after the newest cached build.
                // Otherwise it starts after the build just older than the oldest running one: for
                // cached Ids 50, 49, 48, 47 with 48 running, it starts after 47. If the oldest
                // running build is the last one cached, there is no since filter and a full window
                // is fetched.
                var lastUnfinishedIndex = cachedBuilds.FindLastIndex(b => GetBuildStatus(b) == BuildStatus.Running);
                if (lastUnfinishedIndex == -1)
                {
                    buildToDownloadSince = cachedBuilds.FirstOrDefault();
                }
                else if (lastUnfinishedIndex < cachedBuilds.Count - 1)
                {
                    buildToDownloadSince = cachedBuilds[lastUnfinishedIndex + 1];
                }
            }

            string sinceFilter = buildToDownloadSince != null ? $",sinceBuild:(id:{buildToDownloadSince.Id})" : "";
                    
            // Asks for up to MaxTrackedBuilds builds, including running and canceled ones, on any
            // branch, with a fields list that limits what each build returns.
            var url = $"builds?locator=count:{adapterSettings.MaxTrackedBuilds},running:any,canceled:any" + ",branch:default:any" +
                              (isV10OrNewer ? ",failedToStart:any" : "") + // Convertor does not support strings of this enum
                              sinceFilter +
                              "&fields=build(id,triggered(user),startDate,finishDate,status,state,buildTypeId,number,branchName,lastChanges(change(username,user)),webUrl)";
            

            var buildsResponse = await ApiGet<BuildsResponse>(url);

            // Merges by Id, so a refetched build replaces its cached copy and a build that has
            // finished since the last poll gets its final state.
            var currentMap = cachedBuilds?.ToDictionary(b => b.Id, b => b) ?? new Dictionary<long, BuildDto>();

            if (buildsResponse?.Builds != null)
            {
                foreach (var build in buildsResponse.Builds)
                {
                    currentMap[build.Id] = build;
                }
            }

            // Keeps the MaxTrackedBuilds highest Ids, newest first, which is the order the
            // since-build choice above depends on.
            this.cachedBuilds = currentMap.Values.OrderByDescending(b => b.Id).Take(adapterSettings.MaxTrackedBuilds).ToImmutableList();
        }

        private BuildDefinitionMetadata ConvertBuildConfig(BuildConfig buildConfig)
        {
            return new BuildDefinitionMetadata(buildConfig.Id, buildConfig.Name, buildConfig.WebUrl, buildConfig.ProjectName);
        }

        /// <summary>
        /// Uses the linked user account when it has an Id, taking Name and falling back to
        /// Username. Otherwise it uses the change's plain UserName, and returns null when there is
        /// neither.
        /// </summary>
        private User GetUserFromChange(ChangeDto changeDto)
        {
            if (changeDto.User?.Id != null)
            {
                return new User(changeDto.User.Username, changeDto.User.Name ?? changeDto.User.Username);
            }
            if (changeDto.UserName != null)
            {
                return new User(changeDto.UserName, changeDto.UserName);
            }

            return null;
        }

        /// <summary>
        /// The author comes from the trigger's user only when that user has a non-empty Username.
        /// Committers come from the last changes, skipping changes without a user, and the list is
        /// empty rather than null.
        /// </summary>
        private BuildState ConvertBuild(BuildDto build)
        {
            User author = null;
            if (!string.IsNullOrEmpty(build.Triggered?.User?.Username))
            {
                author = new User(build.Triggered.User.Username, build.Triggered.User.Name ?? build.Triggered.User.Username);
            }

            IEnumerable<User> committers = null;
            if (build.LastChanges?.Changes is List<ChangeDto> l)        // Null propagation did not hanled lists well - https://github.com/dotnet/roslyn/issues/10267
            {
                committers = l.Select(GetUserFromChange).Where(u => u != null).ToList();
            }
            committers ??= Enumerable.Empty<User>();

            // The numeric Id becomes the string build id, and every build is reported as not
            // private.
            return new BuildState(
                build.Id.ToString(),
                GetBuildStatus(build),
                build.QueuedDate,
                build.StartDate,
                build.FinishDate,
                author,
                isPrivateBuild: false,
                webUrl: build.WebUrl,
                contributors: committers);
        }

        /// <summary>
        /// A running state wins over everything else. A finished build maps SUCCESS to succeeded,
        /// FAILURE to failed and UNKNOWN to canceled. Any other state, or an unlisted status, stays
        /// None.
        /// </summary>
        private static BuildStatus GetBuildStatus(BuildDto build)
        {
            var status = BuildStatus.None;

            if (build.State == "running")
            {
                status = BuildStatus.Running;
            }
            else if (build.State == "finished")
            {
                if (build.Status == "SUCCESS")
                {
                    status = BuildStatus.Succeeded;
                }
                else if (build.Status == "FAILURE")
                {
                    status = BuildStatus.Failed;
                }
                else if (build.Status == "UNKNOWN")
                {
                    status = BuildStatus.Canceled;
                }
            }

            return status;
        }

        /// <summary>
        /// Loads only when credentials exist and no user is cached, so with guest access
        /// currentUser stays null.
        /// </summary>
        private async Task EnsureCurrenUserLoaded()
        {

            if (currentUser == null)
            {
                if (connectionSettings?.Credentials != null)
                {
                    await LoadUserInfo();
                }
            }
        }

        private async Task EnsureServerInfoIsLoaded()
        {
            // Runs once per connection settings, since instanceId is set on the first success.
            if (instanceId == null)
            {
                // If this request throws, instanceId stays null and the next call tries again.
                var serverInfo = await ApiGet<Server>("server");
                instanceId = serverInfo.InternalId;
                // Only major and minor are kept, which matches the two-part ToString(2) used in
                // reports.
                teamCityVersion = new Version(serverInfo.VersionMajor, serverInfo.VersionMinor);
                if (teamCityVersion.Major < 10)
                {
                    isV10OrNewer = false;
                }

                Version connectionApiVersion = null;
                // An explicit API version below 10 also turns off the newer query option, even on
                // a newer server. A value that cannot be parsed is ignored.
                if (!string.IsNullOrEmpty(connectionSettings.ApiVersion) &&
                    Version.TryParse(connectionSettings.ApiVersion, out connectionApiVersion) && connectionApiVersion != null && connectionApiVersion.Major < 10)
                {
                    isV10OrNewer = false;
                }

                Log.Debug("TeamCity version: {0}. Instance Id: {1}", teamCityVersion.ToString(2), instanceId);
            }

        }

        /// <summary>
        /// Looks up the credentials' user name. Any failure is logged and swallowed, which leaves
        /// currentUser null.
        /// </summary>
        private async Task LoadUserInfo()
        {
            try
            {
                var user = await ApiGet<UserDto>("users/" + connectionSettings.Credentials.UserName);
                currentUser = new User(user.Username, user.Name ?? user.Username);
            }
            catch (Exception e)
            {
                Log.Warn(e, "cannot load current user");
            }
        }

        /// <summary>
        /// Shorthand that passes the settings stored by SetConnectionSettings.
        /// </summary>
        private Task<T> ApiGet<T>(string uri)
        {
            return ApiGet<T>(uri, connectionSettings);
        }

        /// <summary>
        /// Serializes the body with the shared converters, posts it as UTF-8 JSON, checks the
        /// status and parses the reply as T.
        /// </summary>
        private async Task<T> ApiPost<T>(string uri, object body, TeamCityConnectionSettings settings)
        {
            var httpClient = cachedHttpClient.GetHttpClient(settings);
            var json = JsonConvert.SerializeObject(body, jsonSettings);
            var response = await httpClient.PostAsync(uri, new StringContent(json, Encoding.UTF8, "application/json"));
            EnsureResponseSuccess(response);
            return await GetJson<T>(response.Content);
        }

        /// <summary>
        /// The uri is resolved against a base address ending in app/rest/, so a leading slash would
        /// drop that path.
        /// </summary>
        private async Task<T> ApiGet<T>(string uri, TeamCityConnectionSettings settings)
        {
            var httpClient = cachedHttpClient.GetHttpClient(settings);
            var response = await httpClient.GetAsync(uri);
            EnsureResponseSuccess(response);
            return await GetJson<T>(response.Content);
        }

        /// <summary>
        /// A 401 or 403 raises AuthenticationException. Any other non-success code raises
        /// HttpRequestException through EnsureSuccessStatusCode.
        /// </summary>
        private static void EnsureResponseSuccess(HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new AuthenticationException("Authentication failed. Error code: " + response.StatusCode);
            }
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Registers the callback that sets up the handler and client for given settings. It builds
        /// the base address as the server URL, then an auth segment, then app/rest/, then an
        /// optional API version.
        /// </summary>
        private void ConfigureHttpClient()
        {
            cachedHttpClient = httpClientFactory.CreateCachedHttpClient<TeamCityConnectionSettings>(
                (httpMessageHandler, httpClient, settings) =>
                {
                    if (settings == null)
                        throw new ArgumentNullException(nameof(settings));

                    httpMessageHandler.PreAuthenticate = true;
                    // Redirects are not followed, so a 3xx reply reaches EnsureSuccessStatusCode
                    // and throws.
                    httpMessageHandler.AllowAutoRedirect = false;

                    // All API requests are json
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    
                    // For a URL without a trailing slash, with credentials and API version 10.0,
                    // the result is the URL followed by /httpAuth/app/rest/10.0/.
                    var baseAddress = settings.ServerUrl.EndsWith("/") ? settings.ServerUrl : settings.ServerUrl + "/";
                    
                    if (settings.Credentials != null)
                    {
                        httpMessageHandler.Credentials = new NetworkCredential(
                            settings.Credentials.UserName,
                            settings.Credentials.Password.GetValue());

                        // Needed for some api calls that need force-authentication
                        // (TC is using different authentication mechanisms but there is no clear description of which calls use which one)
                        var authorizationHeader = Encoding.ASCII.GetBytes(
                            $"{settings.Credentials.UserName}:{settings.Credentials.Password.GetValue()}");
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authorizationHeader));

                        baseAddress += "httpAuth/";
                    }
                    else
                    {
                        // Without credentials, requests go through the guest path with no
                        // authorization header.
                        baseAddress += "guestAuth/";
                    }

                    baseAddress += "app/rest/";

                    if (!string.IsNullOrEmpty(settings.ApiVersion))
                    {
                        baseAddress = baseAddress + settings.ApiVersion + "/";
                    }

                    httpClient.BaseAddress = new Uri(baseAddress);
                    httpClient.DefaultRequestHeaders.Add("Origin", httpClient.BaseAddress.ToString());

                });
        }

        /// <summary>
        /// Reads the whole body as a string and deserializes it with the shared converters.
        /// </summary>
        private async Task<T> GetJson<T>(HttpContent httpContent)
        {
            var json = await httpContent.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(json, jsonSettings);
        }

    }
}
