using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Service.Common;
using Jalrivan.Utils;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using NLog;
using Web.Common;
using Web.Services;
using Web.Services.Notification;

namespace Web.Controllers.Api
{
    /// <summary>
    /// NoStore keeps status and notification responses out of caches so each poll reaches the
    /// server.
    /// </summary>
    [ResponseCache(NoStore = true)]
    [Route("/api/app/[Action]")]
    public class AppController : Controller
    {
        private readonly IConfigurationManager configurationManager;
        private readonly IHostingEnvironment hostingEnvironment;
        private readonly IHttpClientFactory httpClientFactory;

        public AppController(IConfigurationManager configurationManager, IHostingEnvironment hostingEnvironment, IHttpClientFactory httpClientFactory)
        {
            this.configurationManager = configurationManager;
            this.hostingEnvironment = hostingEnvironment;
            this.httpClientFactory = httpClientFactory;
        }
        
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public async Task<IActionResult> GetAppStatus()
        {
            var appVersion = typeof(AppController).GetTypeInfo().Assembly.GetName().Version.ToString(3);
            return Json(new
            {
                Status = "ok",
                Version = appVersion,
                Timestamp = DateTime.UtcNow
            }); 
        }

        public async Task<IActionResult> GetAppUpdateNotification()
        {
            try
            {
                var appSettings = configurationManager.GetOrCreateSettings<AppSettings>("App");
                var httpClient = GetHttpClient();

                string platform;
                
                switch (Jalrivan.Common.EnvironmentUtils.GetOsType())
                {
                    case OsType.Win:
                        platform = "win";
                        break;
                    case OsType.Mac:
                        platform = "mac";
                        break;
                    case OsType.Linux:
                        platform = "linux";
                        break;
                    default:
                        // Any OS type other than Windows, Mac or Linux aborts the request rather
                        // than sending an unknown platform.
                        throw new ArgumentOutOfRangeException();
                }

                var path = hostingEnvironment.WebRootPath;

                string filePath = null;
                
                // Walks up from the web root through at most ten parent directories looking for
                // update_channel.txt; the first match wins.
                for (int i = 0; i < 10; i++)
                {
                    var file = Path.Combine(path, "update_channel.txt");
                    if (System.IO.File.Exists(file))
                    {
                        filePath = file;
                        break;
                    }

                    path = Path.GetDirectoryName(path);
                }
                
                // If no file was found within ten levels, filePath is still null and the read
                // throws, which the catch logs and rethrows.
                var channel = System.IO.File.ReadAllText(filePath).Trim();

                var appEarlyAccess = appSettings.Eap;

                var query = $"platform={platform}&channel={channel}&" + $"version={configurationManager.AppVersion}&eap={appEarlyAccess}&" +
                    $"clientId={appSettings.ClientId}";
            
                var response = await httpClient.GetAsync("https://updates.example/api/updates/notification?" + query);
                // 204 means there is no notification for this client; it is passed through as an
                // empty response instead of being parsed.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return new NoContentResult();
                }
                
                // Any other non-success status throws here so the failure reaches the warning log
                // below.
                response.EnsureSuccessStatusCode();

                var notification = await GetJson<Notification>(response.Content);
                return Json(notification);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Cannot get update notifications");
                // Rethrows after logging so the caller still sees the failure instead of an empty
                // result.
                throw;
            }
        }

        private async Task<T> GetJson<T>(HttpContent httpContent)
        {
            var json = await httpContent.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(json);
        }

        private HttpClient GetHttpClient()
        {
            // The client is built from a handler created by the factory, so outgoing requests use
            // that handler's configuration.
            var handler = httpClientFactory.CreateHandler();
            var client = httpClientFactory.CreateClient(handler);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            return client;
        }

        private class Notification
        {
        }
    }
}
