/*
 * Creates typed service clients deriving from ServiceClientBase, or a generic client.
 */
using Jalrivan.Service.Clients;

namespace Web.Services
{
    public interface IJalrivanServiceClientFactory
    {
        T CreateClient<T>() where T : ServiceClientBase;
        IJalrivanServiceClient CreateGenericClient();
    }
}
