using Jalrivan.Common;

namespace Web.Services
{
    public interface ILogManagementService : IService
    {
    }
}
