using Jalrivan.Common;

namespace Web.Services.Builds
{
    public interface IFocusEnderService : IService
    {
    }
}
