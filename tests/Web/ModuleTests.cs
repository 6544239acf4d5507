using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Entities.Uri.V1;
using Newtonsoft.Json;
using Web.Services;
using Web.Services.Exporter;
using Web.ViewModels;
using Xunit;

namespace Jalrivan.Tests.Web;

public class ModuleTests
{
    internal static async Task<IServerManager> AddTrackedDemo(TestModules host)
    {
        var demo = host.Modules.AddServer("demo");
        var settings = await demo.GetMonitoringSettings();
        foreach (var definition in settings.Spaces.SelectMany(s => s.BuildDefinitions))
        {
            definition.IsTracked = true;
        }

        await demo.SetMonitoringSettings(settings);
        return demo;
    }

    [Fact]
    public async Task ExportedModulesComeBackOnImportWithoutCredentialsUnlessTheSameConnectionIsThere()
    {
        var host = new TestModules();
        var module = host.Modules.AddServer("tfs");
        await module.SetConnectionSettings(new TfsConnectionSettings { CollectionUrl = "http://tfs/", Credentials = new PasswordCredentials("me", "secret") }, skipVerification: true);
        var options = new ImportExportOptions { AppSettings = true, DashboardSettings = true };

        var json = JsonConvert.SerializeObject(new SettingsExporter(host.Configuration).Export(options), JsonSerializerUtils.FormattedSettings);
        Assert.DoesNotContain("secret", json);

        var other = new TestModules();
        new SettingsExporter(other.Configuration).Import(JsonConvert.DeserializeObject<ExportedSettings>(json, JsonSerializerUtils.FormattedSettings), options);
        other.Modules.Restart();
        var imported = Assert.Single(other.Modules.GetServersIncludingNotConfigured());
        Assert.Equal(module.InstanceId, imported.InstanceId);
        var connection = Assert.IsType<TfsConnectionSettings>(imported.GetConnectionSettings());
        Assert.Equal(("http://tfs/", null), (connection.CollectionUrl, connection.Credentials));

        new SettingsExporter(host.Configuration).Import(JsonConvert.DeserializeObject<ExportedSettings>(json, JsonSerializerUtils.FormattedSettings), options);
        var kept = (TfsConnectionSettings)host.Configuration.GetOrCreateSettings<Jalrivan.Entities.Monitoring.V2.ServerSettings>(ServerManager.GetSettingsKey("tfs", module.InstanceId)).Connection;
        Assert.Equal("secret", ((PasswordCredentials)kept.Credentials).Password.GetValue());
    }
}

public class EntityRuleFilterTests
{
    [Fact]
    public async Task RulesMatchBySeverityAndBranch()
    {
        var demo = await ModuleTests.AddTrackedDemo(new TestModules());
        var entities = (await demo.GetServerViewModel()).State.Entities;
        var filter = new global::Web.Services.ActionCenter.EntityRuleFilter();
        var context = new global::Web.Services.ActionCenter.EntityFilterContext(new Microsoft.AspNetCore.Authentication.SystemClock());
        bool Matches(string entity, Severity? min = null, string branchRegex = null, bool invert = false) =>
            filter.MatchesFilter(entities.Single(e => e.Uri.ToString().EndsWith(entity)), new()
            {
                CommonEntityFilter = new() { MinSeverity = min },
                BuildFilter = new() { BranchFilterRegex = branchRegex, InvertBranchFilterRegex = invert },
            }, context);

        Assert.True(Matches("ext/~all", Severity.Critical));
        Assert.False(Matches("web/~all", Severity.Critical));
        Assert.True(Matches("integration/master", branchRegex: "^MASTER$"));
        Assert.False(Matches("integration/master", branchRegex: "^master$", invert: true));
        Assert.True(Matches("web/~all", branchRegex: "^nothing$"));
    }
}

public class ConfigurationTests
{
    [Fact]
    public void SettingsAreReadBackAfterARestartWithProtectedValuesEncryptedOnDisk()
    {
        var host = new TestModules();
        Assert.True(host.Configuration.IsFirstStart);
        var app = host.Configuration.GetOrCreateSettings<AppSettings>();
        app.ClientSecret = new Jalrivan.Entities.Common.V1.ProtectedString("s3cret");
        app.ProxyUrl = "http://proxy.local:8080/";
        host.Configuration.SaveSettings(app);

        Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(host.Configuration.DataFolder, "settings", "App.json")));
        var again = host.Restart().Configuration;
        Assert.False(again.IsFirstStart);
        var read = again.GetOrCreateSettings<AppSettings>();
        Assert.Equal(("s3cret", "http://proxy.local:8080/", host.Configuration.ClientId), (read.ClientSecret.GetValue(), read.ProxyUrl, again.ClientId));
    }
}
