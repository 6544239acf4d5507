using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.Http;
using Web.Models;
using Web.Services.Builds;
using Web.Services.JalrivanProtocol;
using Xunit;

namespace Jalrivan.Tests.Adapters;

public class CompatibleServerAdapterTests
{
    [Fact]
    public async Task AnUnchangedStateComesBackAs304AndTheKeptStateIsUsed()
    {
        await using var server = await LocalServer.Start(context =>
        {
            if (context.Request.Headers.IfNoneMatch == "\"v1\"")
            {
                context.Response.StatusCode = 304;
                return Task.CompletedTask;
            }
            context.Response.Headers.ETag = "\"v1\"";
            return context.Response.WriteAsync("""
                {"protocol":"https://cib-protocol.example/protocol/v1.0/basic","id":"cs1","name":"CS","spaces":[
                 {"id":"s","name":"S","buildDefinitions":[{"id":"d","name":"D","branches":[{"id":"main","builds":[{"id":"1","status":"failed"}]}]}]}]}
                """);
        });
        var (configuration, httpClients) = LocalServer.AdapterServices();
        var adapter = new CompatibleServerAdapter(configuration, "cs-test", httpClients);
        adapter.SetConnectionSettings(new CompatibleServerConnectionSettings { Url = server.Url + "state" });
        var request = StateUtils.GetSingleBuildDefintionRequest("cs1", "s", "d");

        var first = await adapter.GetState(request, CancellationToken.None);
        var second = await adapter.GetState(request, CancellationToken.None);

        Assert.Same(first, second);
        Assert.Equal(BuildStatus.Failed, second.Spaces.Single().BuildDefinitions.Single().Branches.Single().Builds.Single().Status);
        Assert.Equal(new[] { "", "", "\"v1\"" }, server.RequestHeaders.Select(h => h.IfNoneMatch.ToString()));
    }
}
