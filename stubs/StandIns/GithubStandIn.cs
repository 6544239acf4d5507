// Stand-in for the GitHub REST API (api.github.com) as Web.Services.Github.GithubAdapter reads it through
// Octokit, under /github/ (the connection's server URL): GET user, the signed-in user of a token. The
// users and their tokens are those of data/github.json and of POST /standin/github/users; a token the
// cloud service's OAuth broker issued (CloudService.IssuedTokens) belongs to the first user. Travis's
// stand-in asks it whose a GitHub token is.
namespace StandIns;

public static class GithubStandIn
{
    private static readonly State Data = Hosted.Seed<State>("github", Hosted.SnakeCase);

    public static void MapGithubStandIn(this WebApplication app)
    {
        app.MapGet("/github/user", async (HttpRequest request) =>
        {
            var user = await UserOf(Hosted.Credential(request, "token") ?? Hosted.Credential(request, "Bearer"));
            return Hosted.Answer(user, u => new { u.Login, u.Id, u.Name, u.Email, Type = "User", Url = Hosted.Base(request, "/github/users/") + u.Login },
                Hosted.SnakeCase, StatusCodes.Status401Unauthorized, new { Message = "Bad credentials", DocumentationUrl = "https://docs.github.com/rest" }, null);
        });

        // Test control, not part of GitHub: adds a user with the tokens it signs in with.
        app.MapPost("/standin/github/users", async (HttpRequest request) =>
        {
            var user = await Hosted.Body<User>(request, Hosted.SnakeCase);
            lock (Data)
            {
                Data.Users.Add(user);
                return Hosted.Json(user, Hosted.SnakeCase);
            }
        });
    }

    /// <summary>
    /// The GitHub login that token signs in, or null.
    /// </summary>
    public static async Task<string> LoginOf(string token) => (await UserOf(token))?.Login;

    private static async Task<User> UserOf(string token)
    {
        var issued = token != null && await CloudService.Locked(() => CloudService.IssuedTokens.Contains(token));
        lock (Data)
        {
            return Data.Users.FirstOrDefault(u => token != null && u.Tokens.Contains(token)) ?? (issued ? Data.Users.FirstOrDefault() : null);
        }
    }

    private sealed class State
    {
        public List<User> Users { get; set; } = new();
    }

    private sealed class User
    {
        public string Login { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public List<string> Tokens { get; set; } = new();
    }
}
