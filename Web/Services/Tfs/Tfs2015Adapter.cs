using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Web.Common;
using Web.Models;
using Web.Services.Builds;
using Web.Services.Tfs.Entities;
using Web.Services.Tfs.Entities.Tfs2015;
using Web.Utils;


namespace Web.Services.Tfs
{
    /// <summary>
    /// Adapter for TFS 2015 and later and for Azure DevOps: builds of the build API 2.0, work item
    /// queries and Git pull requests. Release definitions are not read, so their lists stay null.
    /// </summary>
    public class Tfs2015Adapter : TfsAdapterBase
    {
        private const int MaxBuildsPerDefinition = 25;
        private const int MaxWorkItemsPerQuery = 200;

        public Tfs2015Adapter(IConfigurationManager configurationManager, string loggingInstanceId, IHttpClientFactory httpClientFactory)
            : base(configurationManager, loggingInstanceId, httpClientFactory)
        {
        }

        /// <summary>
        /// TFS 2013 has no build API 2.0 and answers 404 or 400 (version out of range) for it; that
        /// is reported as UnsupportedApiException, which makes MultiVersionTfsAdapter pick the 2013
        /// adapter.
        /// </summary>
        public override async Task VerifyConnectionSettings(TfsConnectionSettings settings)
        {
            try
            {
                await TfsGetMultiple<BuildDefinitionDto>("_apis/build/definitions?api-version=2.0&$top=1", settings, onlyFirstBatch: true);
            }
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound || e.StatusCode == HttpStatusCode.BadRequest)
            {
                throw new UnsupportedApiException("The server has no build API 2.0", e);
            }

            await base.VerifyConnectionSettings(settings);
        }

