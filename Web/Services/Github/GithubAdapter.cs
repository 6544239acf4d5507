using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Octokit;
using Octokit.Internal;
using Web.Models;
using Web.Services.Builds;
using User = Jalrivan.Entities.User;

namespace Web.Services.Github
{
    /// <summary>
    /// Reads through Octokit, with the token of the connection settings, the repositories the user
    /// can reach with their open pull requests, and their Actions workflows with their runs; can run
    /// a workflow run again.
    /// </summary>
    public class GithubAdapter : ServerAdapterBase<GithubConnectionSettings>
    {
        public static readonly string BuildSpaceId = "github";

        /// <summary>
        /// The newest 30 runs of each repository, as GitLab reads the newest 30 pipelines of a project.
        /// </summary>
        private static readonly ApiOptions RunsPage = new ApiOptions { PageSize = 30, PageCount = 1 };

        private readonly IHttpClientFactory httpClientFactory;
        private readonly InstanceLogger Log;
        private GithubConnectionSettings connectionSettings;
        private GitHubClient client;

        public GithubAdapter(IConfigurationManager configurationManager, string loggingInstanceId, IHttpClientFactory httpClientFactory)
        {
            this.httpClientFactory = httpClientFactory;
            Log = new InstanceLogger(GetType());
            Log.InstanceId = loggingInstanceId;
        }

        /// <summary>
        /// One space per repository offers its pull requests; the build space lists the repositories'
        /// workflows as build definitions, in the category of their repository.
        /// </summary>
        public override async Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken)
        {
            var spaces = new List<SpaceMetadata>();
            var buildDefinitions = new List<BuildDefinitionMetadata>();
            foreach (var repository in await client.Repository.GetAllForCurrent())
            {
                var workflows = await client.Actions.Workflows.List(repository.Owner.Login, repository.Name);
                buildDefinitions.AddRange(workflows.Workflows.Select(w => new BuildDefinitionMetadata(w.Id.ToString(), w.Name, w.HtmlUrl, repository.FullName)));
                spaces.Add(new SpaceMetadata(repository.Id.ToString(), repository.Name, repository.HtmlUrl, repository.Owner.Login, null, null, null, null, true));
            }

            spaces.Add(new SpaceMetadata(BuildSpaceId, "github", null, null, buildDefinitions, null, null, null, false));
            var user = await GetCurrentUser();
            return new ServerMetadata("github", "github", "GitHub", connectionSettings.ServerUrl, user, spaces, true, null);
        }

