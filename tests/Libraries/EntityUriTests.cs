using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Uri.V1;
using Newtonsoft.Json;
using Xunit;

namespace Jalrivan.Tests.Libraries;

public class EntityUriTests
{
    private static readonly SpaceUri Space = new ServerTypeUri("tfs").AddServer("a/b server").AddSpace("Project 1");

    [Fact]
    public void EveryKindOfUriReadsBackAsItselfFromItsString()
    {
        var definition = Space.AddBuildDefinitionSection().AddBuildDefinition("42");
        var release = Space.AddReleaseDefinitionSection().AddReleaseDefinition("7").AddRelease("7.1");
        EntityUri[] uris =
        {
            Space.Server.ServerType, Space.Server, Space,
            definition.AddBranch("refs/heads/main").AddBuild("100"),
            release.AddEnvironment("prod"),
            Space.AddWorkItemQuerySection().AddWorkItemQuery("q%1"),
            Space.AddWorkItemSection().AddWorkItem("5"),
            Space.AddTeamMemberSection().AddTeamMember("jo"),
            Space.AddPullRequestSection().AddPullRequest("3"),
        };

        foreach (var uri in uris)
        {
            var parsed = EntityUri.Create(uri.ToString());
            Assert.IsType(uri.GetType(), parsed);
            Assert.Equal(uri, parsed);
            Assert.Equal(uri.GetHashCode(), parsed.GetHashCode());
            Assert.Equal(uri.Id, parsed.Id);
        }
    }

    [Fact]
    public void UrisAreEqualOnlyWithTheSamePathAndType()
    {
        var branch = Space.AddBuildDefinitionSection().AddBuildDefinition("42").AddBranch("main");
        var sameBranch = new ServerTypeUri("tfs").AddServer("a/b server").AddSpace("Project 1")
            .AddBuildDefinitionSection().AddBuildDefinition("42").AddBranch("main");
        var otherServer = new ServerTypeUri("tfs").AddServer("other").AddSpace("Project 1")
            .AddBuildDefinitionSection().AddBuildDefinition("42").AddBranch("main");

        Assert.Equal(branch, sameBranch);
        Assert.NotEqual(branch, otherServer);
        Assert.NotEqual<EntityUri>(Space.AddWorkItemSection().AddWorkItem("1"), Space.AddWorkItemQuerySection().AddWorkItemQuery("1"));
        Assert.Equal(Space, branch.GetAncestorOfType<SpaceUri>());
        Assert.Equal(branch, branch.GetAncestorOrSelfOfType<BuildBranchUri>());
        Assert.Equal(6, branch.GetSelfWithAncestors().Count());
    }

    [Fact]
    public void AStringOfNoKnownShapeIsRefused()
    {
        Assert.Throws<FormatException>(() => EntityUri.Create("tfs/server/space/NoSuchSection/1"));
    }

    [Fact]
    public void UrisAreWrittenToJsonAsTheirString()
    {
        var uri = Space.AddBuildDefinitionSection().AddBuildDefinition("42");
        var json = JsonConvert.SerializeObject(new Activity { TargetUri = uri });

        Assert.Contains($"\"TargetUri\":\"{uri}\"", json);
        Assert.Equal(uri, JsonConvert.DeserializeObject<Activity>(json).TargetUri);
    }
}
