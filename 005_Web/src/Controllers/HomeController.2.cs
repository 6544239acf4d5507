using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using NLog;
using Web.Common;
using Web.Models.Home;
using Web.Services;
using Web.Services.Notification;
using Web.Utils;

namespace Web.Controllers
{
    [ResponseCache(NoStore = true)]
    public partial class HomeController : Controller
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        public HomeController(IServerCollectionManager serverCollectionManager,
            IConfigurationManager configurationManager,
            ISubscriptionManager subscriptionManager,
            IJalrivanAccountManager accountManager,
            IDashboardManager dashboardManager)
        {
            this.serverCollectionManager = serverCollectionManager;
            this.configurationManager = configurationManager;
            this.subscriptionManager = subscriptionManager;
            this.accountManager = accountManager;
            this.dashboardManager = dashboardManager;
            jsonSerializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            jsonSerializerSettings.Converters.Add(new StringEnumConverter { CamelCaseText = true });
        }

        public async Task<IActionResult> Index(bool onStart = false)
        {
            var modules = serverCollectionManager.GetServers().ToArray();
            if (modules.Any())
            {
                var port = HttpContext.Request.Host.Port;

                return Redirect($"/app.html?appServicePort={port}");
            }
            else
            {
                Log.Info("No modules found, redirecting to Add module page");
                return RedirectToAction("AddModule");
            }
        }

        public async Task<IActionResult> EmptyPage()
        {
            return View();
        }

        public IActionResult AddModule(string moduleType)
        {
            if (string.IsNullOrEmpty(moduleType))
            {
                var model = new AddModuleModel();
                model.CanGoBackToDashboard = serverCollectionManager.GetServers().Any();

                model.OfferToImport = !serverCollectionManager.GetServers().Any();

                return View(model);
            }

            var manager = serverCollectionManager.AddServer(moduleType);

            EventLogger.Log("App.AddNewModule", new { moduleType });

            return RedirectToAction("Edit", "Servers", new {instanceId = manager.InstanceId});
        }

        public IActionResult DeleteModule(Guid instanceId)
        {
            serverCollectionManager.RemoveServer(instanceId);

            EventLogger.Log("App.ModuleDeleted");

            return Redirect("/");
        }

        public IActionResult FeatureHighlights()
        {
            var model = new FeatureHighlightsModel
            {
                ShowTfsWorkItemTip = serverCollectionManager.GetServers().Any(s => s.ServerType.ToLower() == "tfs")
            };

            return View(model);
        }

        public IActionResult Error()
        {
            return View("~/Views/Shared/Error.cshtml");
        }

        public IActionResult Settings()
        {
            var model = new SettingsViewModel();

            model.UiSettings = configurationManager.GetOrCreateSettings<UiSettings>("UI");
            model.NotificationSettings = configurationManager.GetOrCreateSettings<NotificationSettings>("Notifications");
            var appSettings = configurationManager.GetOrCreateSettings<AppSettings>("App");

            model.StatusPollingInterval = (int) appSettings.DefaultPollingPeriod.TotalSeconds;
            model.MetadataPollingInterval = (int) appSettings.MetadataPollingPeriod.TotalSeconds;
            model.ProxyUrl = appSettings.ProxyUrl;
            model.ProxyUserName = appSettings.ProxyCredentials?.UserName;
            model.ManualProxyConfiguration = !string.IsNullOrEmpty(appSettings.ProxyUrl);
            model.Eap = appSettings.Eap;
            model.ExtendedLogging = appSettings.ExtendedLogging;

            return View(model);
        }

        public IActionResult SaveSettings(SettingsViewModel model)
        {
            if (!ModelState.IsValid)
            {
                return View("Settings", model);
            }

            var appSettings = configurationManager.GetOrCreateSettings<AppSettings>("App");

            if (model.ManualProxyConfiguration)
            {
                Uri proxyUrl = null;

                if (!string.IsNullOrEmpty(model.ProxyUrl) && !Uri.TryCreate(model.ProxyUrl, UriKind.Absolute, out proxyUrl))
                {
                    ModelState.AddModelError("proxy-url", "Proxy url is not valid");
                    return View("Settings", model);
                }

                if (proxyUrl != null && proxyUrl.Scheme != "http" && proxyUrl.Scheme!="https")
                {
                    ModelState.AddModelError("proxy-url-scheme", "Only http and https proxies are supported");
                    return View("Settings", model);
                }

                appSettings.ProxyUrl = model.ProxyUrl?.Trim();

                if (!string.IsNullOrEmpty(model.ProxyUserName))
                {
                    if (!string.IsNullOrEmpty(model.ProxyPassword))
                        appSettings.ProxyCredentials = new PasswordCredentials(model.ProxyUserName, model.ProxyPassword);
                }
                else
                {
                    appSettings.ProxyCredentials = null;
                }
            }
            else
            {
                appSettings.ProxyUrl = null;
                appSettings.ProxyCredentials = null;
            }

            appSettings.DefaultPollingPeriod = TimeSpan.FromSeconds(model.StatusPollingInterval);
            appSettings.MetadataPollingPeriod = TimeSpan.FromSeconds(model.MetadataPollingInterval);
            appSettings.Eap = model.Eap;
            appSettings.ExtendedLogging = model.ExtendedLogging;

            configurationManager.SaveSettings("App", appSettings);
            configurationManager.SaveSettings<NotificationSettings>("Notifications", model.NotificationSettings);
            configurationManager.SaveSettings("UI", model.UiSettings);

            return Redirect("/");
        }

        public IActionResult GetAppState()
        {
            var state = new
            {
                isSignedIn = accountManager.IsSignedIn
            };
            return Json(state);
        }

        public async Task<IActionResult> GetStatusChanged(string statusToken, int waitTime = 30 * 1000)
        {
            var previousRevision = string.IsNullOrEmpty(statusToken) ? -1 : long.Parse(statusToken);
            var revision = 0L;
            var changed = false;
            var remainigWaitTime = TimeSpan.FromMilliseconds(waitTime);

            do
            {
                revision = dashboardManager.StateRevision;

                if (revision > previousRevision)
                {
                    changed = true;
                    break;
                }

                if (remainigWaitTime > TimeSpan.Zero)
                {
                    await Task.Delay(1000);
                }

                remainigWaitTime -= TimeSpan.FromSeconds(1);
            } while (remainigWaitTime > TimeSpan.Zero);

            return Json(new {changed, newStatusToken = revision.ToString()});
        }
    }
}
