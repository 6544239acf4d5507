/*
 * Serves the app's top-level pages and settings. The start page decides between the normal shell
 * and the first-run configurator. AddModule creates a server entry and forwards to the servers'
 * edit page, and the connection forms later return through ServerConnectionUpdated. The Settings
 * and SaveSettings pair reads and writes three stored sections named "App", "Notifications" and
 * "UI" through the configuration manager, which creates a section on first read. Responses are
 * marked no-store, and the controller is hidden from API exploration.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using NLog;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Connector.V1;
using Web.Models.Home;
using Web.Services;
using Web.Services.Notification;
using Web.Utils;

namespace Web.Controllers
{
	[ResponseCache(NoStore = true)]
	[ApiExplorerSettings(IgnoreApi = true)]
	public partial class HomeController : Controller
	{
		private readonly IConfigurationManager configurationManager;
		private readonly JsonSerializerSettings jsonSerializerSettings;
		private readonly IServerCollectionManager serverCollectionManager;
		private readonly IJalrivanAccountManager accountManager;
		private readonly IDashboardService dashboardService;
		private readonly ISubscriptionManager subscriptionManager;

		public HomeController(IServerCollectionManager serverCollectionManager,
			IConfigurationManager configurationManager, ISubscriptionManager subscriptionManager,
			IJalrivanAccountManager accountManager, IDashboardService dashboardService,
			IDashboardManager dashboardManager)
		{
			this.serverCollectionManager = serverCollectionManager;
			this.configurationManager = configurationManager;
			this.subscriptionManager = subscriptionManager;
			this.accountManager = accountManager;
			this.dashboardService = dashboardService;
			this.dashboardManager = dashboardManager;
			// Uses camel-case property names and camel-case enum strings, so an enum member such
			// as SomeValue serializes as "someValue".
			this.jsonSerializerSettings = new JsonSerializerSettings
			{
				Converters = {new StringEnumConverter { CamelCaseText = true }},
				ContractResolver = new CamelCasePropertyNamesContractResolver()
			};
		}

		public async Task<IActionResult> Index(bool onStart = false, string page = null)
		{
			// The first-run check runs only when the page query value is empty. Any non-empty page
			// skips it, so the redirect target "/?page=InitialAppConfigurator" does not loop back
			// into the same check.
			if (string.IsNullOrEmpty(page))
			{
				// Materialized once with ToArray so the Any check below does not enumerate the
				// source again.
				var servers = serverCollectionManager.GetServersIncludingNotConfigured().ToArray();
				var dashboards = await dashboardService.GetCurrentDashboards();
				// Redirects only when both lists are empty; a single server or a single dashboard
				// is enough to render the main view.
				if (!servers.Any() && !dashboards.Any())
				{
					Log.Info("There are no dashboards or server connections, redirecting to initiall app configuration");
					EventLogger.Log("App.ShowInitialAppConfigurator");
					return Redirect("/?page=InitialAppConfigurator");
				}
			}

			// HotReload is on exactly when a debugger is attached to the process.
			return View(new IndexModel { HotReload = Debugger.IsAttached });
		}

		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// The connection forms redirect here after a save. The comparison ignores case, so
		/// "createdashboard" also matches; any other value, including null, goes to the home page.
		/// </summary>
		public async Task<IActionResult> ServerConnectionUpdated(string afterUpdateAction)
		{
			if ("CreateDashboard".Equals(afterUpdateAction, StringComparison.OrdinalIgnoreCase))
			{
				Log.Info("Adding default dashboard after server connection configuration");
				EventLogger.Log("App.AddDefaultDashboard");
				// Creates a dashboard from the default template and opens the editor for the first
				// entity group of that new dashboard.
				var dashboardSettings = await this.dashboardService.CreateDashboardWithDefaultTemplate("My Dashboard");
				return Redirect(
					$"/?page=EditDashboardEntityGroup&dashboardId={dashboardSettings.Id}&entityGroupId={dashboardSettings.EntityGroups.First().Id}");
			}
			return Redirect("/");
		}

		public async Task<IActionResult> EmptyPage()
		{
			return View();
		}

		/// <summary>
		/// Works in two steps. With no moduleType it renders the picker. Otherwise it creates the
		/// server entry and forwards to Servers/Edit with the new InstanceId, passing
		/// afterUpdateAction along.
		/// </summary>
		public IActionResult AddModule(string moduleType, string afterUpdateAction)
		{
			if (string.IsNullOrEmpty(moduleType))
			{
				// Back navigation to the dashboard is offered only when at least one server
				// already exists.
				return View(new AddModuleModel
				{
					CanGoBackToDashboard = serverCollectionManager.GetServersIncludingNotConfigured().Any(),
					AfterUpdateAction = afterUpdateAction
				});
			}

			// The entry is added right away, before any connection settings are entered.
			var newServer = serverCollectionManager.AddServer(moduleType);

			EventLogger.Log("App.AddNewModule", new { moduleType, afterUpdateAction });

			return RedirectToAction("Edit", "Servers", new { instanceId = newServer.InstanceId, afterUpdateAction });
		}

		public IActionResult DeleteModule(Guid instanceId)
		{
			serverCollectionManager.DeleteServer(instanceId);
			EventLogger.Log("App.ModuleDeleted");
			return Redirect("/");
		}

		public IActionResult FeatureHighlights()
		{
			// Sets the tip flag when any server's type, lowercased, equals the literal checked
			// below.
			return View(new FeatureHighlightsModel
			{
				ShowTfsWorkItemTip =
					serverCollectionManager.GetServersIncludingNotConfigured()
						.Any(s => s.ServerType.ToLower() == "tfs")
			});
		}

		public IActionResult Error()
		{
			return View("~/Views/Shared/Error.cshtml");
		}

		public IActionResult Settings()
		{
			var model = new SettingsViewModel();

			model.UiSettings = this.configurationManager.GetOrCreateSettings<UiSettings>("UI");
			model.NotificationSettings =
				this.configurationManager.GetOrCreateSettings<NotificationSettings>(
					"Notifications");

			var appSettings = configurationManager.GetOrCreateSettings<AppSettings>("App");

			// Periods are stored as TimeSpan but shown as whole seconds; the cast truncates, so
			// 90.7 s shows as 90.
			model.StatusPollingInterval = (int)appSettings.DefaultPollingPeriod.TotalSeconds;
			model.MetadataPollingInterval = (int)appSettings.MetadataPollingPeriod.TotalSeconds;

			model.ProxyUrl = appSettings.ProxyUrl;
			// Only the proxy user name goes back to the form; no password is placed in the model.
			model.ProxyUserName = appSettings.ProxyCredentials?.UserName;
			// Manual proxy mode is inferred from whether a proxy URL is stored, not from a saved
			// flag.
			model.ManualProxyConfiguration = !string.IsNullOrEmpty(appSettings.ProxyUrl);
			model.Eap = appSettings.Eap;
			model.ExtendedLogging = appSettings.ExtendedLogging;
			return View(model);
		}

		/// <summary>
		/// Any validation failure returns the form before anything is saved. On success the "App",
		/// "Notifications" and "UI" sections are written in that order.
		/// </summary>
		[ValidateAntiForgeryToken]
		public IActionResult SaveSettings(SettingsViewModel model)
		{
			if (!ModelState.IsValid)
			{
				return View("Settings", model);
			}

			var appSettings = this.configurationManager.GetOrCreateSettings<AppSettings>("App");
			if (model.ManualProxyConfiguration)
			{
				Uri proxyUrlUri = null;
				if (!string.IsNullOrEmpty(model.ProxyUrl) && !Uri.TryCreate(model.ProxyUrl, UriKind.Absolute, out proxyUrlUri))
				{
					ModelState.AddModelError("proxy-url", "Proxy url is not valid");
					return View("Settings", model);
				}
				if (proxyUrlUri != null && proxyUrlUri.Scheme != "http" && proxyUrlUri.Scheme != "https")
				{
					ModelState.AddModelError("proxy-url-scheme", "Only http and https proxies are supported");
					return View("Settings", model);
				}
				// The value is stored trimmed, while the checks above ran on the untrimmed text.
				appSettings.ProxyUrl = model.ProxyUrl?.Trim();

				// A user name with an empty password leaves the stored credentials unchanged,
				// which lets a blank password field keep the saved one. An empty user name removes
				// the credentials.
				if (!string.IsNullOrEmpty(model.ProxyUserName))
				{
					if (!string.IsNullOrEmpty(model.ProxyPassword))
					{
						appSettings.ProxyCredentials = new PasswordCredentials(model.ProxyUserName, model.ProxyPassword);
					}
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

			// Form seconds become TimeSpans; for example, 30 becomes 00:00:30.
			appSettings.DefaultPollingPeriod = TimeSpan.FromSeconds(model.StatusPollingInterval);
			appSettings.MetadataPollingPeriod = TimeSpan.FromSeconds(model.MetadataPollingInterval);

			appSettings.Eap = model.Eap;
			appSettings.ExtendedLogging = model.ExtendedLogging;

			this.configurationManager.SaveSettings("App", appSettings);

			// Both sections are passed exactly as bound from the form, without merging into the
			// stored copies.
			this.configurationManager.SaveSettings("Notifications", model.NotificationSettings);
			this.configurationManager.SaveSettings("UI", model.UiSettings);

			return Redirect("/");
		}

		/// <summary>
		/// Returns JSON of the form {"signedIn": true} or {"signedIn": false}.
		/// </summary>
		public IActionResult GetAppState()
		{
			return Json(new
			{
				signedIn = this.accountManager.IsSignedIn
			});
		}
	}
}
