/*
 * Holds the persisted application settings stored under the key "App", with first-run defaults set
 * by the constructor. ApplicationService reads and saves this object through the configuration
 * manager. It fills in ClientSecret on start, turns EnableCEP off once ServiceBaseUrl becomes
 * non-empty, and stores the loaded user. Clone gives a shallow copy, and ToString gives a one-line
 * dump for logs.
 */
using System;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Common.V1;
using Jalrivan.Entities.Connector.V1;

namespace Web.Services
{
    [SettingsKey(AppSettings.Key)]
    public class AppSettings : ISingleInstanceSettingsBase
    {
        /// <summary>
        /// Used both as the SettingsKey attribute value and as the key ApplicationService passes to
        /// GetOrCreateSettings and SaveSettings, so all of those reads and saves share one key.
        /// </summary>
        public const string Key = "App";

        public AppSettings()
        {
            this.IsFirstRun = true;
            // Format "N" gives 32 hex digits with no hyphens; every new instance gets a fresh id.
            this.ClientId = Guid.NewGuid().ToString("N");
            this.StartWithWindows = true;
            this.DefaultPollingPeriod = TimeSpan.FromMinutes(1);
            this.MetadataPollingPeriod = TimeSpan.FromMinutes(30);
            this.AllowUntrustedCertificatesForLocalDomains = true;
            this.FocusModeDuration = TimeSpan.FromHours(12);
            this.CreationDate = DateTime.UtcNow;
            this.InvestigationResumeExpiration = TimeSpan.FromDays(3);
            // ServiceBaseUrl has not been assigned yet at this point, so it is null and EnableCEP
            // starts as true; ApplicationService sets it to false once a non-empty ServiceBaseUrl
            // is saved.
            this.EnableCEP = string.IsNullOrWhiteSpace(this.ServiceBaseUrl);
        }

        public ISettingsBase Clone()
        {
            // This is a shallow copy, so reference members such as JalrivanUser and
            // ProxyCredentials are shared with the original.
            return CloneUtils.ShalowClone(this);
        }

        public string ClientId { get; set; }

        /// <summary>
        /// Null on a new instance; ApplicationService.Start generates and saves one when it finds
        /// it null.
        /// </summary>
        public ProtectedString? ClientSecret { get; set; }

        [Obsolete]
        public string? JalrivanUserEmail { get; set; }

        public JalrivanUser? JalrivanUser { get; set; }

        public bool IsFirstRun { get; set; }

        public Version? LastRunVersion { get; set; }

        public bool StartWithWindows { get; set; }

        public bool ExtendedLogging { get; set; }

        public bool EnableCEP { get; set; }

        public TimeSpan DefaultPollingPeriod { get; set; }

        public TimeSpan MetadataPollingPeriod { get; set; }

        public PasswordCredentials? ProxyCredentials { get; set; }

        public string? ProxyUrl { get; set; }

        public bool Eap { get; set; }

        public bool AllowUntrustedCertificatesForLocalDomains { get; set; }

        public TimeSpan FocusModeDuration { get; set; }

        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Some HTTP/HTTPS URL for enterprise mode
        /// </summary>
        public string ServiceBaseUrl { get; set; }

        public Guid TeamId { get; set; }

        /// <summary>
        /// How long the investigation data snapshot should be considered valid
        /// </summary>
        public TimeSpan InvestigationResumeExpiration { get; set; }

        public override string ToString()
        {
            // Lists every property except ClientSecret, StartWithWindows, EnableCEP and TeamId;
            // ProxyCredentials and JalrivanUser appear through their own ToString.
            return $"{nameof(this.ClientId)}: {this.ClientId}, {nameof(this.JalrivanUserEmail)}: {this.JalrivanUserEmail}, {nameof(this.JalrivanUser)}: {this.JalrivanUser}, {nameof(this.IsFirstRun)}: {this.IsFirstRun}, {nameof(this.LastRunVersion)}: {this.LastRunVersion}, {nameof(this.ExtendedLogging)}: {this.ExtendedLogging}, {nameof(this.DefaultPollingPeriod)}: {this.DefaultPollingPeriod}, {nameof(this.MetadataPollingPeriod)}: {this.MetadataPollingPeriod}, {nameof(this.ProxyCredentials)}: {this.ProxyCredentials}, {nameof(this.ProxyUrl)}: {this.ProxyUrl}, {nameof(this.Eap)}: {this.Eap}, {nameof(this.AllowUntrustedCertificatesForLocalDomains)}: {this.AllowUntrustedCertificatesForLocalDomains}, {nameof(this.FocusModeDuration)}: {this.FocusModeDuration}, {nameof(this.CreationDate)}: {this.CreationDate}, {nameof(this.ServiceBaseUrl)}: {this.ServiceBaseUrl}, {nameof(this.InvestigationResumeExpiration)}: {this.InvestigationResumeExpiration}";
        }
    }
}
