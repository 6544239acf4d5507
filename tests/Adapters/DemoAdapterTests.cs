using Web.Models;
using Web.Services.Demo;
using Xunit;

namespace Jalrivan.Tests.Adapters;

public class DemoAdapterTests
{
    [Fact]
    public async Task TheStateHoldsWhatIsRequestedAndTheGeneratedReleasesStayTheSame()
    {
        var adapter = new DemoAdapter("demo-test");
        var request = new ServerStateRequest
        {
            Id = "demo",
            Spaces = new List<SpaceStateRequest>
            {
                new()
                {
                    Id = "fabricat",
                    BuildDefinitions = new List<BuildDefinitionRequest> { new() { Id = "gated" } },
                    WorkItemQueries = new List<WorkItemQueryRequest> { new() { Id = "mybugs" } },
                    ReleaseDefinitions = new List<ReleaseDefinitionRequest> { new() { Id = "rd-7" } }
                }
            }
        };

        var first = (await adapter.GetState(request, CancellationToken.None)).Spaces.Single();
        var second = (await adapter.GetState(request, CancellationToken.None)).Spaces.Single();

        Assert.Equal("gated", first.BuildDefinitions.Single().Id);
        Assert.Equal("mybugs", first.WorkItemQueries.Single().Id);
        Assert.Equal(
            first.ReleaseDefinitions.Single().Releases.SelectMany(r => r.Environments).Select(e => e.Status),
            second.ReleaseDefinitions.Single().Releases.SelectMany(r => r.Environments).Select(e => e.Status));
    }
}
