// The stand-ins: one program that plays, on 127.0.0.1, the outside servers Jalrivan talks to and that
// can't be had here (see the README's "Stand-ins"). Each area lives in its own file and is added below
// with one Map call; start it with `dotnet run --project stubs/StandIns -- --urls http://127.0.0.1:5020`.
using Jalrivan.Common;
using Jalrivan.Entities.ActionCenter.V1;
using StandIns;

// The same JSON rules as the program's (camelCase, string enums, "$type" from the entity assembly).
JsonSerializerUtils.Initialize([typeof(Activity).Assembly]);

var builder = WebApplication.CreateBuilder(args);
// The console shows what the stand-ins print (verification codes, reports), not every request.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddSignalR().AddNewtonsoftJsonProtocol(o => JsonSerializerUtils.ApplyDefaultSettings(o.PayloadSerializerSettings));
var app = builder.Build();

// Answers once the program listens: the ready address of tests and scripts.
app.MapGet("/", () => "Jalrivan stand-ins");
app.MapCloudService();
app.MapTfs();
app.MapJenkins();
app.MapTeamCity();
app.MapTravisStandIn();
app.MapGithubStandIn();
app.MapAppVeyorStandIn();
app.MapGitlabStandIn();
app.MapJiraStandIn();
app.MapCompatibleServerStandIn();
app.MapUpdatesStandIn();

app.Run();
