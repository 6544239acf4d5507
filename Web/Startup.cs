/*
 * Bootstraps the ASP.NET Core host for the local desktop web app. The constructor builds
 * configuration and reads launch options (port, tray PID, service base URL, test mode) from the
 * command line or the JALRIVAN_PARAMS variable into fields. ConfigureServices and Configure then
 * read those fields. Configure sets up NLog first, since the Log field is only assigned there,
 * then optional tray-process watching, loopback binding, the middleware pipeline, and a single
 * start of ApplicationService. All application services are registered as singletons, and most
 * typed service clients come from one shared client factory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper.Internal;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Service.Clients;
using Jalrivan.Service.Clients.Events;
using Jalrivan.Service.Common;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NLog;
using NLog.Config;
using NLog.Extensions.Logging;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;
using Web;
using Web.Services;
using Web.Services.ActionCenter;
using Web.Services.Builds;
using Web.Services.Exporter;
using Web.Services.Notification;
using Web.Services.PushMonitoring;
using Web.Services.Spaces;
using Web.Services.Tfs;
using Web.Utils;
using Web.Common;
using Web.Utils.Logging;
using IConfigurationManager = Web.Services.IConfigurationManager;
namespace Web
{
	public class Startup
	{
		/// <summary>
		/// The same name ties the policy added in ConfigureServices to the UseCors call in
		/// Configure.
		/// </summary>
		private static string AppCorsPolicy = "AppCorsPolicy";

		/// <summary>
		/// Guards the one-time initialization at the end of Configure.
		/// </summary>
		private readonly object syncRoot = new object();

		/// <summary>
		/// Stays null until the first Configure call starts the service; being non-null stops a
		/// second start.
		/// </summary>
		private ApplicationService appService;

		private NLog.Logger Log;

		/// <summary>
		/// Zero means no --port was given, and 5010 is used wherever a port is needed.
		/// </summary>
		private int serverPort;

		/// <summary>
		/// Null when --service-base-url is absent; passed as is to
		/// IConfigurationManager.Initialize.
		/// </summary>
		private string serviceUrlOverride;

		/// <summary>
		/// Held in a field so the timer stays referenced, and keeps firing, for the life of this
		/// Startup.
		/// </summary>
		private Timer trayMonitorTimer;

		private Process trayProcess;

		/// <summary>
		/// Zero means no --tray-pid was given, so Configure sets up no tray monitoring.
		/// </summary>
		private int trayProcessId;

		private bool inTestMode;

		public IConfigurationRoot Configuration
		{
			get;
			set;
		}

		public Startup(IHostingEnvironment env)
		{
			checked
			{
				IConfigurationBuilder configurationBuilder = new ConfigurationBuilder().SetBasePath(env.ContentRootPath).AddJsonFile("appsettings.json").AddJsonFile("appsettings." + env.EnvironmentName + ".json", true);
				// Looks the method up by reflection and invokes it through ?., so a missing method
				// yields null args rather than an exception.
				MethodInfo method = typeof(Environment).GetMethod("GetCommandLineArgs", BindingFlags.Static | BindingFlags.Public);
				string[] commandLineArgs = (string[])(method?.Invoke(null, null));
				// A one-element array holds only the program path, so with no real arguments the
				// environment variable is used instead.
				if (commandLineArgs == null || commandLineArgs.Length == 1)
				{
					// Splits on single spaces with empty entries dropped, so "--port  5123" gives
					// ["--port","5123"]; a quoted value containing spaces is broken up.
					commandLineArgs = Environment.GetEnvironmentVariable("JALRIVAN_PARAMS")?.Split(new char[1]
					{
						' '
					}, StringSplitOptions.RemoveEmptyEntries);
					if (commandLineArgs == null)
					{
						Console.WriteLine("environment variable not detected");
					}
				}
				// Registers the two assemblies with the serializer here in the constructor, before
				// ConfigureServices applies its defaults to MVC's JSON settings.
				JsonSerializerUtils.Initialize(new Assembly[2]
				{
					typeof(Program).Assembly,
					typeof(JalrivanUser).Assembly
				});
				if (env.IsDevelopment())
				{
					configurationBuilder.AddUserSecrets(typeof(Startup).Assembly);
				}
				// Environment variables are added last, so they override both JSON files and user
				// secrets. Command-line values never become configuration keys and only fill the
				// fields.
				configurationBuilder.AddEnvironmentVariables();
				if (commandLineArgs != null)
				{
					// Must run here in the constructor so the port, tray PID and flags are set
					// before ConfigureServices and Configure read them; a non-numeric port or PID
					// throws FormatException from here and aborts startup.
					ConfigureCommandLineOverrides(commandLineArgs);
				}
				Configuration = configurationBuilder.Build();
				HostSettings.Load(Configuration.GetSection("Hosts"));
			}
		}

		public void ConfigureServices(IServiceCollection services)
		{
			services.AddDataProtection().SetApplicationName("Jalrivan");
			services.Configure(delegate(FormOptions options)
			{
				// Raises how many form values one request may carry, so very large form posts
				// still bind.
				options.ValueCountLimit = 1024000;
			});
			services.AddCors(delegate(CorsOptions s)
			{
				s.AddPolicy(AppCorsPolicy, delegate(CorsPolicyBuilder builder)
				{
					// Only the app's own pages (its loopback address at its port) may call it cross-origin.
					int port = (serverPort > 0) ? serverPort : 5010;
					// The policy delegate reads serverPort when the CORS options are built, so it
					// sees the value the constructor parsed.
					builder.WithOrigins("http://127.0.0.1:" + port, "http://localhost:" + port).AllowAnyMethod().AllowAnyHeader();
				});
			});
			IMvcBuilder mvcBuilder = services.AddMvc(delegate(MvcOptions options)
			{
				// Stops non-nullable reference properties from being treated as implicitly
				// [Required] during model validation.
				options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
			}).AddNewtonsoftJson(delegate(MvcNewtonsoftJsonOptions s)
			{
				JsonSerializerUtils.ApplyDefaultSettings(s.SerializerSettings);
			});
			if (Debugger.IsAttached)
			{
				mvcBuilder.AddRazorRuntimeCompilation();
			}
			services.AddSingleton<IConfigurationManager,Web.Services.ConfigurationManager>();
			services.AddSingleton<IWorkflowManager,WorkflowManager>();
			services.AddSingleton<IServerCollectionManager,ServerCollectionManager>();
			services.AddSingleton<ITfsServersDiscoverer,TfsServersDiscoverer>();
			services.AddSingleton<INotificationManager,NotificationManager>();
			services.AddSingleton<INotificationFilter,NotificationFilter>();
			services.AddSingleton<INotificationBuilder,NotificationBuilder>();
			services.AddSingleton<ICollaborationManager,CollaborationManager>();
			services.AddSingleton<IInvestigationCompleterService,InvestigationCompleterService>();
			services.AddSingleton<IDashboardService,DashboardService>();
			services.AddSingleton<IServerAdapterFactory,ServerAdapterFactory>();
			services.AddSingleton<ISelfUpdatingServerAdapterFactory,SelfUpdatingServerAdapterFactory>();
			services.AddSingleton<ISubscriptionManager,SubscriptionManager>();
			services.AddSingleton<Web.Services.IHttpClientFactory,HttpClientFactory>();
			services.AddSingleton<ISystemClock,SystemClock>();
			services.AddSingleton<ILogManagementService,LogManagementService>();
			services.AddSingleton<ApplicationService>();
			services.AddSingleton<IJalrivanAccountManager,JalrivanAccountManager>();
			services.AddSingleton<IJalrivanTeamManager,JalrivanTeamManager>();
			services.AddSingleton<IClientStateReporter,ClientStateReporter>();
			services.AddSingleton<ISettingsExporter,SettingsExporter>();
			services.AddSingleton<IEntityRuleFilter,EntityRuleFilter>();
			services.AddSingleton<IActionCenter,ActionCenter>();
			services.AddSingleton<IClientDiagnosticService,ClientDiagnosticService>();
			services.AddSingleton<ISpaceNotificationManager,SpaceNotificationManager>();
			services.AddSingleton<IDashboardContextManager,DashboardContextManager>();
			services.AddSingleton<ISharedStateManager,SharedStateManager>();
			// Resolves to the same singleton as IDashboardService instead of creating a second
			// instance.
			services.AddSingleton<IDashboardManager>((IServiceProvider p) => (IDashboardManager)p.GetService<IDashboardService>());
			services.AddSingleton<IFocusEnderService,FocusEnderService>();
			services.AddSingleton<IJalrivanServiceClientFactory,JalrivanServiceClientFactory>();
			// The generic client is created once by the factory and shared by every consumer.
			services.AddSingleton<IJalrivanServiceClient>((IServiceProvider p) => p.GetService<IJalrivanServiceClientFactory>().CreateGenericClient());
			// Each typed client is built through the shared factory and then cached as its own
			// singleton.
			services.AddSingleton<IDashboardsClient>(GenerateServiceClient<DashboardsClient>);
			services.AddSingleton<IClientsClient>(GenerateServiceClient<ClientsClient>);
			services.AddSingleton<IInvestigationsClient>(GenerateServiceClient<InvestigationsClient>);
			services.AddSingleton<ISpaceUpdatesClient>(GenerateServiceClient<SpaceUpdatesClient>);
			services.AddSingleton<ISpaceUpdatesClient>(GenerateServiceClient<SpaceUpdatesClient>);
			services.AddSingleton<ITeamStateClient>(GenerateServiceClient<TeamStateClient>);
			services.AddSingleton<IAccountApi30Client>(GenerateServiceClient<AccountApi30Client>);
			services.AddSingleton<IActivitiesClient>(GenerateServiceClient<ActivitiesClient>);
			services.AddSingleton<ICommentsClient>(GenerateServiceClient<CommentsClient>);
			services.AddSingleton<IClientDiagnosticsClient>(GenerateServiceClient<ClientDiagnosticsClient>);
			services.AddSingleton<INotificationSpaceClient>(GenerateServiceClient<NotificationSpaceClient>);
			services.AddSingleton<ClientHubConnection>();
			// Forwards the interface to the concrete registration, so both resolve to one hub
			// connection.
			services.AddSingleton<IClientHubConnection>((IServiceProvider p) => p.GetService<ClientHubConnection>());
			services.AddSingleton<IStreamedRepository<Jalrivan.Entities.ActionCenter.V1.DashboardInfo>,DashboardInfoStreamedRepository>();
			services.AddSingleton<IStreamedRepository<Jalrivan.Entities.ActionCenter.V1.Activity>,ActivityStreamedRepository>();
			services.AddSingleton<IStreamedRepository<Jalrivan.Entities.ActionCenter.V1.Comment>,CommentsStreamedRepository>();
			services.AddSingleton<IStreamedRepositoryLoader,StreamedRepositoryLoader>();
			services.AddSwaggerGen(delegate(SwaggerGenOptions options)
			{
				checked
				{
					options.UseOneOfForPolymorphism();
					// Actions that answer any verb (pages and forms) have no single operation to describe.
					options.DocInclusionPredicate((string documentName, Microsoft.AspNetCore.Mvc.ApiExplorer.ApiDescription description) => description.HttpMethod != null);
					// With oneOf schemas, each subtype's discriminator value comes from the name
					// the serializer writes for it.
					options.SelectDiscriminatorValueUsing(KnownTypesBinder.GetSerializedTypeName);
					options.CustomSchemaIds((Type type) => type.Name);
					// Lazy, so the union of both assemblies' types is scanned once, on the first
					// polymorphic schema, and then reused.
					Lazy<Type[]> assemblyTypes = new Lazy<Type[]>(() => typeof(Program).Assembly.GetTypes().Union(typeof(JalrivanUser).Assembly.GetTypes()).ToArray());
					options.SelectSubTypesUsing(delegate(Type baseType)
					{
						checked
						{
							// Returns every non-interface type assignable to baseType, including
							// baseType itself, sorted so types with fewer base classes and
							// interfaces come first; a base with 2 ancestors is listed before a
							// subclass with 3.
							return (from t in assemblyTypes.Value.Where(baseType.IsAssignableFrom).Where((Type t) => !t.IsInterface)
							select new
							{
								Type = t,
								Level = t.BaseClassesAndInterfaces().Count()
							} into t
							orderby t.Level
							select t.Type).ToArray();
						}
					});
					options.DocumentFilter<ReferenceNullabilityDocumentFilter>();
				}
			});
			services.AddSwaggerGenNewtonsoftSupport();
		}

		/// <summary>
		/// Resolves the factory from the provider at each call; as a singleton factory delegate it
		/// runs once per client type.
		/// </summary>
		private T GenerateServiceClient<T>(IServiceProvider provider) where T : ServiceClientBase
		{
			IJalrivanServiceClientFactory clientFactory = provider.GetService<IJalrivanServiceClientFactory>();
			return clientFactory.CreateClient<T>();
		}

		public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory)
		{
			checked
			{
				IFeatureCollection serverFeatures = app.ServerFeatures;
				Console.WriteLine("Initializing logging. path: " + env.WebRootPath);
				// Must come first: it assigns Log, which ConfigureTrayMonitoring and the port
				// message below use.
				InitLogging(env.WebRootPath);
				Console.WriteLine("Initialized logging.");
				if (trayProcessId != 0)
				{
					ConfigureTrayMonitoring();
				}
				if (serverPort != 0)
				{
					IServerAddressesFeature serverAddressesFeature = (IServerAddressesFeature)serverFeatures[typeof(IServerAddressesFeature)];
					serverAddressesFeature.Addresses.Clear();
					serverAddressesFeature.Addresses.Add("http://127.0.0.1:" + serverPort);
					Log.Debug($"Listening on port {serverPort}");
				}
				loggerFactory.AddProvider(new NLogProvider());
				if (Debugger.IsAttached)
				{
					Log.Debug("Running with debugger");
				}
				// The developer exception page is enabled in every environment, not only
				// Development.
				app.UseDeveloperExceptionPage();
				app.UseStatusCodePages();
				app.UseStaticFiles();
				// Sits after static files, so only requests that reach MVC pass through the error
				// middleware.
				app.UseMiddleware<ApiErrorHandlingMiddleware>();
				app.UseSwagger();
				app.UseSwaggerUI(delegate(SwaggerUIOptions opt)
				{
					opt.RoutePrefix = "swagger-ui";
					opt.SwaggerEndpoint("/swagger/v1/swagger.json", "JalriVan Desktop API");
				});
				app.UseRouting();
				// UseCors sits between UseRouting and UseEndpoints, the order ASP.NET Core needs
				// for CORS to apply to routed endpoints.
				app.UseCors(AppCorsPolicy);
				app.UseEndpoints(delegate(Microsoft.AspNetCore.Routing.IEndpointRouteBuilder endpoints)
				{
					endpoints.MapControllerRoute("default", "{controller=Home}/{action=Index}");
				});
				lock (syncRoot)
				{
					if (appService == null)
					{
						IConfigurationManager configurationManager = app.ApplicationServices.GetService<IConfigurationManager>();
						// Gets the same port fallback as the CORS policy, so the origins allowed
						// and the port passed in agree.
						configurationManager.Initialize((serverPort > 0) ? serverPort : 5010, serviceUrlOverride, inTestMode);
						appService = app.ApplicationServices.GetService<ApplicationService>();
						appService.Start();
						// Assigned only after the configuration manager is initialized, so the
						// HTTP log target never sees an uninitialized instance.
						HttpTarget.ConfigurationManager = configurationManager;
					}
				}
			}
		}

		private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			Log.Error(e.Exception, "Unhandled exception");
			// Marking it observed keeps the exception from escalating after it is logged.
			e.SetObserved();
		}

		private void ConfigureTrayMonitoring()
		{
			Log.Info($"Configuring tray process monitoring. Tray PID: {trayProcessId}");
			try
			{
				trayProcess = Process.GetProcessById(trayProcessId);
			}
			catch (Exception ex)
			{
				Log.Warn(ex, "Cannot access tray process. Closing...");
				// If the tray PID cannot be opened at startup, this process ends at once rather
				// than running without a tray.
				Process.GetCurrentProcess().Kill();
			}
			trayMonitorTimer = new Timer(delegate
			{
				// Polled every second, starting one second after setup. Once the tray has exited,
				// the event is logged and the process kills itself two seconds later.
				if (trayProcess.HasExited)
				{
					Log.Info("Tray process closed. Closing...");
					EventLogger.Log("App.TrayClosed");
					Thread.Sleep(TimeSpan.FromSeconds(2.0));
					Process.GetCurrentProcess().Kill();
				}
			}, null, TimeSpan.FromSeconds(1.0), TimeSpan.FromSeconds(1.0));
		}

		private void ConfigureCommandLineOverrides(string[] commandLineArgs)
		{
			checked
			{
				// Takes the token after the flag: ["app","--port","5123"] gives "5123", while a
				// missing flag or one in last position gives null.
				string port = commandLineArgs.SkipWhile((string a) => a != "--port").Skip(1).FirstOrDefault();
				string trayPid = commandLineArgs.SkipWhile((string a) => a != "--tray-pid").Skip(1).FirstOrDefault();
				serviceUrlOverride = commandLineArgs.SkipWhile((string a) => a != "--service-base-url").Skip(1).FirstOrDefault();
				// A bare switch; its presence alone sets test mode.
				inTestMode = commandLineArgs.Contains("--in-test-mode");
				if (port != null)
				{
					serverPort = int.Parse(port);
				}
				if (trayPid != null)
				{
					trayProcessId = int.Parse(trayPid);
				}
			}
		}

		private void InitLogging(string webRootPath)
		{
			// The target type is registered before the XML is loaded, so NLog.config can refer to
			// "HttpTarget".
			LogManager.Setup().SetupExtensions(extensions => extensions.RegisterTarget<HttpTarget>("HttpTarget"));
			XmlLoggingConfiguration loggingConfiguration = new XmlLoggingConfiguration(Path.Combine(webRootPath, "NLog.config"));
			LogManager.Configuration = loggingConfiguration;
			string appVersion = AppVersionProvider.GetVersion(typeof(Startup).Assembly);
			string logFolder;
			string osInfo;
			OsType osType = EnvironmentUtils.GetOsType();
			Console.WriteLine("OS: '{0}'", osType.ToString());
			if (osType == OsType.Windows)
			{
				string appDataPath = Environment.GetEnvironmentVariable("APPDATA");
				Console.WriteLine("AppData path: '{0}'", appDataPath);
				// Windows logs go under %APPDATA%\Jalrivan\Logs; Mac and Linux use HOME-based
				// folders below.
				logFolder = Path.Combine(appDataPath, "Jalrivan", "Logs");
				osInfo = "win";
			}
			else
			{
				string homePath = Environment.GetEnvironmentVariable("HOME");
				Console.WriteLine("AppData path: '{0}'", homePath);
				if (osType == OsType.Mac)
				{
					logFolder = Path.Combine(homePath, "Library", "Application Support", "Jalrivan", "Logs");
					osInfo = "mac";
				}
				else if (osType == OsType.Linux)
				{
					logFolder = Path.Combine(homePath, ".config", "Jalrivan", "Logs");
					osInfo = "linux";
				}
				else
				{
					// Any other OS type throws here, which stops Configure before the pipeline is
					// built.
					throw new InvalidOperationException("Unknown OS Type");
				}
			}
			checked
			{
				string osVersion = Environment.GetEnvironmentVariable("OSVERSION");
				if (osVersion != null)
				{
					// Adds the OS version when present, giving for example "win-10.0".
					osInfo += "-" + osVersion;
				}
				// These global context values are set before the first log event, so layouts that
				// read them resolve on the first write.
				GlobalDiagnosticsContext.Set("logFolder", logFolder);
				GlobalDiagnosticsContext.Set("appVersion", appVersion);
				GlobalDiagnosticsContext.Set("osInfo", osInfo);
				Log = LogManager.GetCurrentClassLogger();
				Log.Info("=======================================================================================");
				Log.Info("Initializing app v{0}. OS:{1}. OsVer:{2}. Is64bit: {3}", new object[]
				{
					appVersion,
					osType.ToString(),
					osVersion,
					Environment.Is64BitOperatingSystem
				});
				GCMemoryInfo memoryInfo = GC.GetGCMemoryInfo();
				// Dividing by 1048576 turns bytes into MiB: 17179869184 bytes is logged as
				// 16384MB.
				Log.Info("CPU count: {0}. Total Memory: {1}MB", Environment.ProcessorCount, memoryInfo.TotalAvailableMemoryBytes / 1048576);
				// Subscribed only once Log exists, since the handler writes through it.
				System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
			}
		}
	}
}
