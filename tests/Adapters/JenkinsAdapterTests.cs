using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.Http;
using Web.Models;
using Web.Services.Builds;
using Web.Services.Jenkins;
using Xunit;

namespace Jalrivan.Tests.Adapters;

public class JenkinsAdapterTests
{
    private const string MultiBranchClass = "org.jenkinsci.plugins.workflow.multibranch.WorkflowMultiBranchProject";

    // 2024-01-02T03:04:05Z and a build of 90 s
    private const long Started = 1704164645000;

    private static string Build(int number, string result, bool building, string branch) =>
        $$$"""{"number":{{{number}}},"result":{{{(result == null ? "null" : "\"" + result + "\"")}}},"building":{{{(building ? "true" : "false")}}},"timestamp":{{{Started + number}}},"duration":{{{(building ? 0 : 90000)}}},"actions":[{},{"lastBuiltRevision":{"branch":[{"name":"refs/remotes/origin/{{{branch}}}"}]}}]}""";
    private static async Task<(LocalServer Server, JenkinsAdapter Adapter)> Start()
    {
        var branches = $$"""
            [{"_class":"org.jenkinsci.plugins.workflow.job.WorkflowJob","name":"main","displayName":"main","buildable":true,"builds":[{{Build(2, null, true, "main")}},{{Build(1, "SUCCESS", false, "main")}}]},
             {"_class":"org.jenkinsci.plugins.workflow.job.WorkflowJob","name":"feature%2Fx","displayName":"feature/x","buildable":true,"builds":[{{Build(1, "FAILURE", false, "feature/x")}}]}]
            """;
        var server = await LocalServer.Start(context =>
        {
            context.Response.Headers["X-Jenkins"] = "2.440";
            context.Response.Headers["X-Instance-Identity"] = "identity";
            var path = context.Request.Path.Value;
            if (path == "/api/json")
                return context.Response.WriteAsync($$"""{"jobs":[{"_class":"{{MultiBranchClass}}","name":"multi","url":"http://jenkins/job/multi/","buildable":false,"jobs":{{branches}}}]}""");
            if (path == "/job/multi/api/json")
                return context.Response.WriteAsync($$"""{"_class":"{{MultiBranchClass}}","name":"multi","displayName":"multi","buildable":false,"jobs":{{branches}}}""");
            return context.Response.WriteAsync("{}");
        });
        var (configuration, httpClients) = LocalServer.AdapterServices();
        var adapter = new JenkinsAdapter(configuration, "jenkins-test", httpClients);
        adapter.SetConnectionSettings(new JenkinsConnectionSettings { ServerUrl = server.Url });
        return (server, adapter);
    }

    private static ServerStateRequest Request() => StateUtils.GetSingleBuildDefintionRequest("jenkins", "default", "multi");

    [Fact]
    public async Task AMultiBranchJobIsOneDefinitionWithABranchPerSubJob()
    {
        var (server, adapter) = await Start();
        await using var _ = server;

        var metadata = await adapter.GetMetadata(CancellationToken.None);
        var state = await adapter.GetState(Request(), CancellationToken.None);

        Assert.Equal("multi", Assert.Single(metadata.Spaces.Single().BuildDefinitions).Id);
        var definition = Assert.Single(state.Spaces.Single().BuildDefinitions);
        Assert.Equal(new[] { "feature/x", "main" }, definition.Branches.Select(b => b.Id).OrderBy(b => b));
        Assert.Contains("GET /job/multi/api/json", string.Join(" ", server.Requests.Select(r => r.Split('?')[0])));
    }

    [Fact]
    public async Task EpochMillisecondTimesGiveStartAndFinishAndARunningBuildHasNoFinish()
    {
        var (server, adapter) = await Start();
        await using var _ = server;

        var state = await adapter.GetState(Request(), CancellationToken.None);

        var builds = state.Spaces.Single().BuildDefinitions.Single().Branches.Single(b => b.Id == "main").Builds;
        var start = DateTimeOffset.FromUnixTimeMilliseconds(Started + 1).LocalDateTime;
        Assert.Equal(start, builds[0].StartTime);
        Assert.Equal(start.AddSeconds(90), builds[0].FinishTime);
        Assert.Equal(BuildStatus.Running, builds[1].Status);
        Assert.Null(builds[1].FinishTime);
    }
}