        /// <summary>
        /// Queues the definition's default branch; branchName is not sent.
        /// </summary>
        public override async Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null)
        {
            if (spaceName == null)
                throw new ArgumentNullException(nameof(spaceName));
            if (buildDefinitionId == null)
                throw new ArgumentNullException(nameof(buildDefinitionId));

            var request = new BuildRequestDto { Definition = new BuildDefinitionDto { Id = int.Parse(buildDefinitionId) } };
            await TfsPost<Tfs2015BuildDto>($"{spaceName}/_apis/build/builds?api-version=2.0", request);
        }

        public override async Task<ServerConnectionInfo> GetServerConnectionInfo()
        {
            var user = await GetCurrentUser();
            return new ServerConnectionInfo()
            {
                ServerType = ServerType,
                ServerVersion = GetServerVersion(),
                AuthenticationType = ConnectionSettings?.Credentials?.Type.ToString(),
                Url = ConnectionSettings?.CollectionUrl,
                UserName = user?.DisplayName
            };
        }

        protected override string GetServerVersion()
        {
            return IsAzureDevops(ConnectionSettings) ? "Azure DevOps" : "2015";
        }

        /// <summary>
        /// One request per definition for its newest builds, grouped by source branch; a
        /// definition without builds gets one empty "~default" branch.
        /// </summary>
        protected override async Task<List<BuildDefinitionState>> GetBuildDefinitionState(List<BuildDefinitionRequest> buildDefinitionRequests, string projectName)
        {
            var buildDefinitions = new List<BuildDefinitionState>();
            foreach (var definitionRequest in buildDefinitionRequests)
            {
                var builds = await TfsGetMultiple<Tfs2015BuildDto>(
                    $"{projectName}/_apis/build/builds?api-version=2.0&definitions={definitionRequest.Id}&$top={MaxBuildsPerDefinition}",
                    onlyFirstBatch: true);

                var branches = builds
                    .GroupBy(GetBranchName)
                    .Select(g => new BuildBranchState(g.Key, g.OrderBy(b => b.Id).Select(ConvertBuild)))
                    .ToList();
                if (!branches.Any())
                    branches.Add(new BuildBranchState(BuildBranchState.DefaultBranchId, Array.Empty<BuildState>()));

                buildDefinitions.Add(new BuildDefinitionState(definitionRequest.Id, branches));
            }

            return buildDefinitions;
        }

        protected override async Task<List<BuildDefinitionMetadata>> GetProjectBuildDefinitionMetadata(string projectName)
        {
            var definitions = await TfsGetMultiple<BuildDefinitionDto>($"{projectName}/_apis/build/definitions?api-version=2.0");

            // The category is the definition's folder, e.g. "\Apps\Web" gives "Apps\Web"; the root
            // folder gives null.
            return definitions.Select(d => new BuildDefinitionMetadata(
                d.Id.ToString(),
                d.Name,
                $"{ConnectionSettings.CollectionUrl}/{projectName}/_build?definitionId={d.Id}",
                string.IsNullOrEmpty(d.Path?.Trim('\\')) ? null : d.Path.Trim('\\'))).ToList();
        }

        protected override async Task<List<WorkItemQueryMetadata>> GetProjectWorkItemQueryMetadata(string projectName)
        {
            var folders = await TfsGetMultiple<WorkItemQueryDto>($"{projectName}/_apis/wit/queries?$depth=2&api-version=1.0");
            var queries = new List<WorkItemQueryMetadata>();
            await AddQueries(projectName, folders, queries);
            return queries;
        }

        /// <summary>
        /// A request returns two levels of the query tree; a deeper folder is read on its own. The
        /// category is the folder path, e.g. "Shared Queries/Team".
        /// </summary>
        private async Task AddQueries(string projectName, IEnumerable<WorkItemQueryDto> items, List<WorkItemQueryMetadata> queries)
        {
            foreach (var item in items)
            {
                if (!item.IsFolder)
                {
                    var category = item.Path?.Substring(0, Math.Max(item.Path.LastIndexOf('/'), 0));
                    var webUrl = $"{ConnectionSettings.CollectionUrl}/{projectName}/_workitems?_a=query&id={item.Id}";
                    queries.Add(new WorkItemQueryMetadata(item.Id, item.Name, webUrl, category));
                    continue;
                }

                var children = item.Children;
                if (children == null && item.HasChildren)
                    children = (await TfsGet<WorkItemQueryDto>($"{projectName}/_apis/wit/queries/{item.Id}?$depth=2&api-version=1.0")).Children;
                if (children != null)
                    await AddQueries(projectName, children, queries);
            }
        }

        /// <summary>
        /// Runs each saved query, then reads the first MaxWorkItemsPerQuery of its work items (flat
        /// queries list them, tree and one-hop queries list links between them).
        /// </summary>
        protected override async Task<List<WorkItemQueryState>> GetWorkItemQueryState(List<WorkItemQueryRequest> requests, string projectName)
        {
            var queryStates = new List<WorkItemQueryState>();
            foreach (var request in requests)
            {
                var result = await TfsGet<WorkItemQueryDto>($"{projectName}/_apis/wit/wiql/{request.Id}?api-version=1.0");
                var ids = (result.WorkItems?.Select(w => w.Id) ?? result.WorkItemRelations?.SelectMany(l => l.GetWorkItemIds()) ?? Enumerable.Empty<int>())
                    .Distinct()
                    .Take(MaxWorkItemsPerQuery)
                    .ToList();

                var workItems = new List<WorkItemState>();
                if (ids.Any())
                {
                    var workItemDtos = await TfsGetMultiple<WorkItemDto>(
                        $"_apis/wit/workitems?ids={string.Join(",", ids)}&fields=System.Title,System.WorkItemType,System.ChangedBy,System.ChangedDate,System.TeamProject&api-version=1.0");
                    workItems.AddRange(workItemDtos.Select(ConvertWorkItem));
                }

                queryStates.Add(new WorkItemQueryState(request.Id, workItems));
            }

            return queryStates;
        }

        protected override Task<List<ReleaseDefinitionState>> GetReleaseDefintionState(List<ReleaseDefinitionRequest> requests, string projectName)
        {
            return Task.FromResult<List<ReleaseDefinitionState>>(null);
        }

        protected override Task<List<ReleaseDefinitionMetadata>> GetReleaseDefinitionMetadata(string projectName)
        {
            return Task.FromResult<List<ReleaseDefinitionMetadata>>(null);
        }

        /// <summary>
        /// Active pull requests of every Git repository of the project. A pull request is incoming
        /// when the current user is one of its reviewers and outgoing when the user created it.
        /// </summary>
        protected override async Task<List<PullRequestState>> GetPullRequestState(string projectName)
        {
            var pullRequests = new List<PullRequestState>();
            var repositories = await TfsGetMultiple<GitRepositoryDto>($"{projectName}/_apis/git/repositories?api-version=1.0");
            foreach (var repository in repositories)
            {
                var pullRequestDtos = await TfsGetMultiple<PullRequestDto>($"{projectName}/_apis/git/repositories/{repository.Name}/pullRequests?api-version=1.0");
                pullRequests.AddRange(pullRequestDtos.Select(p => ConvertPullRequest(p, projectName)));
            }

            return pullRequests;
        }

        protected override bool HasPullRequests => true;

        /// <summary>
        /// No retry on authentication failure here: the call runs exactly once.
        /// </summary>
        protected override Task<T> InvokeWithAuthRetry<T>(Func<Task<T>> func)
        {
            return func.Invoke();
        }

        private BuildState ConvertBuild(Tfs2015BuildDto build)
        {
            return new BuildState(
                build.Id.ToString(),
                ConvertStatus(build),
                build.QueueTime,
                build.StartTime,
                build.FinishTime,
                ConvertUser(build.RequestedFor),
                build.Reason == BuildReason.CheckInShelveset || build.Reason == BuildReason.ValidateShelveset,
                build.Url);
        }

        /// <summary>
        /// TFVC builds name a server path ("$/Project") rather than a branch, so they and builds
        /// without a source branch go to "~default".
        /// </summary>
        private static string GetBranchName(Tfs2015BuildDto build)
        {
            if (string.IsNullOrEmpty(build.SourceBranch) || build.Repository?.Type == "TfsVersionControl")
                return BuildBranchState.DefaultBranchId;

            return BranchNameNormalizer.GetNormalizedBranchName(build.SourceBranch);
        }

        private static BuildStatus ConvertStatus(Tfs2015BuildDto build)
        {
            switch (build.StatusCode)
            {
                case Tfs2015BuildStatusCode.InProgress:
                case Tfs2015BuildStatusCode.Cancelling:
                    return BuildStatus.Running;
                case Tfs2015BuildStatusCode.NotStarted:
                case Tfs2015BuildStatusCode.Postponed:
                    return BuildStatus.Queued;
                case Tfs2015BuildStatusCode.Completed:
                    switch (build.ResultCode)
                    {
                        case Tfs2015BuildResultCode.Succeeded:
                            return BuildStatus.Succeeded;
                        case Tfs2015BuildResultCode.PartiallySucceeded:
                            return BuildStatus.PartiallySucceeded;
                        case Tfs2015BuildResultCode.Failed:
                            return BuildStatus.Failed;
                        case Tfs2015BuildResultCode.Canceled:
                            return BuildStatus.Canceled;
                    }
                    break;
            }

            return BuildStatus.None;
        }

        private WorkItemState ConvertWorkItem(WorkItemDto workItem)
        {
            var fields = workItem.Fields ?? new WorkItemFieldsDto();
            return new WorkItemState(
                workItem.Id.ToString(),
                ConvertWorkItemType(fields.WorkItemType),
                fields.ChangedDate,
                ConvertIdentity(fields.ChangedBy),
                workItem.Rev,
                fields.Title,
                $"{ConnectionSettings.CollectionUrl}/{fields.TeamProject}/_workitems/edit/{workItem.Id}");
        }

        private static WorkItemType ConvertWorkItemType(string workItemType)
        {
            switch (workItemType)
            {
                case "Bug":
                    return WorkItemType.Bug;
                case "Task":
                    return WorkItemType.Task;
                default:
                    return WorkItemType.Issue;
            }
        }

        /// <summary>
        /// Identity fields read "Display Name &lt;DOMAIN\user&gt;": the part in angle brackets is
        /// the id. Without brackets the whole text is both id and name.
        /// </summary>
        private static User ConvertIdentity(string identity)
        {
            if (string.IsNullOrEmpty(identity))
                return null;

            var start = identity.LastIndexOf('<');
            if (start < 0 || !identity.EndsWith(">"))
                return new User(identity, identity);

            return new User(identity.Substring(start + 1, identity.Length - start - 2), identity.Substring(0, start).Trim());
        }

        private PullRequestState ConvertPullRequest(PullRequestDto pullRequest, string projectName)
        {
            var reviewers = pullRequest.Reviewers ?? new List<UserDtoWithVote>();
            var currentUserId = CurrentUserUuid.ToString("D");
            var myReview = reviewers.FirstOrDefault(r => string.Equals(r.Id, currentUserId, StringComparison.OrdinalIgnoreCase));

            return new PullRequestState(
                pullRequest.PullRequestId.ToString(),
                pullRequest.Title,
                pullRequest.Status,
                pullRequest.CreationDate,
                $"{ConnectionSettings.CollectionUrl}/{projectName}/_git/{pullRequest.Repository?.Name}/pullrequest/{pullRequest.PullRequestId}",
                ConvertUser(pullRequest.CreatedBy),
                reviewers.Select(ConvertUser),
                isIncoming: myReview != null,
                isOutgoing: string.Equals(pullRequest.CreatedBy?.Id, currentUserId, StringComparison.OrdinalIgnoreCase),
                hasReviews: reviewers.Any(r => r.Vote != 0),
                myVote: ConvertVote(myReview?.Vote ?? 0));
        }

        /// <summary>
        /// Votes are 10 (approved), 5 (approved with suggestions), 0 (none), -5 (waiting for the
        /// author) and -10 (rejected).
        /// </summary>
        private static PullRequestVote ConvertVote(int vote)
        {
            if (vote >= 10)
                return PullRequestVote.Approve;
            if (vote >= 5)
                return PullRequestVote.ApproveWithSuggestions;
            if (vote <= -10)
                return PullRequestVote.Reject;
            if (vote <= -5)
                return PullRequestVote.WaitForAuthor;
            return PullRequestVote.None;
        }
    }
}
