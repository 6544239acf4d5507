/*
 * Holds the polling period and investigation resume expiration, in seconds, for the view.
 */
using System.Collections.Immutable;
using Web.Utils;

namespace Web.ViewModels
{
    public class SettingsViewModel
    {
        /// <summary>
        /// Values are stored as given, with no range check; the private setters leave them fixed
        /// after construction.
        /// </summary>
        public SettingsViewModel(int pollingPeriodSeconds, int investigationResumeExpirationSeconds)
        {
            PollingPeriodSeconds = pollingPeriodSeconds;
            InvestigationResumeExpirationSeconds = investigationResumeExpirationSeconds;
        }

        public int PollingPeriodSeconds { get; private set; }
        public int InvestigationResumeExpirationSeconds { get; private set; }
    }
}
