using Jalrivan.Entities.Monitoring.V2;
using Xunit;

namespace Jalrivan.Tests.Libraries;

public class MonitoringSettingsMergeTests
{
    [Fact]
    public void SettingsAreMergedByIdDownToTheBranches()
    {
        var mine = new ServerMonitoringSettings
        {
            Spaces =
            {
                new SpaceMonitoringSettings
                {
                    Id = "s1", Category = "mine",
                    BuildDefinitions = new()
                    {
                        new() { Id = "d1", Name = "Mine", IsTracked = false, Category = "c1",
                                Branches = new() { new() { Id = "main", IsTracked = null } } },
                        new() { Id = "d2", IsTracked = false },
                    },
                },
            },
        };
        var theirs = new ServerMonitoringSettings
        {
            Spaces =
            {
                new SpaceMonitoringSettings
                {
                    Id = "s1", Category = "theirs",
                    BuildDefinitions = new()
                    {
                        new() { Id = "d1", Name = "Theirs", IsTracked = true, Category = "c2",
                                Branches = new() { new() { Id = "main", IsTracked = true }, new() { Id = "dev" } } },
                        new() { Id = "d3", IsTracked = true },
                    },
                },
                new SpaceMonitoringSettings { Id = "s2" },
            },
        };

        var merged = mine.Merge(theirs);

        Assert.Equal(new[] { "s1", "s2" }, merged.Spaces.Select(s => s.Id));
        var space = merged.Spaces[0];
        Assert.Equal("mine", space.Category);
        Assert.Equal(new[] { "d1", "d2", "d3" }, space.BuildDefinitions.Select(d => d.Id));
        var d1 = space.BuildDefinitions[0];
        Assert.Equal(("Mine", "c1", (bool?)true), (d1.Name, d1.Category, d1.IsTracked));
        Assert.Equal(new[] { "main", "dev" }, d1.Branches.Select(b => b.Id));
        Assert.True(d1.Branches[0].IsTracked);
        Assert.Null(d1.Branches[1].IsTracked);
        Assert.False(space.BuildDefinitions[1].IsTracked);
    }
}
