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
        await using var server = await Serve("""
                {"protocol":"https://cib-protocol.example/protocol/v1.0/basic","id":"cs1","name":"CS","spaces":[
                 {"id":"s","name":"S","buildDefinitions":[{"id":"d","name":"D","branches":[{"id":"main","builds":[{"id":"1","status":"failed"}]}]}]}]}
                """);
        var adapter = Adapter(server);
        var request = StateUtils.GetSingleBuildDefintionRequest("cs1", "s", "d");

        var first = await adapter.GetState(request, CancellationToken.None);
        var second = await adapter.GetState(request, CancellationToken.None);

        Assert.Same(first, second);
        Assert.Equal(BuildStatus.Failed, second.Spaces.Single().BuildDefinitions.Single().Branches.Single().Builds.Single().Status);
        Assert.Equal(new[] { "", "", "\"v1\"" }, server.RequestHeaders.Select(h => h.IfNoneMatch.ToString()));
    }

    [Fact]
    public async Task ADynamicServerGetsEachChangedRequestInFullAndASpaceWithoutDefinitionsIsNoFault()
    {
        await using var server = await Serve("""
                {"protocol":"https://cib-protocol.example/protocol/v1.0/dynamic","id":"cs1","name":"CS","spaces":[
                 {"id":"s","name":"S","buildDefinitions":[{"id":"d","name":"D"},{"id":"e","name":"E"}]},{"id":"t","name":"T","buildDefinitions":[]}]}
                """);
        var adapter = Adapter(server);
        ServerStateRequest Request(params string[] definitions) => new()
        {
            Id = "cs1",
            Spaces = [new() { Id = "s", BuildDefinitions = definitions.Select(d => new BuildDefinitionRequest { Id = d }).ToList() }, new() { Id = "t" }]
        };

        await adapter.GetState(Request("d"), CancellationToken.None);
        var state = await adapter.GetState(Request("d", "e"), CancellationToken.None);

        Assert.Equal(new[] { "d", "e" }, state.Spaces.Single(s => s.Id == "s").BuildDefinitions.Select(d => d.Id));
        Assert.Equal(new[] { "GET /state", "POST /state", "POST /state" }, server.Requests);
    }

    /// <summary>
    /// A server that answers document with ETag "v1", and 304 to a request that names it.
    /// </summary>
    private static Task<LocalServer> Serve(string document) => LocalServer.Start(context =>
    {
        if (context.Request.Headers.IfNoneMatch == "\"v1\"")
        {
            context.Response.StatusCode = 304;
            return Task.CompletedTask;
        }
        context.Response.Headers.ETag = "\"v1\"";
        return context.Response.WriteAsync(document);
    });

    private static CompatibleServerAdapter Adapter(LocalServer server)
    {
        var (configuration, httpClients) = LocalServer.AdapterServices();
        var adapter = new CompatibleServerAdapter(configuration, "cs-test", httpClients);
        adapter.SetConnectionSettings(new CompatibleServerConnectionSettings { Url = server.Url + "state" });
        return adapter;
    }
}
