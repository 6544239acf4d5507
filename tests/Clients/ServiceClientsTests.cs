using System.Net;
using System.Text;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Messages;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Entities.Uri.V1;
using Jalrivan.Service.Clients;
using Jalrivan.Tests.Libraries;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalrivan.Tests.Clients;

/// <summary>
/// Stands for the cloud service: records each request and answers with the queued replies.
/// </summary>
internal class RecordingAnswer : HttpMessageHandler
{
    public const string BaseUrl = "http://127.0.0.1:5020/";

    private readonly Queue<(HttpStatusCode Status, string Body)> replies = new();

    public List<(HttpMethod Method, string Url, string Body, HttpRequestMessage Request)> Requests { get; } = new();

    public RecordingAnswer Reply(HttpStatusCode status, string body = "")
    {
        replies.Enqueue((status, body));
        return this;
    }

    public HttpClient Client() => new(this);

    public JObject Body(int index) => JObject.Parse(Requests[index].Body);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request.Method, request.RequestUri!.ToString(), body, request));
        var (status, reply) = replies.Dequeue();
        return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
    }
}

public class ServiceClientsTests
{
    private const string Api = RecordingAnswer.BaseUrl + "api/";
    private static readonly EntityUri Target = new ServerTypeUri("tfs").AddServer("s1").AddSpace("Project 1");

    public ServiceClientsTests()
    {
        TestJson.EnsureInitialized();
    }

    [Fact]
    public async Task SignInStartsAndCompletesThroughTheAccountRoutes()
    {
        var userId = Guid.NewGuid();
        var answer = new RecordingAnswer().Reply(HttpStatusCode.OK)
            .Reply(HttpStatusCode.OK, $"{{\"userId\":\"{userId}\",\"email\":\"jo@example.com\",\"isNewUser\":true}}");
        var client = new AccountApi30Client(RecordingAnswer.BaseUrl, answer.Client());
        client.PrepareRequest += (_, e) => e.Request.Headers.Add("X-Client-Id", "c1");

        await client.StartSignInAsync(new SignInRequest { Email = "jo@example.com", SignInType = SignInType.Web });
        var completed = await client.CompleteSignInAsync(new CompleteSignInRequest { VerificationCode = "123456" });

        Assert.Equal((HttpMethod.Post, Api + "v3.0/account/StartSignIn"), (answer.Requests[0].Method, answer.Requests[0].Url));
        Assert.Equal("jo@example.com", (string)answer.Body(0)["email"]);
        Assert.Equal("Web", (string)answer.Body(0)["signInType"]);
        Assert.Equal("c1", answer.Requests[0].Request.Headers.GetValues("X-Client-Id").Single());
        Assert.Equal((HttpMethod.Post, Api + "v3.0/account/CompleteSignIn"), (answer.Requests[1].Method, answer.Requests[1].Url));
        Assert.Equal("123456", (string)answer.Body(1)["verificationCode"]);
        Assert.Equal(userId, completed.UserId);
        Assert.True(completed.IsNewUser);
    }

    [Fact]
    public async Task CreateActivitySendsTheActivityAndReadsWhatTheServiceFilledIn()
    {
        var id = Guid.NewGuid();
        var answer = new RecordingAnswer().Reply(HttpStatusCode.OK, $"{{\"id\":\"{id}\",\"type\":\"Investigate\",\"inProgress\":true,\"user\":{{\"email\":\"jo@example.com\"}}}}");

        var created = await new ActivitiesClient(RecordingAnswer.BaseUrl, answer.Client())
            .CreateActivityAsync(new Activity { Type = ActivityType.Investigate, TargetUri = Target });

        Assert.Equal((HttpMethod.Post, Api + "v1.0/activities/CreateActivity"), (answer.Requests[0].Method, answer.Requests[0].Url));
        Assert.Equal("Investigate", (string)answer.Body(0)["type"]);
        Assert.Equal(Target.ToString(), (string)answer.Body(0)["targetUri"]);
        Assert.Equal(id, created.Id);
        Assert.True(created.InProgress);
        Assert.Equal("jo@example.com", created.User.Email);
    }

    [Fact]
    public async Task CreateCommentSendsTheCommentAndReadsWhatTheServiceFilledIn()
    {
        var id = Guid.NewGuid();
        var answer = new RecordingAnswer().Reply(HttpStatusCode.OK, $"{{\"id\":\"{id}\",\"message\":\"on it\",\"author\":{{\"email\":\"jo@example.com\"}}}}");

        var created = await new CommentsClient(RecordingAnswer.BaseUrl, answer.Client())
            .CreateCommentAsync(new Comment { TargetUri = Target, Message = "on it" });

        Assert.Equal((HttpMethod.Post, Api + "v1.0/comments/CreateComment"), (answer.Requests[0].Method, answer.Requests[0].Url));
        Assert.Equal("on it", (string)answer.Body(0)["message"]);
        Assert.Equal(Target.ToString(), (string)answer.Body(0)["targetUri"]);
        Assert.Equal(id, created.Id);
        Assert.Equal("jo@example.com", created.Author.Email);
    }

    [Fact]
    public async Task UpdateRegistrationSendsTheRegistrationAndTakesAnEmptyReply()
    {
        var clientId = Guid.NewGuid();
        var answer = new RecordingAnswer().Reply(HttpStatusCode.NoContent);

        await new ClientsClient(RecordingAnswer.BaseUrl, answer.Client())
            .UpdateRegistrationAsync(new UpdateClientRegistrationMessage { ClientId = clientId, ClientSecret = "s", AppVersion = "1.2", IsTest = true });

        Assert.Equal((HttpMethod.Post, Api + "v1.0/clients/UpdateRegistration"), (answer.Requests[0].Method, answer.Requests[0].Url));
        Assert.Equal(clientId, (Guid)answer.Body(0)["clientId"]);
        Assert.Equal("1.2", (string)answer.Body(0)["appVersion"]);
        Assert.True((bool)answer.Body(0)["isTest"]);
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "{\"error\":{\"code\":\"Forbidden\",\"message\":\"Not yours\"}}", "Forbidden", "Not yours")]
    [InlineData(HttpStatusCode.BadGateway, "upstream down", "BadGateway", "upstream down")]
    public async Task AnErrorReplyBecomesAServiceExceptionWithTheStatusAndCode(HttpStatusCode status, string reply, string code, string message)
    {
        var answer = new RecordingAnswer().Reply(status, reply);

        var error = await Assert.ThrowsAsync<ServiceException>(() =>
            new CommentsClient(RecordingAnswer.BaseUrl, answer.Client()).DeleteCommentAsync(Guid.Empty));

        Assert.Equal(Api + "v1.0/comments/DeleteComment?commentId=" + Guid.Empty, answer.Requests[0].Url);
        Assert.Equal((status, code, message), (error.HttpStatusCode, error.ErrorCode, error.Message));
    }
}
