using System.Net;
using System.Text;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Service.Clients;
using Jalrivan.Tests.Libraries;
using Xunit;

namespace Jalrivan.Tests.Clients;

/// <summary>
/// Stands for the cloud service: records each request and answers with the queued replies.
/// </summary>
internal class RecordingAnswer : HttpMessageHandler
{
    public const string BaseUrl = "http://127.0.0.1:5020/";

    private readonly Queue<(HttpStatusCode Status, string Body)> replies = new();

    public List<(HttpMethod Method, string Url)> Requests { get; } = new();

    public RecordingAnswer Reply(HttpStatusCode status, string body = "")
    {
        replies.Enqueue((status, body));
        return this;
    }

    public HttpClient Client() => new(this);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add((request.Method, request.RequestUri!.ToString()));
        var (status, reply) = replies.Dequeue();
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") });
    }
}

public class ServiceClientsTests
{
    private const string Api = RecordingAnswer.BaseUrl + "api/";

    public ServiceClientsTests()
    {
        TestJson.EnsureInitialized();
    }

    /// <summary>
    /// The service's own errors (a JSON error body) are checked by the cloud job tests; this is the other branch.
    /// </summary>
    [Fact]
    public async Task AnErrorReplyWithoutAnErrorBodyBecomesAServiceExceptionWithTheStatus()
    {
        var answer = new RecordingAnswer().Reply(HttpStatusCode.BadGateway, "upstream down");

        var error = await Assert.ThrowsAsync<ServiceException>(() =>
            new CommentsClient(RecordingAnswer.BaseUrl, answer.Client()).DeleteCommentAsync(Guid.Empty));

        Assert.Equal(Api + "v1.0/comments/DeleteComment?commentId=" + Guid.Empty, answer.Requests[0].Url);
        Assert.Equal((HttpStatusCode.BadGateway, "BadGateway", "upstream down"), (error.HttpStatusCode, error.ErrorCode, error.Message));
    }
}
