/*
 * Provides the dashboard context and takes the reported server user account.
 */
using Jalrivan.Entities;
using Web.ViewModels;

namespace Web.Services
{
    public interface IDashboardContextManager
    {
        DashboardContext GetDashboardContext();
        void ReportServerUserAccount(User user);
    }
}
