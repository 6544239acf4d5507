/*
 * Connects the build monitor to the AppVeyor REST API. It lists projects grouped by account as
 * spaces, turns each tracked project's recent build history into per-branch build states, and
 * queues new builds. Every request goes through a cached HttpClient for each settings object,
 * which sends a bearer token and asks for JSON; failed authentication surfaces as
 * AuthenticationException. SetConnectionSettings must run before any call that uses the stored
 * settings, while VerifyConnectionSettings tests the settings passed to it. The current user and
 * plan come from the session endpoint, are loaded lazily and are kept in fields that later calls
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Web.Models;
using Web.Services.Appveyor.Entities;
using Web.Services.Builds;
using Web.Utils;

namespace Web.Services.Appveyor
{
    public class AppVeyorAdapter : ServerAdapterBase<AppVeyorConnectionSettings>
    {
        private readonly AppVeyorAdapterSettings adapterSettings;
        private readonly IHttpClientFactory httpClientFactory;
        /// <summary>
        /// Used both to write requests and to read replies: enums travel as their names and dates
        /// in ISO 8601 form.
        /// </summary>
        private readonly JsonSerializerSettings jsonSettings;
        private readonly InstanceLogger Log;
        /// <summary>
        /// Plan id of the session's first account; null until the session loads, or when the
        /// session lists no accounts.
        /// </summary>
        private string appveyorPlan;
        /// <summary>
        /// Created once in the constructor; hands out an HttpClient configured for a given settings
        /// object.
        /// </summary>
        private CachedHttpClient<AppVeyorConnectionSettings> cachedHttpClient;
        private AppVeyorConnectionSettings connectionSettings;
        private User currentUser;
        /// <summary>
        /// Set only after a session load succeeds, so a failed load is tried again by the next call
        /// that needs it.
        /// </summary>
        private bool userAndPlanLoaded;

        public AppVeyorAdapter(IConfigurationManager configurationManager, string loggingInstanceId,
            IHttpClientFactory httpClientFactory)
        {
            this.httpClientFactory = httpClientFactory;
            Log = new InstanceLogger(GetType());
            Log.InstanceId = loggingInstanceId;
            jsonSettings = new JsonSerializerSettings();
            jsonSettings.Converters.Add(new StringEnumConverter());
            jsonSettings.Converters.Add(new IsoDateTimeConverter());
            adapterSettings = configurationManager.GetOrCreateSettings<AppVeyorAdapterSettings>(
                AppVeyorAdapterSettings.Key);

            // Runs last so the client cache exists before any API call can be made.
            ConfigureHttpClient();
        }

        public override async Task<ServerMetadata> GetMetadata(System.Threading.CancellationToken cancellationToken)
        {
            await EnsureUserAndPlanLoaded();
            var projects = await ApiGet<AppVeyorProject[]>("projects");
            // Groups projects by account name in order of first appearance; for example, projects
            // from accounts a, b, a give two spaces, a with two projects and b with one.
            var projectGroups = projects.ToLookup(p => p.AccountName);
            var spaces = new List<SpaceMetadata>();
            foreach (var projectGroup in projectGroups)
            {
                var buildDefinitions = projectGroup.Select(ConvertProjectMetadata).ToList();
                // The account name serves as both the id and the name of the space.
                var space = new SpaceMetadata(projectGroup.Key, projectGroup.Key, null, null, buildDefinitions,
                    null, null, null, false);
                spaces.Add(space);
            }

            var user = await GetCurrentUser();
            return new ServerMetadata("appveyor", "appveyor", "AppVeyor", null, user, spaces, user != null, null);
        }

        public override async Task<ServerState> GetState(ServerStateRequest stateRequest, System.Threading.CancellationToken cancellationToken)
        {
            await EnsureUserAndPlanLoaded();

            var spaces = new List<SpaceState>();
            foreach (var spaceStateRequest in stateRequest.Spaces)
            {
                var buildDefinitions = new List<BuildDefinitionState>();

                foreach (var buildDefinitionRequest in spaceStateRequest.BuildDefinitions)
                    try
                    {
                        // The space id is used as the account name and the build definition id as
                        // the project slug; recordsNumber caps the history at MaximumBuildsToTrack
                        // builds, 30 by default.
                        var historyResponse =
                            await ApiGet<ProjectHistoryResponseDto>(
                                $"projects/{spaceStateRequest.Id}/{buildDefinitionRequest.Id}/history" +
                                $"?recordsNumber={adapterSettings.MaximumBuildsToTrack}");

                        var buildDefinitionState =
                            ConvertProjectState(historyResponse.Project, historyResponse.Builds);
                        buildDefinitions.Add(buildDefinitionState);
                    }
                    catch (Exception e)
                    {
                        Log.Warn(e, "{0}: Cannot update builds for project {1}", spaceStateRequest.Id, buildDefinitionRequest.Id);
                        // Rethrows after logging which project failed, so one failing project
                        // fails the whole state request instead of being left out.
                        throw;
                    }

                var space = new SpaceState(spaceStateRequest.Id, buildDefinitions);
                spaces.Add(space);
            }
            return new ServerState("appveyor", "appveyor", spaces);
        }

        public override async Task VerifyConnectionSettings(AppVeyorConnectionSettings settings)
        {
            // Uses the given settings, not the stored ones, and discards the project list: the
            // call only has to succeed or throw.
            await ApiGet<AppVeyorProject[]>("projects", settings);
        }

        public override void SetConnectionSettings(AppVeyorConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            connectionSettings = settings;
            Log.Debug("Configuring adapter");
        }

        public override async Task<User> GetCurrentUser()
        {
            await EnsureUserAndPlanLoaded();
            return currentUser;
        }

        private async Task EnsureUserAndPlanLoaded()
        {
            if (userAndPlanLoaded == false)
            {
                await LoadUserAndPlanInfo();
            }
        }

        public override async Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null)
        {
            var postData = new AppVeyorBuildRequest
            {
                AccountName = spaceName,
                ProjectSlug = buildDefinitionId,
                // The placeholder branch of a project without builds names no branch.
                Branch = branchName == BuildBranchState.DefaultBranchId ? null : branchName
            };
            // Uses the stored settings; the reply is parsed but not used.
            await ApiPost<AppVeyorBuildRequest>("builds", postData, connectionSettings);
        }

        public override string DisplayName => "AppVeyor";

        public override async Task<ServerConnectionInfo> GetServerConnectionInfo()
        {
            // Reads only cached fields and makes no request, so Plan stays null until some other
            // call has loaded the session.
            return new ServerConnectionInfo
            {
                ServerType = "appveyor",
                AuthenticationType = connectionSettings?.Credentials?.Type.ToString(),
                Plan = appveyorPlan,
            };
        }

        private async Task LoadUserAndPlanInfo()
        {
            try
            {
                var session = await ApiGet<AppVeyorSession>("user/session");
                // A null session.User leaves currentUser null but still marks the load as done.
                if (session.User != null)
                {
                    currentUser = new User(session.User.UserId.ToString(), session.User.FullName);
                }

                this.appveyorPlan = session.Accounts?.FirstOrDefault()?.PlanId;

                userAndPlanLoaded = true;
            }
            catch (Exception exception)
            {
                Log.Warn(exception, "cannot load current user");
            }
        }

        private static BuildDefinitionMetadata ConvertProjectMetadata(AppVeyorProject projectDto)
        {
            // The slug identifies the project both in this link and as the build definition id.
            var projectUrl = "https://ci.appveyor.com/project/" + projectDto.AccountName + "/" + projectDto.Slug;
            return new BuildDefinitionMetadata(projectDto.Slug, projectDto.Name, projectUrl,
                projectDto.AccountName);
        }

        private BuildDefinitionState ConvertProjectState(AppVeyorProject projectDto, IEnumerable<AppVeyorBuild> builds)
        {
            // Groups builds by the label from GetBranchName, so pull request builds form branches
            // separate from their target branch.
            var buildsByBranch = builds.ToLookup(GetBranchName);
            var branches = new List<BuildBranchState>();

            foreach (var buildsForSingleBranch in buildsByBranch)
            {
                var buildStates = new List<BuildState>();
                // Ascending build number puts the oldest build of each branch first.
                foreach (var buildDto in buildsForSingleBranch.OrderBy(b => b.BuildNumber).ToList())
                {
                    var status = ConvertStatus(buildDto);
                    var buildUrl = "https://ci.appveyor.com/project/" +
                                   $"{projectDto.AccountName}/{projectDto.Slug}/build/{buildDto.Version}";
                    var user = GetUser(buildDto);
                    var buildState = new BuildState(buildDto.BuildId.ToString(), status, buildDto.Created,
                        buildDto.Started, buildDto.Finished, user,
                        isPrivateBuild: false, webUrl: buildUrl);
                    buildStates.Add(buildState);
                }

                branches.Add(new BuildBranchState(buildsForSingleBranch.Key, buildStates));
            }

            // A project with no builds still gets one placeholder branch with DefaultBranchId and
            // no builds; QueueNewBuild turns that id back into no branch.
            if (branches.Any() == false)
            {
                branches.Add(new BuildBranchState(BuildBranchState.DefaultBranchId, Array.Empty<BuildState>()));
            }

            return new BuildDefinitionState(projectDto.Slug, branches);
        }

        private static User GetUser(AppVeyorBuild buildDto)
        {
            // Returns null when the committer user name is null or empty, even if author fields
            // are set. When the committer name is exactly GitHub, the author's user name and name
            // are used; otherwise the committer's are used.
            User user = null;
            if (string.IsNullOrEmpty(buildDto.CommitterUsername) == false)
            {
                if (buildDto.CommitterName == "GitHub")
                {
                    user = new User(buildDto.AuthorUsername, buildDto.AuthorName);
                }
                else
                {
                    user = new User(buildDto.CommitterUsername, buildDto.CommitterName);
                }
            }

            return user;
        }

        private static string GetBranchName(AppVeyorBuild build)
        {
            // For example, a build whose normalized branch is N and whose pull request id is 17
            // gets the label "N PR#17"; without a pull request the label is just N.
            var branch = BranchNameNormalizer.GetNormalizedBranchName(build.Branch);
            if (build.PullRequestId.HasValue)
            {
                branch += " PR#" + build.PullRequestId.Value;
            }

            return branch;
        }

        private BuildStatus ConvertStatus(AppVeyorBuild buildDto)
        {
            // Matching is exact and case-sensitive: "success" gives Succeeded, while "Success" or
            // any value not listed here is logged and gives None.
            if (buildDto.Status == "queued")
            {
                return BuildStatus.Queued;
            }

            if (buildDto.Status == "running")
            {
                return BuildStatus.Running;
            }

            if (buildDto.Status == "success")
            {
                return BuildStatus.Succeeded;
            }

            if (buildDto.Status == "failed")
            {
                return BuildStatus.Failed;
            }

            if (buildDto.Status == "cancelled")
            {
                return BuildStatus.Canceled;
            }

            Log.Warn("Unknown build status: {0}", buildDto.Status);
            return BuildStatus.None;
        }

        private Task<T> ApiGet<T>(string uri)
        {
            // Depends on SetConnectionSettings having stored the settings first.
            return ApiGet<T>(uri, connectionSettings);
        }

        private async Task<T> ApiPost<T>(string uri, object body, AppVeyorConnectionSettings settings)
        {
            var httpClient = cachedHttpClient.GetHttpClient(settings);
            // Sends the body as UTF-8 JSON written with the shared serializer settings and reads
            // the reply back as T.
            var bodyString = JsonConvert.SerializeObject(body, jsonSettings);
            var response = await httpClient.PostAsync(uri, new StringContent(bodyString, Encoding.UTF8, "application/json"));
            EnsureResponseSuccess(response);

            return await GetJson<T>(response.Content);
        }

        private async Task<T> ApiGet<T>(string uri, AppVeyorConnectionSettings settings)
        {
            var httpClient = cachedHttpClient.GetHttpClient(settings);
            // The relative uri is resolved against the client's BaseAddress.
            var response = await httpClient.GetAsync(uri);
            EnsureResponseSuccess(response);

            return await GetJson<T>(response.Content);
        }

        private static void EnsureResponseSuccess(HttpResponseMessage response)
        {
            // 401 and 403 become AuthenticationException, with the status code in the message.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                throw new Web.Common.AuthenticationException("Authentication failed. Error code: " +
                                                         response.StatusCode);
            }

            // A response that carries a WWW-Authenticate challenge is also treated as needing
            // authentication, whatever its status code.
            if (response.Headers.WwwAuthenticate?.Count > 0)
            {
                throw new Web.Common.AuthenticationException("Authentication needed.");
            }

            // Any remaining non-2xx status, including redirects because auto-redirect is off,
            // throws HttpRequestException.
            response.EnsureSuccessStatusCode();
        }

        private void ConfigureHttpClient()
        {
            // The callback sets up each client the cache creates for a settings object: the bearer
            // token from those settings, a JSON Accept header and the API base address that
            // relative paths such as "projects" resolve against.
            cachedHttpClient = httpClientFactory.CreateCachedHttpClient<AppVeyorConnectionSettings>(
                (handler, httpClient, settings) =>
                {
                    handler.PreAuthenticate = true;
                    // Redirects are not followed, so a 3xx reply reaches EnsureResponseSuccess and
                    // fails there.
                    handler.AllowAutoRedirect = false;
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
                        settings.Credentials.Token.GetValue());
                    httpClient.DefaultRequestHeaders.Accept.Add(
                        new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.BaseAddress = new Uri(Web.Common.HostSettings.AppVeyorApiUrl);
                });
        }

        private async Task<T> GetJson<T>(HttpContent httpContent)
        {
            var responseBody = await httpContent.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(responseBody, jsonSettings);
        }

        /// <summary>
        /// Shape of the project history reply: the project together with its most recent builds.
        /// </summary>
        public class ProjectHistoryResponseDto
        {
            public AppVeyorBuild[] Builds { get; set; }
            public AppVeyorProject Project { get; set; }
        }
    }
}
