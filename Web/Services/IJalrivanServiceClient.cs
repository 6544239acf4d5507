/*
 * Sends typed GET and POST calls to the service by URI string, with optional cancellation; one
 * POST overload returns no value.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Web.Services
{
    public interface IJalrivanServiceClient
    {
        Task<T> ApiGet<T>(string uri);
        Task<T> ApiGet<T>(string uri, CancellationToken cancellationToken);
        Task ApiPost(string uri, object body);
        Task<T> ApiPost<T>(string uri, object body);
        Task<T> ApiPost<T>(string uri, object body, CancellationToken cancellationToken);
    }
}
