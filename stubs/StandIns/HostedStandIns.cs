// Plumbing shared by the stand-ins of the hosted build and work-item servers (TravisStandIn.cs,
// GithubStandIn.cs, AppVeyorStandIn.cs, GitlabStandIn.cs, JiraStandIn.cs, CompatibleServerStandIn.cs):
// the seed file each starts from, JSON replies in the naming of the server it plays, the credential
// of the Authorization header, and ETag/304 for replies that a client may already hold.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace StandIns;

internal static class Hosted
{
    public static readonly JsonSerializerSettings CamelCase = Settings(new CamelCaseNamingStrategy());
    public static readonly JsonSerializerSettings SnakeCase = Settings(new SnakeCaseNamingStrategy());

    private static JsonSerializerSettings Settings(NamingStrategy naming) => new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = naming },
        NullValueHandling = NullValueHandling.Ignore,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
    };

    /// <summary>
    /// The state a stand-in starts from: data/{kind}.json, shipped next to the program.
    /// </summary>
    public static T Seed<T>(string kind, JsonSerializerSettings json) =>
        JsonConvert.DeserializeObject<T>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", kind + ".json")), json);

    public static async Task<T> Body<T>(HttpRequest request, JsonSerializerSettings json) =>
        JsonConvert.DeserializeObject<T>(await new StreamReader(request.Body).ReadToEndAsync(), json);

    public static IResult Json(object value, JsonSerializerSettings json, int status = StatusCodes.Status200OK) =>
        Results.Text(JsonConvert.SerializeObject(value, json), "application/json", statusCode: status);

    /// <summary>
    /// The caller's answer as JSON: refused when no caller is known, 404 when there is no answer.
    /// </summary>
    public static IResult Answer<TCaller>(TCaller caller, Func<TCaller, object> answer, JsonSerializerSettings json, int refusedStatus, object refusal, object notFound)
    {
        if (caller == null)
        {
            return Json(refusal, json, refusedStatus);
        }

        var reply = answer(caller);
        return reply as IResult ?? (reply == null ? Json(notFound, json, StatusCodes.Status404NotFound) : Json(reply, json));
    }

    /// <summary>
    /// The value as JSON with an ETag computed from it, or 304 when the request names that ETag.
    /// </summary>
    public static IResult Tagged(HttpRequest request, object value, JsonSerializerSettings json)
    {
        var text = JsonConvert.SerializeObject(value, json);
        var etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16] + "\"";
        request.HttpContext.Response.Headers.ETag = etag;
        return request.Headers.IfNoneMatch.Contains(etag) ? Results.StatusCode(StatusCodes.Status304NotModified) : Results.Text(text, "application/json");
    }

    /// <summary>
    /// What follows scheme in the Authorization header ("user:password" for Basic), or null.
    /// </summary>
    public static string Credential(HttpRequest request, string scheme)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith(scheme + " ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var value = header[(scheme.Length + 1)..].Trim();
        return scheme == "Basic" ? Encoding.UTF8.GetString(Convert.FromBase64String(value)) : value;
    }

    /// <summary>
    /// The address the caller reached the stand-in at, with prefix: the base of the web links it hands out.
    /// </summary>
    public static string Base(HttpRequest request, string prefix) => $"{request.Scheme}://{request.Host}{prefix}";
}
