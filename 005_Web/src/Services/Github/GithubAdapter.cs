using System;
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
    /// Reads the signed-in GitHub user through Octokit with the token of the connection settings.
    /// The module has no spaces: its metadata carries only the user, and its state is empty.
    /// </summary>
    public class GithubAdapter : ServerAdapterBase<GithubConnectionSettings>
    {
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

        public override async Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken)
        {
            var user = await GetCurrentUser();
            return new ServerMetadata("github", "github", "GitHub", connectionSettings.ServerUrl, user, Array.Empty<SpaceMetadata>(), true, null);
        }

        public override Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken)
        {
            return Task.FromResult(new ServerState("github", "github", Array.Empty<SpaceState>()));
        }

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

        public override Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null)
        {
            throw new NotSupportedException();
        }

        public override async Task<User> GetCurrentUser()
        {
            var githubUser = await GetCurrentGithubUser();
            return new User(githubUser.Login, githubUser.Name ?? githubUser.Login);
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

        public override Task<ServerConnectionInfo> GetServerConnectionInfo()
        {
            return Task.FromResult(new ServerConnectionInfo
            {
                ServerType = "github",
                AuthenticationType = connectionSettings?.CredentialsType.ToString(),
                Url = connectionSettings?.ServerUrl
            });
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
