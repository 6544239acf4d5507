using Jalrivan.Common;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Events.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Newtonsoft.Json;
using Xunit;

namespace Jalrivan.Tests.Libraries;

public class JsonSettingsTests
{
    public JsonSettingsTests()
    {
        TestJson.EnsureInitialized();
    }

    [Fact]
    public void EventContentKeepsItsKnownTypeAndAnUnknownOneFallsBack()
    {
        var activity = new Activity { Id = Guid.NewGuid(), Type = ActivityType.Investigate };
        var json = JsonConvert.SerializeObject(new Event(5, EventAction.Created, activity), JsonSerializerUtils.DefaultApiSettings);

        Assert.Contains("\"$type\":\"Jalrivan.Entities.ActionCenter.V1.Activity\"", json);
        Assert.Contains("\"eventAction\":\"Created\"", json);
        var read = JsonConvert.DeserializeObject<Event>(json, JsonSerializerUtils.DefaultApiSettings);
        Assert.Equal(activity.Id, Assert.IsType<Activity>(read.Content).Id);

        var unknown = json.Replace("Jalrivan.Entities.ActionCenter.V1.Activity", "Some.Newer.Content");
        var fallback = JsonConvert.DeserializeObject<Event>(unknown, JsonSerializerUtils.DefaultApiSettings);
        Assert.IsType<UnknownEventContent>(fallback.Content);
        Assert.Equal(5, fallback.Revision);
    }

    [Fact]
    public void SpaceNotificationSettingsReadBackEqualAndHashAlike()
    {
        var settings = new SpaceNotificationSettings
        {
            SpaceUri = new ServerTypeUri("tfs").AddServer("s").AddSpace("p"),
            TypesWithNotifications = new[] { MonitorableEntityType.BuildDefinition, MonitorableEntityType.WorkItemQuery },
        };
        var json = JsonConvert.SerializeObject(new Event(1, EventAction.Updated, settings), JsonSerializerUtils.DefaultApiSettings);
        var read = JsonConvert.DeserializeObject<Event>(json, JsonSerializerUtils.DefaultApiSettings).Content;

        Assert.Equal<object>(settings, read);
        Assert.Contains(read, new HashSet<object> { settings });
    }

    [Fact]
    public void TypeNamesOutsideTheKnownAssembliesAreRefused()
    {
        var json = "{\"$type\":\"System.IO.FileInfo\",\"fileName\":\"x\"}";

        Assert.ThrowsAny<JsonException>(() => JsonConvert.DeserializeObject<object>(json, JsonSerializerUtils.DefaultApiSettings));
        Assert.Throws<InvalidOperationException>(() => JsonSerializerUtils.Initialize(new[] { typeof(Activity).Assembly }));
    }
}

internal static class TestJson
{
    private static readonly Lazy<bool> Initialized = new(() =>
    {
        JsonSerializerUtils.Initialize(new[] { typeof(global::Web.Services.ConfigurationManager).Assembly, typeof(Activity).Assembly });
        return true;
    });

    public static void EnsureInitialized() => _ = Initialized.Value;
}
