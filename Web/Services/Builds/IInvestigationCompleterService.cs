using Jalrivan.Common;

namespace Web.Services.Builds
{
    public interface IInvestigationCompleterService : IService
    {
    }
}
