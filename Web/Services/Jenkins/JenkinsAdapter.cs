/*
 * Connects to a Jenkins server over its JSON API and reports its jobs as build definitions and
 * their builds as per-branch build states. SetConnectionSettings must run first, since the
 * metadata, state, user and build-queue calls read the stored settings and build every request
 * through one cached HTTP client configured in the constructor. GetMetadata walks the folder tree
 * to list jobs, and GetState fetches full job trees. Full job responses are kept in a cache keyed
 * by job path, and each state request first makes a light "quick check" query and evicts cached
 * jobs whose recent builds or branch lists changed. Queuing a build posts to the job's "build" URL
 * with a CSRF crumb header when one could be loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Web.Common;
using Web.Models;
using Web.Services.Builds;
using Web.Services.Jenkins.Entities;
using Web.Utils;

namespace Web.Services.Jenkins
{
    /// <summary>
    /// Holds per-server state that is loaded lazily and then kept: the current user, instance id,
    /// server version, crumb and job cache.
    /// </summary>
    public class JenkinsAdapter : ServerAdapterBase<JenkinsConnectionSettings>
    {
        private readonly JenkinsAdapterSettings adapterSettings;
        private readonly IConfigurationManager configurationManager;

        private readonly IHttpClientFactory httpClientFactory;
        private readonly JsonSerializerSettings jsonSettings;
        /// <summary>
        /// Full job responses keyed by job path such as "Folder/Job", the same string used as build
        /// definition id and as input to GetJobDto.
        /// </summary>
        private readonly Dictionary<string, JenkinsJobDto> jobsCache = new Dictionary<string, JenkinsJobDto>();
        private readonly InstanceLogger Log;
        /// <summary>
        /// Built once in ConfigureHttpClient and asked for a client per settings object on every
        /// request.
        /// </summary>
        private CachedHttpClient<JenkinsConnectionSettings> cachedHttpClient;

        private JenkinsConnectionSettings connectionSettings;
        private User currentUser;

        private string instanceId;
        /// <summary>
        /// Stays null when the crumb issuer cannot be read; ApiPost then sends no crumb header.
        /// </summary>
        private JenkinsCrumbDto jenkinsCrumb;
        private string jenkinsVersion;

        public JenkinsAdapter(IConfigurationManager configurationManager, string loggingInstanceId,
            IHttpClientFactory httpClientFactory)
        {
            this.configurationManager = configurationManager;
            this.httpClientFactory = httpClientFactory;
            Log = new InstanceLogger(GetType());
            Log.InstanceId = loggingInstanceId;
            // Enums are read and written as strings, and the error handler lets deserialization
            // skip bad members instead of failing the whole response.
            jsonSettings = new JsonSerializerSettings();
            jsonSettings.Converters.Add(new StringEnumConverter());
            jsonSettings.Converters.Add(new IsoDateTimeConverter());
            jsonSettings.Error = OnDeserializationError;

            adapterSettings = configurationManager.GetOrCreateSettings<JenkinsAdapterSettings>("JenkinsAdapterSettings");

            ConfigureHttpClient();
        }

        public override bool NotificationsSupported => true;

        public override async Task VerifyConnectionSettings(JenkinsConnectionSettings settings)
        {
            // Uses the settings passed in rather than the stored ones, so a candidate
            // configuration can be checked before it is applied; any HTTP or authentication
            // failure surfaces as the thrown exception.
            await ApiGet<JenkinsServerDto>("api/json?tree=views", settings);
        }

        public override void SetConnectionSettings(JenkinsConnectionSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            // The other public calls read this field, so it must be set before GetMetadata,
            // GetState or QueueNewBuild.
            connectionSettings = settings;

            Log.Debug("Configuring adapter for '{0}'", settings.ServerUrl);
        }

        public override async Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken)
        {
            // The instance id must be loaded before it is put into the returned metadata; the user
            // may stay null if there are no credentials or loading failed.
            await EnsureCurrenUserLoaded();
            await EnsureInstanceIdLoaded();

            var server = await ApiGet<JenkinsServerDto>("api/json?tree=" + HttpUtility.UrlEncode(GetTreeFilterForMetadata()));
            var serverName = new Uri(connectionSettings.ServerUrl).Host;

            // Top-level jobs start with a null container path, so their ids are plain job names.
            var jobsMetadata = GetMetadata(server.Jobs, null).ToList();
            var spaceMetadata = new SpaceMetadata("default", serverName, connectionSettings.ServerUrl, null,
                jobsMetadata, null, null, null, false);
            // The flag passed after the spaces is true only when a current user could be loaded.
            return new ServerMetadata("jenkins", instanceId, serverName, connectionSettings.ServerUrl, currentUser,
                new[] { spaceMetadata }, currentUser != null, jenkinsVersion);
        }

        public override async Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken)
        {
            // Jenkins is modelled as a single "default" space, so anything other than exactly one
            // requested space is rejected.
            if (stateRequest.Spaces.Count != 1)
                throw new InvalidOperationException("Unexpected number of spaces: " + stateRequest.Spaces.Count);

            // A set removes duplicate ids, so each job is fetched at most once per request.
            var requestedJobIds = new HashSet<string>(stateRequest.Spaces.Single().BuildDefinitions.Select(b => b.Id));
            var jobDtos = await GetJobsWithCaching(requestedJobIds);
            var jobStates = ConvertJobDto(jobDtos).ToList();
            var buildDefinitionStates = jobStates.Where(b => requestedJobIds.Contains(b.Id)).ToList();
            var spaceState = new SpaceState("default", buildDefinitionStates, null, null, null, null);
            return new ServerState(stateRequest.Id, "jenkins", new[] { spaceState });
        }

        /// <summary>
        /// Fetches only names and the first few builds of every job, a much cheaper query than full
        /// job trees, to decide which cache entries are stale.
        /// </summary>
        private async Task RemoveOutdatedJobsFromCache()
        {
            var quickState = await ApiGet<JenkinsServerDto>("api/json?tree=" +
                                                            HttpUtility.UrlEncode(GetTreeFilterForQuickCheck()));

            RemoveOutedateJobsFromCache(null, quickState.Jobs);
        }

        /// <summary>
        /// Walks the quick-check tree alongside the cache using the same path scheme as job ids. A
        /// job found in the cache is checked and possibly evicted without descending further; a job
        /// not cached is treated as a possible folder and its children are checked under its path.
        /// </summary>
        private void RemoveOutedateJobsFromCache(string containerPath, JenkinsJobDto[] jobDtos)
        {
            foreach (var job in jobDtos)
            {
                var jobPath = (containerPath != null ? containerPath + "/" : "") + job.Name;
                var cachedJob = jobsCache.GetOrDefault(jobPath);

                if (cachedJob != null)
                {
                    // For a multi-branch job the cached entry holds all branch jobs, so any branch
                    // change evicts the whole entry.
                    if (cachedJob.IsMultiBranchJob)
                    {
                        if (IsBranchListChanged(cachedJob, job))
                        {
                            Log.Trace("Removing outdated multi-branch job '{0}'", jobPath);
                            jobsCache.Remove(jobPath);
                        }
                        else
                        {
                            if (job.Jobs != null && job.Jobs.Length > 0)
                            {
                                // Pairs cached and fresh branch jobs by name; the branch sets
                                // already match here, so every branch gets compared.
                                var branchJobs = cachedJob.Jobs.Join(job.Jobs, j => j.Name);
                                foreach (var branchJobPair in branchJobs)
                                {
                                    if (IsOutdated(branchJobPair.Old, branchJobPair.New))
                                    {
                                        Log.Trace(
                                            "Removing outdated multi-branch job '{0}' because branched job changed",
                                            jobPath);
                                        // One stale branch is enough to evict, so the loop stops
                                        // at the first.
                                        jobsCache.Remove(jobPath);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else if (IsOutdated(cachedJob, job))
                    {
                        Log.Trace("Removing outdated job '{0}'", jobPath);
                        jobsCache.Remove(jobPath);
                    }
                }
                else
                {
                    if (job.Jobs != null && job.Jobs.Length > 0)
                        RemoveOutedateJobsFromCache(jobPath, job.Jobs);
                }
            }
        }

        /// <summary>
        /// Compares branch names as sets, so order does not matter; a branch added, removed or
        /// renamed counts as a change, and a null list on only one side counts as a change too.
        /// </summary>
        private bool IsBranchListChanged(JenkinsJobDto cachedJob, JenkinsJobDto quickStateJob)
        {
            if (cachedJob.Jobs == null && quickStateJob.Jobs == null)
                return false;

            if (cachedJob.Jobs == null || quickStateJob.Jobs == null)
                return true;

            var cachedBranches = new HashSet<string>(cachedJob.Jobs.Select(j => j.Name));
            var quickBranches = new HashSet<string>(quickStateJob.Jobs.Select(j => j.Name));
            if (cachedBranches.Count != quickBranches.Count ||
                quickBranches.Except(cachedBranches).Any() ||
                cachedBranches.Except(quickBranches).Any())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares builds position by position over the quick-check list, which is capped at
        /// MaximumTrackedRunningBuilds entries. A cached list shorter than the quick list means new
        /// builds exist. For example, cached [12, 11] against quick [13, 12] fails at index 0
        /// because 13 differs from 12.
        /// </summary>
        private bool IsOutdated(JenkinsJobDto cachedJob, JenkinsJobDto quickStateJob)
        {
            if (cachedJob.Builds == null && quickStateJob.Builds == null)
                return false;

            if (cachedJob.Builds == null || quickStateJob.Builds == null)
                return true;

            // Guarantees the cached index below is in range, because the loop runs over the
            // quick-check length.
            if (cachedJob.Builds.Length < quickStateJob.Builds.Length)
                return true;

            for (var i = 0; i < quickStateJob.Builds.Length; i++)
            {
                var quickStateBuild = quickStateJob.Builds[i];
                var cachedBuild = cachedJob.Builds[i];

                if (quickStateBuild.Number != cachedBuild.Number)
                    return true;

                if (quickStateBuild.Result != cachedBuild.Result)
                    return true;

                if (quickStateBuild.IsBuilding != cachedBuild.IsBuilding)
                    return true;

                // cache is invalid for builds that are still initializing
                if (quickStateBuild.IsBuilding && cachedBuild.TimeStamp != null && DateTime.Now - cachedBuild.TimeStamp < adapterSettings.BuildInitializationTime)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Eviction must come first, so cache hits in the next step are known to be current.
        /// </summary>
        private async Task<Dictionary<string, JenkinsJobDto>> GetJobsWithCaching(IEnumerable<string> jobIds)
        {
            await RemoveOutdatedJobsFromCache();
            return await GetJobsWithCachingWithoutCleanup(jobIds);
        }

        /// <summary>
        /// Serves cached jobs directly and loads only the misses, at most DegreeOfParallelism
        /// requests at a time. If any fetch throws, the exception leaves this method and none of
        /// the newly loaded jobs are cached.
        /// </summary>
        private async Task<Dictionary<string, JenkinsJobDto>> GetJobsWithCachingWithoutCleanup(IEnumerable<string> jobIds)
        {
            var jobs = new Dictionary<string, JenkinsJobDto>(); // job id -> job dto
            var jobIdsToLoad = new List<string>();
            foreach (var jobId in jobIds)
            {
                var jobDto = jobsCache.GetOrDefault(jobId);
                if (jobDto != null)
                {
                    jobs[jobId] = jobDto;
                }
                else
                {
                    jobIdsToLoad.Add(jobId);
                }
            }

            var newJobs = new Dictionary<string, JenkinsJobDto>();
            await Parallel.ForEachAsync(jobIdsToLoad, new ParallelOptions { MaxDegreeOfParallelism = adapterSettings.DegreeOfParallelism }, async (id, _) =>
            {
                var jobDto = await GetJobDto(id);
                // The fetches run concurrently and both dictionaries are plain Dictionary
                // instances, so writes go through one lock.
                lock (jobs)
                {
                    jobs[id] = jobDto;
                    newJobs[id] = jobDto;
                }
            });

            // The shared cache is written only here, after all parallel fetches finished, so it is
            // never touched from the parallel workers.
            foreach (var newJob in newJobs)
                jobsCache[newJob.Key] = newJob.Value;

            return jobs;
        }

        // job path "job/Project/job/MultibranchProject1/job/foo"
        private async Task<JenkinsJobDto> GetJobDto(string jobPath)
        {
            // Each path segment becomes "/job/<segment>", e.g. "Folder/Multi/foo" gives
            // "/job/Folder/job/Multi/job/foo".
            var projectStrings = jobPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(p => "/job/" + Uri.EscapeUriString(p));
            // Removing the leading slash keeps the path relative, so it resolves under the
            // client's base address instead of the host root.
            var jenkinsUrlPath = string.Join("", projectStrings).TrimStart('/');
            return await ApiGet<JenkinsJobDto>(jenkinsUrlPath + "/api/json?tree=" + HttpUtility.UrlEncode(GetJobFilterForState()));
        }

        public override async Task<User> GetCurrentUser()
        {
            await EnsureCurrenUserLoaded();
            return currentUser;
        }

        public override async Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null)
        {
            // The crumb is loaded before posting so ApiPost can add it as a header.
            await EnsureCrumbLoaded();

            // Fresh metadata is fetched to find the job's web URL; Single throws if the id matches
            // no job or more than one.
            var metadata = await GetMetadata(CancellationToken.None);
            var job = metadata.Spaces.Single().BuildDefinitions.Single(d => d.Id == buildDefinitionId);

            try
            {
                await ApiPost<EmptyDto>(GetJobStartUrl(branchName, job), new EmptyDto(), connectionSettings);
            }
            catch (Exception ex)
            {
                // When starting a specific branch fails for any reason, the top-level job is
                // started instead; without a branch the error is rethrown.
                if (branchName != null)
                {
                    Log.Debug(ex, "Cannot start job for the branch. Starting top-level job");
                    await ApiPost<EmptyDto>(GetJobStartUrl(null, job), new EmptyDto(), connectionSettings);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Appends directly to the job's web URL, which therefore has to end with a slash. With
        /// branch "feature/x" the result is "&lt;job url&gt;job/feature%2Fx/build", because the
        /// slash in the branch name is encoded.
        /// </summary>
        private static string GetJobStartUrl(string branchName, BuildDefinitionMetadata job)
        {
            var url = job.WebUrl;
            if (branchName != null)
                url += "job/" + WebUtility.UrlEncode(branchName) + "/";
            url += "build";
            return url;
        }

        public override async Task<ServerConnectionInfo> GetServerConnectionInfo()
        {
            return new ServerConnectionInfo
            {
                ServerType = "jenkins",
                ServerVersion = jenkinsVersion,
                AuthenticationType = connectionSettings?.Credentials?.Type.ToString(),
                Url = connectionSettings?.ServerUrl
            };
        }

        public override string DisplayName
        {
            get
            {
                // Falls back to "Jenkins" when no settings are set or the URL is not absolute.
                if (connectionSettings != null && Uri.TryCreate(connectionSettings.ServerUrl, UriKind.Absolute, out var uri))
                    return uri.Host;

                return "Jenkins";
            }
        }

        private void OnDeserializationError(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs errorEventArgs)
        {
            // Logged at most once per 30 minutes so a recurring bad field does not flood the log.
            Log.LogOnce(TimeSpan.FromMinutes(30), LogLevel.Warn, "Got deserialization error. Path: {0}. Error:{1}",
                errorEventArgs.ErrorContext.Path, errorEventArgs.ErrorContext.Error);
            // Marking the error handled makes the serializer skip the faulty member and continue
            // with the rest of the response.
            errorEventArgs.ErrorContext.Handled = true;
        }

        /// <summary>
        /// Buildable jobs and multi-branch jobs are reported as definitions and their children are
        /// not listed. Non-buildable jobs with children, such as folders, are descended into with
        /// the path extended by their name; non-buildable jobs without children are dropped.
        /// </summary>
        private IEnumerable<BuildDefinitionMetadata> GetMetadata(JenkinsJobDto[] jobDtos, string containerPath)
        {
            foreach (var job in jobDtos)
            {
                if (job.Buildable || job.IsMultiBranchJob)
                {
                    yield return GetJobMetadata(job, containerPath);
                }
                else
                {
                    if (job.Jobs != null && job.Jobs.Length > 0)
                    {
                        var newContainerPath = (containerPath != null ? containerPath + "/" : "") + job.Name;
                        foreach (var childJobMetadata in GetMetadata(job.Jobs, newContainerPath))
                        {
                            yield return childJobMetadata;
                        }
                    }
                }
            }
        }

        private IEnumerable<BuildDefinitionState> ConvertJobDto(Dictionary<string, JenkinsJobDto> jobDtos)
        {
            foreach (var jobPair in jobDtos)
            {
                var job = jobPair.Value;
                // Folders may be among the requested ids too, but only buildable or multi-branch
                // jobs produce a state.
                if (job.Buildable || job.IsMultiBranchJob)
                {
                    yield return ConvertJobDto(jobPair.Key, job);
                }
            }
        }

        private string GetTreeFilterForQuickCheck()
        {
            // The doubled braces produce Jenkins' range syntax, e.g.
            // "builds[number,result,building]{0,3}" limits each job to its first three builds.
            var jobTreeTemplate = $"jobs[name,builds[number,result,building]{{0,{adapterSettings.MaximumTrackedRunningBuilds}}},@subJob]";
            return ReplaceSubJobs(jobTreeTemplate);
        }

        private string GetJobFilterForState()
        {
            var changeSetTree = $"changeSet[items[authorEmail,author[absoluteUrl,fullName]]{{0,{adapterSettings.MaximumTrackedChangeSets}}}]{{0,{adapterSettings.MaximumTrackedChangeSets}}}";
            var actionsTree = $"actions[causes[userId,userName]{{0,{adapterSettings.MaximumTrackedContributors}}},lastBuiltRevision[branch[name]]]";
            var culpritsTree = $"culprits[id,fullName]{{0,{adapterSettings.MaximumTrackedContributors}}}";
            // The "$buildsPerJob" placeholder is resolved later so top-level and nested jobs can
            // get different build limits.
            var buildsTree = $"builds[number,result,url,timestamp,duration,executor,building,inQueueSince,{culpritsTree},{changeSetTree},{actionsTree}]{{0,$buildsPerJob}}";
            var jobTreeTemplate = $"name,displayName,url,buildable,{buildsTree},@subJob";
            // Order matters here. The first Replace sets the top-level build limit, the second
            // inserts one nested copy of the template as "jobs[...]" that still holds its own
            // placeholder and marker, the third drops that inner ",@subJob", and the last sets the
            // nested copy's build limit from MaximumBuildsPerBranchJob. Only one level of child
            // jobs is requested, which matches branch jobs under a multi-branch job.
            return jobTreeTemplate.Replace("$buildsPerJob", adapterSettings.MaximumBuildsPerJob.ToString()).Replace("@subJob", "jobs[" + jobTreeTemplate + "]").Replace(",@subJob", "").Replace("$buildsPerJob", adapterSettings.MaximumBuildsPerBranchJob.ToString());
        }

        private string GetTreeFilterForMetadata()
        {
            var jobTreeTemplate = "jobs[name,displayName,url,buildable,@subJob]";
            return ReplaceSubJobs(jobTreeTemplate);
        }

        private string ReplaceSubJobs(string filterTemplate)
        {
            var result = filterTemplate;
            for (var i = 0; i < adapterSettings.TreeScanningDepth; i++)
            {
                result = result.Replace("@subJob", filterTemplate);
            }
            result = result.Replace(",@subJob", "");
            result = result.Replace("@subJob,", "");
            return result;
        }

        private async Task EnsureCurrenUserLoaded()
        {
            // Without credentials no user is requested, and after a failed load the field stays
            // null, so the next call tries again.
            if (currentUser == null)
            {
                if (connectionSettings?.Credentials != null)
                {
                    await LoadUserInfo();
                }
            }
        }

        private async Task EnsureInstanceIdLoaded()
        {
            if (instanceId == null)
            {
                // Requests the server root only to read headers. HttpHeaders.GetValues throws when
                // a header is absent, so a server without these headers fails here.
                var httpClient = cachedHttpClient.GetHttpClient(connectionSettings);
                var response = await httpClient.GetAsync("");
                EnsureResponseSuccess(response);
                jenkinsVersion = response.Headers.GetValues("X-Jenkins").FirstOrDefault();
                var instanceIdentity = response.Headers.GetValues("X-Instance-Identity").FirstOrDefault();
                // The identity header is reduced to the first 32 characters of its GetSha256
                // value, lower-cased, so the id has a fixed length.
                instanceId = instanceIdentity.GetSha256().Substring(0, 32).ToLower();
                Log.Debug("Jenkins version: {0}. Instance Id: {1}", jenkinsVersion, instanceId);
            }
        }

        private async Task LoadUserInfo()
        {
            try
            {
                var user = await ApiGet<JenkinsUserDto>("me/api/json");
                currentUser = new User(user.UserId, user.UserName);
            }
            catch (Exception ex)
            {
                // Failure is logged and swallowed so metadata can still be returned without a
                // user.
                Log.Warn(ex, "cannot load current user");
            }
        }

        private async Task EnsureCrumbLoaded()
        {
            if (jenkinsCrumb == null)
            {
                await LoadCrumb();
            }
        }

        private async Task LoadCrumb()
        {
            try
            {
                jenkinsCrumb = await ApiGet<JenkinsCrumbDto>("crumbIssuer/api/json");
            }
            catch (Exception ex)
            {
                // A server without a crumb issuer fails here; builds are then posted without a
                // crumb, and the next QueueNewBuild tries to load it again.
                Log.Debug(ex, "Cannot load crumb");
            }
        }

        /// <summary>
        /// Groups a job's builds by branch and turns each group into a branch state. For a
        /// multi-branch job the builds come from every branch job that has builds; otherwise they
        /// come from the job itself, and a null build list is filtered out below.
        /// </summary>
        private BuildDefinitionState ConvertJobDto(string id, JenkinsJobDto jobDto)
        {
            var builds = new Dictionary<JenkinsJobDto, IEnumerable<JenkinsBuildDto>>();
            if (jobDto.IsMultiBranchJob)
            {
                if (jobDto.Jobs != null)
                {
                    foreach (var branchJob in jobDto.Jobs)
                    {
                        if (branchJob.Builds != null)
                            builds[branchJob] = branchJob.Builds;
                    }
                }
            }
            else
            {
                builds[jobDto] = jobDto.Builds;
            }

            // The build is paired with the job that owns it, because GetBranchId falls back to
            // that job's other builds when this build carries no branch.
            var buildBranches = builds
                .Where(b => b.Value != null)
                .SelectMany(kvp => kvp.Value.Select(build => new Pair<JenkinsJobDto, JenkinsBuildDto>(kvp.Key, build)))
                .ToLookup(p => GetBranchId(p.Build, p.Job, jobDto.IsMultiBranchJob), p => p.Build);

            var branchBuildStates = new List<BuildBranchState>();

            // When every build falls into the single unknown-branch group, that group is reported
            // under the default branch id instead.
            var showBranchName = buildBranches.Count == 1 && buildBranches.First().Key == BuildBranchState.UnknownBranchId;
            var defaultBranchName = BuildBranchState.DefaultBranchId;

            foreach (var branchBuild in buildBranches)
            {
                var branchStates = branchBuild
                    .OrderBy(b => b.Number)
                    .Select(GetBuildState)
                    .ToArray();
                var hideBranch = false;
                // With more than one branch and the setting off, a branch is hidden when its five
                // highest-numbered builds all map to None, for example aborted or not-built
                // results. Fewer than five builds are checked as they are, and a lone branch is
                // never hidden.
                if (buildBranches.Count > 1 && !adapterSettings.ShowBranchesWithUnexpectedBuildResults)
                {
                    if (branchStates.Reverse().Take(5).All(b => b.Status == BuildStatus.None))
                    {
                        hideBranch = true;
                    }
                }

                if(!hideBranch)
                    branchBuildStates.Add(
                        new BuildBranchState(showBranchName ? defaultBranchName : branchBuild.Key, branchStates));
            }

            // Every definition gets at least one branch, an empty default one when all were hidden
            // or no builds exist.
            if (branchBuildStates.Count == 0)
            {
                branchBuildStates.Add(new BuildBranchState(defaultBranchName, Enumerable.Empty<BuildState>()));
            }

            return new BuildDefinitionState(id, branchBuildStates);
        }

        private List<string> GetBranchNames(JenkinsBuildDto buildDto)
        {
            // Returns null when the build has no actions, and otherwise the first branch name of
            // each action that has a last-built revision.
            return buildDto.Actions?.Select(a => a?.LastBuiltRevision?.Branch?.FirstOrDefault()?.Name)
                                  .Where(n => n != null)
                                  .ToList();
        }

        /// <summary>
        /// Finds a branch id for a build and returns UnknownBranchId when the normalizer gives
        /// null.
        /// </summary>
        internal string GetBranchId(JenkinsBuildDto jenkinsBuildDto, JenkinsJobDto jobDto, bool isMultiBranch)
        {
            var branchNames = GetBranchNames(jenkinsBuildDto);
            if (branchNames == null || !branchNames.Any())
            {
                // sometimes build information is lost, take from the following builds
                branchNames = jobDto.Builds
                                        .OrderBy(b => b.Number)
                                        .SkipWhile(b => b.Number != jenkinsBuildDto.Number)
                                        .Skip(1)
                                        .Select(GetBranchNames)
                                        .FirstOrDefault(bn => bn != null && bn.Any()) ?? new List<string>();
                if (branchNames.Any())
                {
                    Log.LogOnce(TimeSpan.FromHours(1), LogLevel.Debug, "Using branch info for build {0} from the following build. job '{1}'", jenkinsBuildDto.Number, jobDto.Name);
                }
            }

            // In a multi-branch job the branch job's display name wins when it appears among the
            // build's branch names; otherwise the first name is used, or null if there is none.
            var possibleBranchName = isMultiBranch && branchNames.Any(n => n == jobDto.DisplayName) ? jobDto.DisplayName : branchNames.FirstOrDefault();
            return BranchNameNormalizer.GetNormalizedBranchName(possibleBranchName) ?? BuildBranchState.UnknownBranchId;
        }

        private static BuildState GetBuildState(JenkinsBuildDto buildDto)
        {
            var status = GetBuildStatus(buildDto);
            var triggeredBy = GetTriggeredByUser(buildDto);
            // The number becomes a string id; queue time is not reported.
            return new BuildState(
                buildDto.Number.ToString(),
                status,
                queueTime: null,
                startTime: buildDto.TimeStamp,
                // A running build reports a duration of 0, so it has no finish time yet.
                finishTime: buildDto.IsBuilding ? null : buildDto.TimeStamp + buildDto.Duration,
                triggeredByUser: triggeredBy,
                isPrivateBuild: false,
                webUrl: buildDto.Url,
                contributors: GetContributors(buildDto));
        }

        private static BuildStatus GetBuildStatus(JenkinsBuildDto buildDto)
        {
            var status = BuildStatus.None;
            // A running build is Running whatever its result field says.
            if (buildDto.IsBuilding)
            {
                status = BuildStatus.Running;
            }
            else
            {
                // Success, Unstable and Failure map directly; every other value leaves None, which
                // the branch hiding rule in ConvertJobDto looks for.
                switch (buildDto.Status)
                {
                    case JenkinsBuildStatus.None:
                    case JenkinsBuildStatus.Other:
                        break;
                    case JenkinsBuildStatus.Success:
                        status = BuildStatus.Succeeded;
                        break;
                    case JenkinsBuildStatus.Unstable:
                        status = BuildStatus.PartiallySucceeded;
                        break;
                    case JenkinsBuildStatus.Failure:
                        status = BuildStatus.Failed;
                        break;
                    default:
                        break;
                }
            }

            return status;
        }

        /// <summary>
        /// A user recorded in a build cause, both id and name present, wins over a culprit. The
        /// first culprit with both id and full name is used only when no such cause exists, and
        /// null is returned when neither is found.
        /// </summary>
        private static User GetTriggeredByUser(JenkinsBuildDto buildDto)
        {
            var culprit = buildDto?.Culprits?.FirstOrDefault(c => !string.IsNullOrEmpty(c.Id) && !string.IsNullOrEmpty(c.FullName));
            var startedByUser = buildDto?.Actions?.SelectMany(a => a?.Causes ?? Enumerable.Empty<JenkinsBuildCauseDto>())?.FirstOrDefault(c => !string.IsNullOrEmpty(c.UserId) && !string.IsNullOrEmpty(c.UserName));
            if (startedByUser != null)
            {
                return new User(startedByUser.UserId, startedByUser.UserName);
            }

            if (culprit?.Id != null)
            {
                return new User(culprit.Id, culprit.FullName);
            }

            return null;
        }

        private static IEnumerable<User> GetContributors(JenkinsBuildDto buildDto)
        {
            // Authors without both an absolute URL and a full name are skipped; Distinct drops
            // repeats under User equality, and a missing change set gives an empty sequence.
            var contributors = buildDto?.ChangeSet?.Items?
                                        .Select(i => i.Author)
                                        .Where(a => !string.IsNullOrEmpty(a.AbsoluteUrl) && !string.IsNullOrEmpty(a.FullName))
                                        .Select(a => new User(GetUserIdFromAbsoluteUrl(a.AbsoluteUrl), a.FullName))
                                        .Distinct();

            return contributors ?? Enumerable.Empty<User>();
        }

        private static string GetUserIdFromAbsoluteUrl(string absoluteUrl)
        {
            return absoluteUrl.Split(new []{'/'}, StringSplitOptions.RemoveEmptyEntries).Last();
        }

        private BuildDefinitionMetadata GetJobMetadata(JenkinsJobDto jobDto, string parentPath)
        {
            // The id is the slash-joined path, which is the form GetJobDto and the job cache take;
            // the parent id is the container path and null at top level.
            var jobPath = (parentPath != null ? parentPath + "/" : "") + jobDto.Name;
            var id = jobPath;
            var name = jobDto.DisplayName ?? jobDto.Name;
            var parentId = parentPath;
            return new BuildDefinitionMetadata(id, name, jobDto.Url, parentId);
        }

        private Task<T> ApiGet<T>(string uri)
        {
            return ApiGet<T>(uri, connectionSettings);
        }

        private async Task<T> ApiPost<T>(string uri, object body, JenkinsConnectionSettings settings)
        {
            var httpClient = cachedHttpClient.GetHttpClient(settings);
            var requestBodyString = JsonConvert.SerializeObject(body, jsonSettings);
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, uri);
            requestMessage.Content = new StringContent(requestBodyString, Encoding.UTF8, "application/json");
            // The crumb goes into the header named by the issuer, the form Jenkins expects for
            // CSRF protection on posts.
            if (jenkinsCrumb != null)
            {
                requestMessage.Headers.Add(jenkinsCrumb.CrumbRequestField, jenkinsCrumb.Crumb);
            }

            var response = await httpClient.SendAsync(requestMessage);
            EnsureResponseSuccess(response);
            return await GetJson<T>(response.Content);
        }

        private async Task<T> ApiGet<T>(string uri, JenkinsConnectionSettings settings)
        {
            var httpClient = cachedHttpClient.GetHttpClient(settings);
            var response = await httpClient.GetAsync(uri);
            EnsureResponseSuccess(response);
            return await GetJson<T>(response.Content);
        }

        /// <summary>
        /// 401 and 403 become an AuthenticationException so callers can tell bad credentials apart;
        /// other non-success codes throw HttpRequestException from EnsureSuccessStatusCode.
        /// </summary>
        private static void EnsureResponseSuccess(HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                throw new AuthenticationException("Authentication failed. Error code: " + response.StatusCode);
            response.EnsureSuccessStatusCode();
        }

        private void ConfigureHttpClient()
        {
            // The callback configures each client the cached client builds for a settings object.
            cachedHttpClient = httpClientFactory.CreateCachedHttpClient<JenkinsConnectionSettings>((httpMessageHandler, httpClient, settings) =>
            {
                if (settings == null)
                    throw new ArgumentNullException(nameof(settings));

                httpMessageHandler.PreAuthenticate = true;

                // when using AllowAutoRedirect jenkins can fail with "Authentication failed. Error code: Unauthorized"
                httpMessageHandler.AllowAutoRedirect = false;

                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Credentials are set both on the handler and as a Basic Authorization header, so
                // the header goes out on the first request rather than after a challenge.
                if (settings.Credentials != null)
                {
                    httpMessageHandler.Credentials = new NetworkCredential(settings.Credentials.UserName,
                        settings.Credentials.Password.GetValue());
                    var byteArray = Encoding.ASCII.GetBytes(settings.Credentials.UserName + ":" +
                                                            settings.Credentials.Password.GetValue());
                    httpClient.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
                }

                httpClient.BaseAddress = new Uri(settings.ServerUrl.EndsWith("/")
                    ? settings.ServerUrl
                    : settings.ServerUrl + "/");
            }, null);
        }

        private async Task<T> GetJson<T>(HttpContent httpContent)
        {
            var jsonString = await httpContent.ReadAsStringAsync();
            // Uses the shared settings, so string enums, ISO dates and the skip-on-error handler
            // apply to every response.
            return JsonConvert.DeserializeObject<T>(jsonString, jsonSettings);
        }
    }
}
