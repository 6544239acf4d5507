using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.Mvc;
using Web.Services;

namespace Web.Controllers
{
    /// <summary>
    /// The address is the API's: https://api.github.com, or https://[host]/api/v3 for GitHub
    /// Enterprise.
    /// </summary>
    [Route("/github/{instanceId}/[action]", Order = 1)]
    [Route("/github/[action]", Order = 2)]
    public class GithubController : TokenConnectionController<GithubConnectionSettings>
    {
        public GithubController(IServerCollectionManager serverCollectionManager) : base(serverCollectionManager)
        {
        }

        protected override string GetUrl(GithubConnectionSettings settings) => settings.ServerUrl;

        protected override void SetUrlAndToken(GithubConnectionSettings settings, string url, TokenCredentials token)
        {
            settings.ServerUrl = url;
            settings.Credentials = token;
        }
    }
}
