using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Service.Clients;

namespace Web.Services
{
    /// <summary>
    /// The untyped cloud-service client: callers name the path ("/api/v2.0/teamState/GetTeamState"),
    /// and the request, JSON and error reply are handled as for the typed clients.
    /// </summary>
    public class JalrivanServiceClient : ServiceClientBase, IJalrivanServiceClient
    {
        public JalrivanServiceClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        public Task<T> ApiGet<T>(string uri) => this.ApiGet<T>(uri, CancellationToken.None);

        public Task<T> ApiGet<T>(string uri, CancellationToken cancellationToken) => this.SendAsync<T>(HttpMethod.Get, uri.TrimStart('/'), null, cancellationToken);

        public Task ApiPost(string uri, object body) => this.SendAsync(HttpMethod.Post, uri.TrimStart('/'), body, null, CancellationToken.None);

        public Task<T> ApiPost<T>(string uri, object body) => this.ApiPost<T>(uri, body, CancellationToken.None);

        public Task<T> ApiPost<T>(string uri, object body, CancellationToken cancellationToken) => this.SendAsync<T>(HttpMethod.Post, uri.TrimStart('/'), body, cancellationToken);
    }
}
