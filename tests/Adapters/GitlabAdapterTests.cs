using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.Http;
using Web.Models;
using Web.Services.Builds;
using Web.Services.Gitlab;
using Xunit;

namespace Jalrivan.Tests.Adapters;

public class GitlabAdapterTests
{
    [Fact]
    public async Task KeptResponsesAreRevalidatedAndA304IsAnsweredFromThem()
    {
        await using var server = await LocalServer.Start(context =>
        {
            var etag = "\"" + context.Request.QueryString.Value.GetHashCode() + "\"";
            if (context.Request.Headers.IfNoneMatch == etag)
            {
                context.Response.StatusCode = 304;
                return Task.CompletedTask;
            }
            context.Response.Headers.ETag = etag;
            return context.Response.WriteAsync("""
                {"data":{"currentUser":{"id":"gid://gitlab/User/5","name":"Ann"},"projects":{"nodes":[
                 {"id":"gid://gitlab/Project/9","name":"app","webUrl":"http://gl/g/app","pipelines":{"nodes":[{"id":"gid://gitlab/Ci::Pipeline/3","status":"FAILED","ref":"main"}]}}],
                 "pageInfo":{"hasNextPage":false}}}}
                """);
        });
        var (configuration, httpClients) = LocalServer.AdapterServices();
        var adapter = new GitlabAdapter(configuration, "gitlab-test", httpClients);
        adapter.SetConnectionSettings(new GitlabConnectionSettings { ServerUrl = server.Url, Token = new TokenCredentials("token") });
        var request = StateUtils.GetSingleBuildDefintionRequest("gitlab", GitlabAdapter.BuildSpaceId, "9");

        await adapter.GetState(request, CancellationToken.None);
        var firstRound = server.Requests.Count;
        var state = await adapter.GetState(request, CancellationToken.None);

        var build = state.Spaces.Single(s => s.Id == GitlabAdapter.BuildSpaceId).BuildDefinitions.Single().Branches.Single().Builds.Single();
        Assert.Equal(BuildStatus.Failed, build.Status);
        Assert.All(server.RequestHeaders.Skip(firstRound), h => Assert.NotEmpty(h.IfNoneMatch.ToString()));
    }
}
