/*
 * Serves TFS 2013 servers by filling in the version hooks of TfsAdapterBase. Definitions and
 * builds are read from REST endpoints under _apis/build, with one request per definition. Builds
 * are queued through the _api/_build/queueBuild route. Work item queries, release definitions and
 * pull requests are not served: their hooks return null and HasPullRequests is false. Each call
 * runs once with no authentication retry, and TFS 2013 status codes are mapped onto the shared
 * BuildStatus values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrivan.Entities;
using Web.Common;
using Web.Models;
using Web.Services.Builds;
using Web.Services.Tfs.Entities;
using Web.Services.Tfs.Entities.Tfs2013;
using static System.TimeSpan;
using static Jalrivan.Common.NLogExtensions;


namespace Web.Services.Tfs
{
    /// <summary>
    /// Adapter for TFS 2013
    /// </summary>
    public class Tfs2013Adapter : TfsAdapterBase
    {
        public Tfs2013Adapter(IConfigurationManager configurationManager, string loggingInstanceId, IHttpClientFactory httpClientFactory)
            : base(configurationManager, loggingInstanceId, httpClientFactory)
        {
        }

        /// <summary>
        /// Both arguments are required. The definition is addressed by its vstfs build-definition
        /// URI, and the request asks for the latest source at normal priority; branchName is not
        /// sent.
        /// </summary>
        public override async Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null)
        {
            if (spaceName == null)
                throw new ArgumentNullException(nameof(spaceName));
            if (buildDefinitionId == null)
                throw new ArgumentNullException(nameof(buildDefinitionId));

            await TfsGet<Tfs2013BuildQueueResponseDto>($"{spaceName}/_api/_build/queueBuild?__v=5&definitionUri=vstfs:///Build/Definition/{buildDefinitionId}&whatToBuild=latest&priority=normal");
        }

        /// <summary>
        /// Type and version are fixed; authentication type and URL stay null while no settings are
        /// set.
        /// </summary>
        public override async Task<ServerConnectionInfo> GetServerConnectionInfo()
        {
            return new ServerConnectionInfo()
            {
                ServerType = "tfs",
                ServerVersion = "2013",

                AuthenticationType = ConnectionSettings?.Credentials?.Type.ToString(),
                Url = ConnectionSettings?.CollectionUrl
            };
        }

        protected override string GetServerVersion()
        {
            return "2013";
        }

        /// <summary>
        /// A null request list gives null, and an empty one gives an empty list without a server
        /// call. Each definition with builds yields one AllBranchesId branch holding its builds in
        /// ascending Id order. Definitions without builds are appended afterwards with empty lists:
        /// for requests A, B, C where only B has none, the result is A, C, B.
        /// </summary>
        protected override async Task<List<BuildDefinitionState>> GetBuildDefinitionState(List<BuildDefinitionRequest> buildDefinitionRequests, string projectName)
        {
            if (buildDefinitionRequests == null)
                return null;

            var buildDefinitions = new List<BuildDefinitionState>();

            // do not touch REST API if no build definition needed
            if (!buildDefinitionRequests.Any())
                return buildDefinitions;

            try
            {
                foreach (var definitionRequest in buildDefinitionRequests)
                {
                    var builds = await TfsGetMultiple<Tfs2013BuildDto>($"_apis/build/builds?projectName={projectName}&definition=vstfs:///Build/Definition/{definitionRequest.Id}");

                    if (builds.Any())
                    {
                        // The requester is the first request's RequestedFor, or null when a build
                        // has no requests. Shelveset check-ins and validations set the boolean
                        // argument to true.
                        var buildStates = builds.OrderBy(b => b.Id).Select(b =>
                        {
                            var user = ConvertUser(b.Requests?.FirstOrDefault()?.RequestedFor);
                            var webUrl = $"{ConnectionSettings.CollectionUrl}/{projectName}/_build#definitionUri=vstfs:///Build/Definition/{definitionRequest.Id}&_a=summary" +
                                         $"&buildUri=vstfs:///Build/Build/{b.Id}";

                            return new BuildState(
                                b.Id.ToString(),
                                ConvertStatus(b.StatusCode),
                                b.QueueTime,
                                b.StartTime,
                                b.FinishTime,
                                user,
                                b.Reason == BuildReason.CheckInShelveset || b.Reason == BuildReason.ValidateShelveset,
                                webUrl);
                        }).ToList();

                        var branch = new BuildBranchState(BuildBranchState.AllBranchesId, buildStates);
                        var buildDefinition = new BuildDefinitionState(definitionRequest.Id, branch);

                        buildDefinitions.Add(buildDefinition);
                    }
                }

                //need to fill up empty build states not covered above (e.g. definitions w/o any build queued yet)
                var requestedDefinitions = buildDefinitionRequests.Select(b => b.Id).ToList();
                // Except yields distinct ids, so a definition requested twice with no builds gets
                // one empty state.
                var emptyBuildDefinitions = requestedDefinitions.Except(buildDefinitions.Select(d => d.Id))
                    .Select(id => new BuildDefinitionState(id, new BuildBranchState(BuildBranchState.AllBranchesId, new List<BuildState>()))).ToList();

                buildDefinitions.AddRange(emptyBuildDefinitions);
            }
            catch (Exception e)
            {
                // The failure is logged through LogOnce with a 30-minute span and then rethrown,
                // so the caller still sees it.
                Log.LogOnce(FromMinutes(30), NLog.LogLevel.Warn, e, "{0}: Cannot update builds for project {1}", DisplayName, projectName);
                throw;
            }

            return buildDefinitions;
        }

        protected override async Task<List<BuildDefinitionMetadata>> GetProjectBuildDefinitionMetadata(string projectName)
        {
            var buildDefinitions = new List<BuildDefinitionMetadata>();

            // Every definition the server lists for the project is returned; its link opens the
            // completed view by the definition's Uri.
            var definitionsResponse = await TfsGetMultiple<BuildDefinitionDto>("_apis/build/definitions?projectName=" + projectName);
            foreach (var definition in definitionsResponse)
            {
                var link = ConnectionSettings.CollectionUrl + $"/{projectName}/_build#definitionUri={definition.Uri}&_a=completed";
                var buildDefinition = new BuildDefinitionMetadata(definition.Id.ToString(), definition.Name, link, projectName);
                buildDefinitions.Add(buildDefinition);
            }

            return buildDefinitions;
        }

        /// <summary>
        /// These hooks return null rather than an empty list for features that TFS 2013 does not
        /// serve here.
        /// </summary>
        protected override async Task<List<WorkItemQueryMetadata>> GetProjectWorkItemQueryMetadata(string projectName)
        {
            return null;
        }

        protected override async Task<List<WorkItemQueryState>> GetWorkItemQueryState(List<WorkItemQueryRequest> requests, string projectName)
        {
            return null;
        }

        protected override Task<List<ReleaseDefinitionState>> GetReleaseDefintionState(List<ReleaseDefinitionRequest> requests, string projectName)
        {
            return Task.FromResult<List<ReleaseDefinitionState>>(null);
        }

        protected override Task<List<ReleaseDefinitionMetadata>> GetReleaseDefinitionMetadata(string projectName)
        {
            return Task.FromResult<List<ReleaseDefinitionMetadata>>(null);
        }

        protected override Task<List<PullRequestState>> GetPullRequestState(string projectName)
        {
            return Task.FromResult<List<PullRequestState>>(null);
        }

        protected override bool HasPullRequests => false;

        /// <summary>
        /// Invokes the call once, with no retry on authentication failure.
        /// </summary>
        protected override Task<T> InvokeWithAuthRetry<T>(Func<Task<T>> func)
        {
            return func.Invoke();
        }

        /// <summary>
        /// Stopped maps to Canceled and NotStarted to Queued; any unlisted code becomes None.
        /// </summary>
        private BuildStatus ConvertStatus(Tfs2013BuildStatus statusCode)
        {
            switch (statusCode)
            {
                case Tfs2013BuildStatus.InProgress:
                    return BuildStatus.Running;
                case Tfs2013BuildStatus.Succeeded:
                    return BuildStatus.Succeeded;
                case Tfs2013BuildStatus.PartiallySucceeded:
                    return BuildStatus.PartiallySucceeded;
                case Tfs2013BuildStatus.Failed:
                    return BuildStatus.Failed;
                case Tfs2013BuildStatus.Stopped:
                    return BuildStatus.Canceled;
                case Tfs2013BuildStatus.NotStarted:
                    return BuildStatus.Queued;
            }
            return BuildStatus.None;
        }
    }
}
