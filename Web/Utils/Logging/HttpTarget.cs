using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using NLog;
using NLog.Targets;
using Web.Services;

namespace Web.Utils.Logging
{
    /// <summary>
    /// Posts each usage event to the cloud service. Events written before the configuration manager
    /// is set are dropped.
    /// </summary>
    [Target("HttpTarget")]
    public class HttpTarget : Target
    {
        private static readonly Lazy<HttpClient> Client = new Lazy<HttpClient>(() => new HttpClient(new HttpClientHandler
        {
            Proxy = ConfigurationManager?.WebProxy,
            UseProxy = ConfigurationManager?.WebProxy != null,
        }));

        public static IConfigurationManager ConfigurationManager { get; set; }

        protected override void Write(LogEventInfo logEvent)
        {
            var configurationManager = ConfigurationManager;
            if (configurationManager == null)
            {
                return;
            }

            var body = JsonConvert.SerializeObject(new
            {
                clientId = configurationManager.ClientId,
                date = logEvent.TimeStamp.ToUniversalTime(),
                eventName = logEvent.Properties.TryGetValue("eventName", out var eventName) ? eventName : logEvent.FormattedMessage,
                data = logEvent.Properties.TryGetValue("data", out var data) ? data : null,
                inTestMode = logEvent.Properties.TryGetValue("inTestMode", out var inTestMode) && (bool)inTestMode,
            });
            var request = new HttpRequestMessage(HttpMethod.Post, configurationManager.ServiceApiUrl + "v1.0/usageEvents/Log")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            request.Headers.Add("X-Client-Id", configurationManager.ClientId.ToString("N"));
            // Fire and forget: a usage event is not worth delaying the caller or failing it.
            _ = Client.Value.SendAsync(request).ContinueWith(t => t.Exception, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
