using System.Net;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Common.V1;
using Jalrivan.Entities.Events.V1;
using Jalrivan.Service.Clients;
using Jalrivan.Service.Clients.Events;
using Jalrivan.Tests.Libraries;
using Xunit;

namespace Jalrivan.Tests.Clients;

public class StreamedRepositoryTests
{
    private class FakeHub : IClientHubConnection
    {
        private Func<Event, Task> handler;

        public bool IsConnected => true;

        public event EventHandler<EventArgs> Reconnected { add { } remove { } }

        public Task<bool> ExecuteIfConnected(Func<IHubSender, Task> action) => Task.FromResult(false);

        public Task<IDisposable> SubscribeAndWatchEvent<TEvent>(Func<IHubSender, Task> subscribeHandler, string eventReceiverMethodName, Func<TEvent, Task> handler)
        {
            this.handler = e => handler((TEvent)(object)e);
            return Task.FromResult<IDisposable>(null);
        }

        public Task Raise(long revision, EventAction action, Guid id, string message) => handler(new Event(revision, action, new Comment { Id = id, Message = message }));
    }

    private class Repository(FakeHub hub, Func<Task<IRevisioned<Comment[]>>> snapshot) : StreamedRepository<Comment, Guid>(hub)
    {
        protected override Task<IRevisioned<Comment[]>> GetSnapshot() => snapshot();

        protected override Guid GetKey(Comment entity) => entity.Id;
    }

    [Fact]
    public async Task AFailedReloadOrAnUnknownQueuedEventLeavesTheRepositoryLoadable()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        var hub = new FakeHub();
        Comment[] comments = { new() { Id = a, Message = "a" } };
        var repository = new Repository(hub, async () =>
        {
            await hub.Raise(6, (EventAction)9, a, "unknown");
            await hub.Raise(7, EventAction.Updated, b, "b");
            return new Revisioned<Comment[]>(comments, 5);
        });
        string Messages() => string.Join(",", repository.GetAllOrEmptyIfNotLoaded().Select(c => c.Message).Order());

        await repository.Load();
        Assert.Equal("a,b", Messages());

        comments = new Comment[] { new() { Id = a, Message = "a1" }, new() { Id = a, Message = "a2" } };
        await Assert.ThrowsAsync<ArgumentException>(() => repository.Load(forceReload: true));
        Assert.Equal("a,b", Messages());

        comments = new Comment[] { new() { Id = a, Message = "a3" } };
        await repository.Load(forceReload: true);
        Assert.Equal("a3,b", Messages());
    }

    [Fact]
    public async Task EventsApplyOnlyAboveTheRevisionReached()
    {
        TestJson.EnsureInitialized();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        var answer = new RecordingAnswer().Reply(HttpStatusCode.OK, $"{{\"revision\":5,\"content\":[{{\"id\":\"{a}\",\"message\":\"a\"}},{{\"id\":\"{b}\",\"message\":\"b\"}}]}}");
        var hub = new FakeHub();
        var repository = new CommentsStreamedRepository(hub, new CommentsClient(RecordingAnswer.BaseUrl, answer.Client()));
        var changes = new List<long>();
        repository.Changed += (_, e) => changes.Add(e.Revision);
        string Messages() => string.Join(",", repository.GetAllOrEmptyIfNotLoaded().Select(c => c.Message).Order());

        await repository.Load();
        Assert.Equal(RecordingAnswer.BaseUrl + "api/v1.0/comments/GetTeamComments", answer.Requests[0].Url);
        Assert.Equal(("a,b", 5L), (Messages(), changes.Last()));

        await hub.Raise(5, EventAction.Updated, a, "old");
        await hub.Raise(4, EventAction.Deleted, b, null);
        Assert.Equal(("a,b", 1), (Messages(), changes.Count));

        await hub.Raise(7, EventAction.Updated, a, "new");
        Assert.Equal(("b,new", 7L), (Messages(), changes.Last()));

        await hub.Raise(8, EventAction.Deleted, b, null);
        Assert.Equal(("new", 8L), (Messages(), changes.Last()));
    }
}
