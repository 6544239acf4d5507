using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Messages;
using Jalrivan.Service.Clients;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Web.Services.Notification;

namespace Web.Services
{
    /// <summary>
    /// Signs the user in and out through the account API and keeps the user in AppSettings;
    /// registers this client and hands the subscription the service answers with to the
    /// subscription manager.
    /// </summary>
    public class JalrivanAccountManager : IJalrivanAccountManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IConfigurationManager configurationManager;
        private readonly IAccountApi30Client accountClient;
        private readonly IJalrivanServiceClient serviceClient;
        private readonly ISubscriptionManager subscriptionManager;
        private readonly IServiceProvider serviceProvider;
        private NotificationStatistics lastNotificationStatistics;

        /// <summary>
        /// The statistics sources are taken from serviceProvider when a registration is sent,
        /// since the first one goes out before they have started.
        /// </summary>
        public JalrivanAccountManager(IConfigurationManager configurationManager, IAccountApi30Client accountClient, IJalrivanServiceClient serviceClient,
            ISubscriptionManager subscriptionManager, IServiceProvider serviceProvider)
        {
            this.configurationManager = configurationManager;
            this.accountClient = accountClient;
            this.serviceClient = serviceClient;
            this.subscriptionManager = subscriptionManager;
            this.serviceProvider = serviceProvider;
        }

        public bool IsSignedIn => this.UserEmail != null;

        public string UserEmail => this.configurationManager.JalrivanUser?.Email ?? this.configurationManager.JalrivanUserEmail;

        public async Task UpdateClientRegistration()
        {
            var appSettings = this.configurationManager.GetOrCreateSettings<AppSettings>();
            var registration = new UpdateClientRegistrationMessage
            {
                ClientId = this.configurationManager.ClientId,
                DeviceName = Environment.MachineName,
                ClientSecret = appSettings.ClientSecret?.GetValue(),
                AppVersion = this.configurationManager.AppVersion,
                OsType = EnvironmentUtils.GetOsType().ToString(),
                OsVersion = Environment.OSVersion.VersionString,
                IsUsingProxy = this.configurationManager.WebProxy != null,
                Statistics = await this.GetStatistics(appSettings),
                IsTest = this.configurationManager.InTestMode,
            };

            var reply = await this.serviceClient.ApiPost<ClientInfoResponse>("/api/v1.0/clients/UpdateRegistration", registration);

            // Only the service's answer sets the subscription; a reply without one keeps what is
            // known.
            if (reply?.Subscription != null)
            {
                this.subscriptionManager.SetSubscription(reply.Subscription);
            }
        }

        public Task StartSignIn(string email)
        {
            return this.accountClient.StartSignInAsync(new SignInRequest { Email = email, SignInType = SignInType.Desktop });
        }

        public async Task<CompleteSignInResponse> CompleteSignIn(string verificationCode)
        {
            var response = await this.accountClient.CompleteSignInAsync(new CompleteSignInRequest { VerificationCode = verificationCode });
            await this.StoreUser();
            return response;
        }

        public async Task UpdateAccount(string firstName, string lastName)
        {
            await this.accountClient.UpdateAccountAsync(new UpdateAccountRequest { FirstName = firstName, LastName = lastName });
            await this.StoreUser();
        }

        public async Task SignOut()
        {
            await this.accountClient.SignOutAsync();
            var settings = this.configurationManager.GetOrCreateSettings<AppSettings>();
            settings.JalrivanUser = null;
            settings.JalrivanUserEmail = null;
            settings.TeamId = Guid.Empty;
            this.configurationManager.SaveSettings(settings);
        }

        public async Task<string> GetAccessCode()
        {
            var response = await this.accountClient.GetAccessCodeAsync(null);
            return response.AccessCode;
        }

        private async Task StoreUser()
        {
            var user = await this.accountClient.GetAccountAsync();
            var settings = this.configurationManager.GetOrCreateSettings<AppSettings>();
            settings.JalrivanUser = user;
            settings.JalrivanUserEmail = user.Email;
            this.configurationManager.SaveSettings(settings);
        }

        /// <summary>
        /// What is cheap to know; a source that fails leaves its part out.
        /// </summary>
        private async Task<ClientStatistics> GetStatistics(AppSettings appSettings)
        {
            var statistics = new ClientStatistics { PollingPeriod = appSettings.DefaultPollingPeriod };
            try
            {
                var servers = this.serviceProvider.GetService<IServerCollectionManager>()?.GetServersIncludingNotConfigured() ?? Enumerable.Empty<IServerManager>();
                foreach (var server in servers)
                {
                    statistics.Servers.Add(await server.GetStatistics());
                }

                var notifications = this.serviceProvider.GetService<INotificationManager>()?.GetStatistics();
                if (notifications != null)
                {
                    statistics.TotalNotificationsDelta = notifications.Total - (this.lastNotificationStatistics?.Total ?? 0);
                    statistics.ShownNotificationsDelta = notifications.Shown - (this.lastNotificationStatistics?.Shown ?? 0);
                    statistics.TrackableNotificationsDelta = notifications.Trackable - (this.lastNotificationStatistics?.Trackable ?? 0);
                    this.lastNotificationStatistics = notifications;
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Cannot collect client statistics");
            }

            return statistics;
        }
    }
}
