using Jalrivan.Common;

namespace Web.Services
{
    public interface IStreamedRepositoryLoader : IService
    {
    }
}
