// Stand-in for the maker's updates server (by default https://jalrivan.io/api/updates/notification,
// Hosts:UpdatesUrl), as Web.Controllers.Api.AppController asks it: GET /api/updates/notification with
// platform, channel, version, eap and clientId. It answers the latest version of the caller's channel
// (and of the eap channel when eap is True) where it is newer than the caller's, and 204 where none is.
// The latest version per channel, with its notes, comes from data/updates.json and POST /standin/updates.
namespace StandIns;

public static class UpdatesStandIn
{
    private static readonly State Data = Hosted.Seed<State>("updates", Hosted.CamelCase);

    public static void MapUpdatesStandIn(this WebApplication app)
    {
        app.MapGet("/api/updates/notification", (string platform, string channel, string version, bool? eap, string clientId) =>
        {
            lock (Data)
            {
                if (!Data.Platforms.Contains(platform ?? "") || !Data.Channels.ContainsKey(channel ?? "") || !Version.TryParse(version, out var current))
                {
                    return Results.BadRequest(new { message = $"Unknown platform '{platform}', channel '{channel}' or version '{version}'" });
                }

                Console.WriteLine($"Update check from client {clientId}: {version} on {platform}, {channel}");
                var latest = Data.Channels.Where(c => c.Key == channel || (eap == true && c.Key == "eap"))
                    .Select(c => (Channel: c.Key, c.Value.Version, c.Value.Notes)).MaxBy(c => Version.Parse(c.Version));
                return Version.Parse(latest.Version) > current
                    ? Hosted.Json(new { latest.Version, latest.Channel, latest.Notes, Message = $"Jalrivan {latest.Version} is available" }, Hosted.CamelCase)
                    : Results.NoContent();
            }
        });

        // Test control, not part of the updates server: sets a channel's latest version and notes.
        app.MapPost("/standin/updates", async (HttpRequest request, string channel) =>
        {
            var release = await Hosted.Body<Release>(request, Hosted.CamelCase);
            lock (Data)
            {
                Data.Channels[channel] = release;
                return Hosted.Json(Data, Hosted.CamelCase);
            }
        });
    }

    private sealed class State
    {
        public List<string> Platforms { get; set; } = new();
        public Dictionary<string, Release> Channels { get; set; } = new();
    }

    private sealed class Release
    {
        public string Version { get; set; }
        public string Notes { get; set; }
    }
}
