using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.Mvc;
using Web.Services;

namespace Web.Controllers
{
    [Route("/gitlab/{instanceId}/[action]", Order = 1)]
    [Route("/gitlab/[action]", Order = 2)]
    public class GitlabController : TokenConnectionController<GitlabConnectionSettings>
    {
        public GitlabController(IServerCollectionManager serverCollectionManager) : base(serverCollectionManager)
        {
        }

        protected override string GetUrl(GitlabConnectionSettings settings) => settings.ServerUrl;

        protected override void SetUrlAndToken(GitlabConnectionSettings settings, string url, TokenCredentials token)
        {
            settings.ServerUrl = url;
            settings.Token = token;
        }
    }
}
