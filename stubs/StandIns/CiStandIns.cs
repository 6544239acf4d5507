// What the stand-ins of the build servers (TfsStandIn.cs, JenkinsStandIn.cs, TeamCityStandIn.cs) share:
// the seed file each loads from data/, the Basic credentials of a request, lists in their query parameters,
// the root URL of a stand-in and JSON replies (camelCase, null values left out, as those servers leave them out).
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StandIns;

internal static class CiStandIns
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// data/{kind}.json under the content root (the project folder, as `dotnet run` and the tests start it).
    /// </summary>
    public static T Seed<T>(WebApplication app, string kind) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "data", kind + ".json")), Options);

    /// <summary>
    /// The user name and password of a Basic Authorization header, or null without one.
    /// </summary>
    public static (string User, string Password)? Basic(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2);
        return (pair[0], pair.Length > 1 ? pair[1] : "");
    }

    /// <summary>
    /// 401 with a Basic challenge, as the servers answer unknown credentials.
    /// </summary>
    public static IResult Unauthorized(HttpContext http, string realm)
    {
        http.Response.Headers.WWWAuthenticate = $"Basic realm=\"{realm}\"";
        return Results.Unauthorized();
    }

    /// <summary>
    /// Splits text at the commas outside brackets, e.g. "a,b[c,d]{0,5},e:(f:1)" gives a, b[c,d]{0,5}, e:(f:1).
    /// </summary>
    public static IEnumerable<string> TopLevelItems(string text)
    {
        var (depth, start) = (0, 0);
        for (var i = 0; i <= text.Length; i++)
        {
            var c = i < text.Length ? text[i] : ',';
            depth += c is '[' or '{' or '(' ? 1 : c is ']' or '}' or ')' ? -1 : 0;
            if (c == ',' && depth == 0)
            {
                yield return text[start..i];
                start = i + 1;
            }
        }
    }

    public static string Root(HttpContext http, string prefix) => $"{http.Request.Scheme}://{http.Request.Host}/{prefix}";

    public static IResult Json(object value) => Results.Json(value, Options);

    public static async Task<T> Body<T>(HttpContext http) => await http.Request.ReadFromJsonAsync<T>(Options);
}
