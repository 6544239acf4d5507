/*
 * Serves the /api/app endpoints for app status and update checks, with no response caching.
 * GetAppStatus reports the assembly version and the current UTC time. GetAppUpdateNotification
 * maps the OS to a platform name and reads the update channel from a file found near the web root.
 * It then queries the updates URL with platform, channel, version, EAP flag and client id. It
 * returns the parsed notification, or JSON null when the server has nothing to offer. The private
 * helpers build a JSON-accepting HttpClient from the injected factory and deserialize response
 * bodies.
 */
using Jalrivan.Entities;
using Microsoft.AspNetCore.Mvc;
using NLog;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Jalrivan.Entities.Uri.V1;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Web.Models.Account;
using Web.Models.App;
using Web.Services;
using System.Net.Http;
using System.Net.Http.Headers;
using Jalrivan.Common;
using System.IO;
using Web.Common;
using IHttpClientFactory = Web.Services.IHttpClientFactory;

namespace Web.Controllers.Api
{
  [Route("/api/app/[Action]")]
  [ResponseCache(NoStore = true)]
  public class AppController : Controller
  {
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private readonly IConfigurationManager configurationManager;
    private readonly IHostingEnvironment hostingEnvironment;
    private IHttpClientFactory httpClientFactory;

    public AppController(IConfigurationManager configurationManager, IHostingEnvironment hostingEnvironment, IHttpClientFactory httpClientFactory)
    {
      this.configurationManager = configurationManager;
      this.hostingEnvironment = hostingEnvironment;
      this.httpClientFactory = httpClientFactory;
    }

    [HttpGet]
    public async Task<ActionResult<AppStatusModel>> GetAppStatus()
    {
      var appVersion = typeof(AppController).GetTypeInfo().Assembly.GetName().Version.ToString(3);
      
      return Json(new AppStatusModel()
      {
        Status = "ok",
        AppVersion = appVersion,
        Time = DateTime.UtcNow
      });
    }

    [HttpGet]
    public async Task<ActionResult<AppUpdateNotification>> GetAppUpdateNotification()
    {
      try
      {
        var appSettings = configurationManager.GetOrCreateSettings<AppSettings>("App");
        var http = GetHttpClient();

        string platform;
        // An OS type outside the three cases throws, and the catch below logs and rethrows it.
        switch (EnvironmentUtils.GetOsType())
        {
          case OsType.Windows:
            platform = "win";
            break;
          case OsType.Mac:
            platform = "mac";
            break;
          case OsType.Linux:
            platform = "linux";
            break;
          default:
            throw new ArgumentOutOfRangeException();
        }
        
        
        var basePath = hostingEnvironment.WebRootPath;
        string channelFilePath = null;
        // Looks in the web root first and then in each parent directory, ten directories at most,
        // and stops at the first update_channel.txt it finds.
        for (int i = 0; i < 10; i++)
        {
          var testChannelFilePath = Path.Combine(basePath, "update_channel.txt");
          if (System.IO.File.Exists(testChannelFilePath))
          {
            channelFilePath = testChannelFilePath;
            break;
          }
          
          basePath = Path.GetDirectoryName(basePath);
        }
        // Trimmed so that a trailing newline in the file does not end up in the query.
        var channel = System.IO.File.ReadAllText(channelFilePath).Trim();
        
        // On Windows, for example, the query starts with "platform=win&channel=", followed by the
        // file's trimmed text and then the version, EAP and client id values.
        var query = $"platform={platform}&channel={channel}&" +
                    $"version={configurationManager.AppVersion}&eap={appSettings.Eap}&" + 
                    $"clientId={appSettings.ClientId}";

        var response = await http.GetAsync(HostSettings.UpdatesUrl + "?" + query);
        // A 204 reply has no body to deserialize, so it is returned as JSON null before the
        // success check.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
          return Json(null);
        }
        
        response.EnsureSuccessStatusCode();
        var result = await GetJson<AppUpdateNotification>(response.Content);

        return Json(result);
      }
      catch (Exception ex)
      {
        // Logged and then rethrown, so the caller still gets the original exception.
        Log.Warn(ex, "Cannot get update notifications");
        throw;
      }
    }

    private async Task<T> GetJson<T>(HttpContent httpContent)
    {
      var resultString = await httpContent.ReadAsStringAsync();
      return JsonConvert.DeserializeObject<T>(resultString);
    }

    private HttpClient GetHttpClient()
    {
      // Each call builds a new handler and client from the injected factory. The JSON Accept
      // header is set on that client only.
      var httpClientHandler = httpClientFactory.CreateHandler();
      var httpClient = httpClientFactory.CreateClient(httpClientHandler);

      httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
      return httpClient;
    }
  }
}