        /// <summary>
        /// The requested workflows' runs by branch in the build space, and per requested repository
        /// space the open pull requests the user is asked to review or is assigned (incoming) or has
        /// authored (outgoing).
        /// </summary>
        public override async Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken)
        {
            var spaces = new List<SpaceState>();
            var repositories = await client.Repository.GetAllForCurrent();
            var buildSpace = stateRequest.Spaces.SingleOrDefault(s => s.Id == BuildSpaceId);
            if (buildSpace != null)
            {
                var runs = await GetRuns(repositories);
                spaces.Add(new SpaceState(BuildSpaceId, buildDefinitions: buildSpace.BuildDefinitions.Select(d => new BuildDefinitionState(d.Id,
                    GroupByBranch(runs.Where(r => r.Run.WorkflowId.ToString() == d.Id).Select(r => (r.Run.HeadBranch, ConvertRun(r.Run)))))).ToList()));
            }

            var login = (await GetCurrentGithubUser()).Login;
            foreach (var repository in repositories.Where(r => stateRequest.Spaces.Any(s => s.Id == r.Id.ToString() && s.PullRequest != null)))
            {
                var pullRequests = new List<PullRequestState>();
                foreach (var pullRequest in await client.PullRequest.GetAllForRepository(repository.Owner.Login, repository.Name))
                {
                    // Being asked to review or assigned wins over having authored, as in GitLab.
                    var isIncoming = pullRequest.RequestedReviewers.Concat(pullRequest.Assignees).Any(u => u.Login == login);
                    if (isIncoming || pullRequest.User.Login == login)
                    {
                        pullRequests.Add(await ConvertPr(repository, pullRequest, isIncoming));
                    }
                }

                spaces.Add(new SpaceState(repository.Id.ToString(), pullRequests: pullRequests));
            }

            return new ServerState("github", "github", spaces);
        }

        async Task<List<(Repository Repository, WorkflowRun Run)>> GetRuns(IEnumerable<Repository> repositories)
        {
            var runs = new List<(Repository, WorkflowRun)>();
            foreach (var repository in repositories)
            {
                var response = await client.Actions.Workflows.Runs.List(repository.Owner.Login, repository.Name, new WorkflowRunsRequest(), RunsPage);
                runs.AddRange(response.WorkflowRuns.Select(r => (repository, r)));
            }

            return runs;
        }

        /// <summary>
        /// Runs grouped by branch as GitLab groups pipelines by ref: unfinished runs sort last, a blank
        /// branch is "~default", and a workflow without runs has one empty "~default" branch.
        /// </summary>
        static List<BuildBranchState> GroupByBranch(IEnumerable<(string Branch, BuildState Build)> builds)
        {
            var branches = builds.GroupBy(b => b.Branch)
                .Select(grp => new BuildBranchState(string.IsNullOrWhiteSpace(grp.Key) ? BuildBranchState.DefaultBranchId : grp.Key, grp.Select(b => b.Build).OrderBy(b => b.FinishTime ?? DateTime.MaxValue)))
                .ToList();
            if (branches.Count == 0)
            {
                branches.Add(new BuildBranchState(BuildBranchState.DefaultBranchId, new BuildState[0]));
            }

            return branches;
        }

        /// <summary>
        /// A run that is not completed has no finish time; its result, once completed, gives the status.
        /// </summary>
        static BuildState ConvertRun(WorkflowRun run) => new BuildState(run.Id.ToString(), Convert(run), run.CreatedAt.UtcDateTime, run.RunStartedAt.UtcDateTime,
            run.Status.StringValue == "completed" ? run.UpdatedAt.UtcDateTime : null, ConvertUser(run.TriggeringActor ?? run.Actor), false, run.HtmlUrl);

        /// <summary>
        /// Results that are neither success nor failure (cancelled, skipped, neutral, ...) are None, as
        /// GitLab's canceled and skipped pipelines.
        /// </summary>
        static BuildStatus Convert(WorkflowRun run) => (run.Conclusion?.StringValue ?? run.Status.StringValue) switch
        {
            "in_progress" => BuildStatus.Running,
            "queued" or "requested" or "waiting" or "pending" => BuildStatus.Queued,
            "success" => BuildStatus.Succeeded,
            "failure" or "timed_out" or "startup_failure" => BuildStatus.Failed,
            _ => BuildStatus.None
        };

        /// <summary>
        /// The reviewers are those asked and those who reviewed; a pull request with a review has
        /// reviews, as a merge request with a vote.
        /// </summary>
        async Task<PullRequestState> ConvertPr(Repository repository, PullRequest pullRequest, bool isIncoming)
        {
            var reviews = await client.PullRequest.Review.GetAll(repository.Owner.Login, repository.Name, pullRequest.Number);
            var reviewers = pullRequest.RequestedReviewers.Concat(reviews.Select(r => r.User)).DistinctBy(u => u.Login).Select(ConvertUser).ToList();
            return new PullRequestState(pullRequest.Number.ToString(), pullRequest.Title,
                PullRequestStatus.Active,
                created: pullRequest.CreatedAt.UtcDateTime,
                pullRequest.HtmlUrl,
                createdBy: ConvertUser(pullRequest.User),
                reviewers,
                isIncoming: isIncoming,
                isOutgoing: !isIncoming,
                hasReviews: reviews.Count > 0,
                myVote: PullRequestVote.None);
        }

        static User ConvertUser(Octokit.User user) => user == null ? null : new User(user.Login, user.Name ?? user.Login);

        public override async Task VerifyConnectionSettings(GithubConnectionSettings settings)
        {
            await CreateClient(settings).User.Current();
        }

        public override void SetConnectionSettings(GithubConnectionSettings settings)
        {
            connectionSettings = settings ?? throw new ArgumentNullException(nameof(settings));
            client = CreateClient(settings);
            Log.Debug("Configuring adapter for '{0}'.", settings.ServerUrl);
        }

        /// <summary>
        /// Runs again the latest run of the workflow on the branch, as GitLab retries the last
        /// pipeline; throws when the workflow has no run there.
        /// </summary>
        public override async Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null)
        {
            var (repository, run) = (await GetRuns(await client.Repository.GetAllForCurrent()))
                .Where(r => r.Run.WorkflowId.ToString() == buildDefinitionId && r.Run.HeadBranch == branchName).OrderBy(r => r.Run.CreatedAt).Last();
            await client.Actions.Workflows.Runs.Rerun(repository.Owner.Login, repository.Name, run.Id);
        }

        public override async Task<User> GetCurrentUser()
        {
            return ConvertUser(await GetCurrentGithubUser());
        }

        /// <summary>
        /// GitHub answers 401 to a bad token; Octokit throws AuthorizationException for it.
        /// </summary>
        public async Task<Octokit.User> GetCurrentGithubUser()
        {
            if (client == null)
                throw new InvalidOperationException("Settings not configured");

            try
            {
                return await client.User.Current();
            }
            catch (AuthorizationException e)
            {
                throw new Web.Common.AuthenticationException("Authentication failed. Try reconnecting with a new token.", e);
            }
        }

        public override string DisplayName => "GitHub";

        public override async Task<ServerConnectionInfo> GetServerConnectionInfo()
        {
            var user = await GetCurrentGithubUser();
            return new ServerConnectionInfo
            {
                ServerType = "github",
                AuthenticationType = connectionSettings?.CredentialsType.ToString(),
                Url = connectionSettings?.ServerUrl,
                UserName = user.Login
            };
        }

        private GitHubClient CreateClient(GithubConnectionSettings settings)
        {
            var credentials = settings.Credentials is TokenCredentials token
                ? new Octokit.Credentials(token.Token.GetValue())
                : Octokit.Credentials.Anonymous;
            var connection = new Connection(
                new ProductHeaderValue("Jalrivan"),
                new Uri(settings.ServerUrl.TrimEnd('/') + "/"),
                new InMemoryCredentialStore(credentials),
                new HttpClientAdapter(httpClientFactory.CreateHandler),
                new SimpleJsonSerializer());
            return new GitHubClient(connection);
        }
    }
}
