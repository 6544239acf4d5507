/*
 * Holds two intervals in seconds, a polling period and an investigation resume expiration. Both
 * are set once in the constructor and stored as given, with no range check.
 */
using Web.Services;

namespace Web.ViewModels
{
    public class DashboardSettingsViewModel
    {
        public DashboardSettingsViewModel(int pollingPeriodSeconds, int investigationResumeExpirationSeconds)
        {
            PollingPeriodSeconds = pollingPeriodSeconds;
            InvestigationResumeExpirationSeconds = investigationResumeExpirationSeconds;
        }

        public int PollingPeriodSeconds { get; private set; }

        public int InvestigationResumeExpirationSeconds { get; private set; }
    }
}
