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
using Web.Services.Tfs;
using Web.Utils;
using Web.Common;
using Web.Utils.Logging;
using IConfigurationManager = Web.Services.IConfigurationManager;
namespace Web
{
	public class Startup
	{
		private static string AppCorsPolicy = "AppCorsPolicy";

		private readonly object syncRoot = new object();

		private ApplicationService appService;

		private NLog.Logger Log;

		private int serverPort;

		private string serviceUrlOverride;

		private Timer trayMonitorTimer;

		private Process trayProcess;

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
				IConfigurationBuilder configurationBuilder = global::Microsoft.Extensions.Configuration.FileConfigurationExtensions.SetBasePath(new ConfigurationBuilder(), env.ContentRootPath).AddJsonFile("appsettings.json").AddJsonFile("appsettings." + env.EnvironmentName + ".json", true);
				MethodInfo method = typeof(Environment).GetMethod("GetCommandLineArgs", BindingFlags.Static | BindingFlags.Public);
				string[] commandLineArgs = (string[])(method?.Invoke(null, null));
				if (commandLineArgs == null || commandLineArgs.Length == 1)
				{
					commandLineArgs = Environment.GetEnvironmentVariable("JALRIVAN_PARAMS")?.Split(new char[1]
					{
						' '
					}, StringSplitOptions.RemoveEmptyEntries);
					if (commandLineArgs == null)
					{
						Console.WriteLine("environment variable not detected");
					}
				}
				JsonSerializerUtils.Initialize(new Assembly[2]
				{
					typeof(Program).Assembly,
					typeof(JalrivanUser).Assembly
				});
				if (global::Microsoft.AspNetCore.Hosting.HostingEnvironmentExtensions.IsDevelopment(env))
				{
					global::Microsoft.Extensions.Configuration.UserSecretsConfigurationExtensions.AddUserSecrets(configurationBuilder, typeof(Startup).Assembly);
				}
				global::Microsoft.Extensions.Configuration.EnvironmentVariablesExtensions.AddEnvironmentVariables(configurationBuilder);
				if (commandLineArgs != null)
				{
					ConfigureCommandLineOverrides(commandLineArgs);
				}
				Configuration = configurationBuilder.Build();
				HostSettings.Load(Configuration.GetSection("Hosts"));
			}
		}

		public void ConfigureServices(IServiceCollection services)
		{
			global::Microsoft.Extensions.DependencyInjection.DataProtectionServiceCollectionExtensions.AddDataProtection(services).SetApplicationName("Jalrivan");
			global::Microsoft.Extensions.DependencyInjection.OptionsServiceCollectionExtensions.Configure(services, delegate(FormOptions options)
			{
				options.ValueCountLimit = 1024000;
			});
			global::Microsoft.Extensions.DependencyInjection.CorsServiceCollectionExtensions.AddCors(services, delegate(CorsOptions s)
			{
				s.AddPolicy(AppCorsPolicy, delegate(global::Microsoft.AspNetCore.Cors.Infrastructure.CorsPolicyBuilder builder)
				{
					// Only the app's own pages (its loopback address at its port) may call it cross-origin.
					int port = (serverPort > 0) ? serverPort : 5010;
					builder.WithOrigins("http://127.0.0.1:" + port, "http://localhost:" + port).AllowAnyMethod().AllowAnyHeader();
				});
			});
			IMvcBuilder mvcBuilder = global::Microsoft.Extensions.DependencyInjection.NewtonsoftJsonMvcBuilderExtensions.AddNewtonsoftJson(global::Microsoft.Extensions.DependencyInjection.MvcServiceCollectionExtensions.AddMvc(services, delegate(MvcOptions options)
			{
				options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
			}), delegate(MvcNewtonsoftJsonOptions s)
			{
				JsonSerializerUtils.ApplyDefaultSettings(s.SerializerSettings);
			});
			if (Debugger.IsAttached)
			{
				global::Microsoft.Extensions.DependencyInjection.RazorRuntimeCompilationMvcBuilderExtensions.AddRazorRuntimeCompilation(mvcBuilder);
			}
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IConfigurationManager,global::Web.Services.ConfigurationManager>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IWorkflowManager,global::Web.Services.WorkflowManager>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IServerCollectionManager,global::Web.Services.ServerCollectionManager>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.Tfs.ITfsServersDiscoverer,global::Web.Services.Tfs.TfsServersDiscoverer>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.Notification.INotificationManager,global::Web.Services.Notification.NotificationManager>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.Notification.INotificationFilter,global::Web.Services.Notification.NotificationFilter>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.Notification.INotificationBuilder,global::Web.Services.Notification.NotificationBuilder>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.ActionCenter.ICollaborationManager,global::Web.Services.ActionCenter.CollaborationManager>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.Builds.IInvestigationCompleterService,global::Web.Services.Builds.InvestigationCompleterService>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IDashboardService,global::Web.Services.DashboardService>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.Builds.IServerAdapterFactory,global::Web.Services.Builds.ServerAdapterFactory>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.Builds.ISelfUpdatingServerAdapterFactory,global::Web.Services.Builds.SelfUpdatingServerAdapterFactory>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.ISubscriptionManager,global::Web.Services.SubscriptionManager>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IHttpClientFactory,global::Web.Services.HttpClientFactory>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Microsoft.AspNetCore.Authentication.ISystemClock,global::Microsoft.AspNetCore.Authentication.SystemClock>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.ILogManagementService,global::Web.Services.LogManagementService>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.ApplicationService>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IJalrivanAccountManager,global::Web.Services.JalrivanAccountManager>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IJalrivanTeamManager,global::Web.Services.JalrivanTeamManager>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IClientStateReporter,global::Web.Services.ClientStateReporter>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.Exporter.ISettingsExporter,global::Web.Services.Exporter.SettingsExporter>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.ActionCenter.IEntityRuleFilter,global::Web.Services.ActionCenter.EntityRuleFilter>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.ActionCenter.IActionCenter,global::Web.Services.ActionCenter.ActionCenter>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IClientDiagnosticService,global::Web.Services.ClientDiagnosticService>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.PushMonitoring.ISpaceNotificationManager,global::Web.Services.PushMonitoring.SpaceNotificationManager>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IDashboardContextManager,global::Web.Services.DashboardContextManager>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.Spaces.ISharedStateManager,global::Web.Services.Spaces.SharedStateManager>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IDashboardManager>(services, (IServiceProvider p) => (global::Web.Services.IDashboardManager)global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<global::Web.Services.IDashboardService>(p));
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.Builds.IFocusEnderService,global::Web.Services.Builds.FocusEnderService>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IJalrivanServiceClientFactory,global::Web.Services.JalrivanServiceClientFactory>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IJalrivanServiceClient>(services, (IServiceProvider p) => global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<global::Web.Services.IJalrivanServiceClientFactory>(p).CreateGenericClient());
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IDashboardsClient>(services, GenerateServiceClient<DashboardsClient>);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IClientsClient>(services, GenerateServiceClient<ClientsClient>);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IInvestigationsClient>(services, GenerateServiceClient<InvestigationsClient>);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<ISpaceUpdatesClient>(services, GenerateServiceClient<SpaceUpdatesClient>);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<ISpaceUpdatesClient>(services, GenerateServiceClient<SpaceUpdatesClient>);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<ITeamStateClient>(services, GenerateServiceClient<TeamStateClient>);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IAccountApi30Client>(services, GenerateServiceClient<AccountApi30Client>);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IActivitiesClient>(services, GenerateServiceClient<ActivitiesClient>);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<ICommentsClient>(services, GenerateServiceClient<CommentsClient>);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IClientDiagnosticsClient>(services, GenerateServiceClient<ClientDiagnosticsClient>);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<INotificationSpaceClient>(services, GenerateServiceClient<NotificationSpaceClient>);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.ClientHubConnection>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IClientHubConnection>(services, (IServiceProvider p) => global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<global::Web.Services.ClientHubConnection>(p));
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IStreamedRepository<Jalrivan.Entities.ActionCenter.V1.DashboardInfo>,DashboardInfoStreamedRepository>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IStreamedRepository<Jalrivan.Entities.ActionCenter.V1.Activity>,ActivityStreamedRepository>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IStreamedRepository<Jalrivan.Entities.ActionCenter.V1.Comment>,CommentsStreamedRepository>(services);
			global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Web.Services.IStreamedRepositoryLoader,global::Web.Services.StreamedRepositoryLoader>(services);
			global::Microsoft.Extensions.DependencyInjection.SwaggerGenServiceCollectionExtensions.AddSwaggerGen(services, delegate(SwaggerGenOptions options)
			{
				checked
				{
					global::Microsoft.Extensions.DependencyInjection.SwaggerGenOptionsExtensions.UseOneOfForPolymorphism(options);
					// Actions that answer any verb (pages and forms) have no single operation to describe.
					options.DocInclusionPredicate((string documentName, global::Microsoft.AspNetCore.Mvc.ApiExplorer.ApiDescription description) => description.HttpMethod != null);
					global::Microsoft.Extensions.DependencyInjection.SwaggerGenOptionsExtensions.SelectDiscriminatorValueUsing(options, KnownTypesBinder.GetSerializedTypeName);
					global::Microsoft.Extensions.DependencyInjection.SwaggerGenOptionsExtensions.CustomSchemaIds(options, (Type type) => type.Name);
					Lazy<Type[]> assemblyTypes = new Lazy<Type[]>(() => typeof(Program).Assembly.GetTypes().Union(typeof(JalrivanUser).Assembly.GetTypes()).ToArray());
					global::Microsoft.Extensions.DependencyInjection.SwaggerGenOptionsExtensions.SelectSubTypesUsing(options, delegate(Type baseType)
					{
						checked
						{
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
					global::Microsoft.Extensions.DependencyInjection.SwaggerGenOptionsExtensions.DocumentFilter<ReferenceNullabilityDocumentFilter>(options, new object[0]);
				}
			});
			global::Microsoft.Extensions.DependencyInjection.NewtonsoftServiceCollectionExtensions.AddSwaggerGenNewtonsoftSupport(services);
		}

		private T GenerateServiceClient<T>(IServiceProvider provider) where T : ServiceClientBase
		{
			IJalrivanServiceClientFactory clientFactory = global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<IJalrivanServiceClientFactory>(provider);
			return clientFactory.CreateClient<T>();
		}

		public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory)
		{
			checked
			{
				IFeatureCollection serverFeatures = app.ServerFeatures;
				Console.WriteLine("Initializing logging. path: " + env.WebRootPath);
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
				global::Microsoft.AspNetCore.Builder.DeveloperExceptionPageExtensions.UseDeveloperExceptionPage(app);
				global::Microsoft.AspNetCore.Builder.StatusCodePagesExtensions.UseStatusCodePages(app);
				global::Microsoft.AspNetCore.Builder.StaticFileExtensions.UseStaticFiles(app);
				global::Microsoft.AspNetCore.Builder.UseMiddlewareExtensions.UseMiddleware<ApiErrorHandlingMiddleware>(app, new object[0]);
				global::Microsoft.AspNetCore.Builder.SwaggerBuilderExtensions.UseSwagger(app);
				global::Microsoft.AspNetCore.Builder.SwaggerUIBuilderExtensions.UseSwaggerUI(app, delegate(SwaggerUIOptions opt)
				{
					opt.RoutePrefix = "swagger-ui";
					global::Microsoft.AspNetCore.Builder.SwaggerUIOptionsExtensions.SwaggerEndpoint(opt, "/swagger/v1/swagger.json", "JalriVan Desktop API");
				});
				global::Microsoft.AspNetCore.Builder.EndpointRoutingApplicationBuilderExtensions.UseRouting(app);
				global::Microsoft.AspNetCore.Builder.CorsMiddlewareExtensions.UseCors(app, AppCorsPolicy);
				global::Microsoft.AspNetCore.Builder.EndpointRoutingApplicationBuilderExtensions.UseEndpoints(app, delegate(global::Microsoft.AspNetCore.Routing.IEndpointRouteBuilder endpoints)
				{
					global::Microsoft.AspNetCore.Builder.ControllerEndpointRouteBuilderExtensions.MapControllerRoute(endpoints, "default", "{controller=Home}/{action=Index}");
				});
				lock (syncRoot)
				{
					if (appService == null)
					{
						IConfigurationManager configurationManager = global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<IConfigurationManager>(app.ApplicationServices);
						configurationManager.Initialize((serverPort > 0) ? serverPort : 5010, serviceUrlOverride, inTestMode);
						appService = global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<ApplicationService>(app.ApplicationServices);
						appService.Start();
						HttpTarget.ConfigurationManager = configurationManager;
					}
				}
			}
		}

		private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			Log.Error(e.Exception, "Unhandled exception");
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
				Process.GetCurrentProcess().Kill();
			}
			trayMonitorTimer = new Timer(delegate
			{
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
				string port = commandLineArgs.SkipWhile((string a) => a != "--port").Skip(1).FirstOrDefault();
				string trayPid = commandLineArgs.SkipWhile((string a) => a != "--tray-pid").Skip(1).FirstOrDefault();
				serviceUrlOverride = commandLineArgs.SkipWhile((string a) => a != "--service-base-url").Skip(1).FirstOrDefault();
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
					throw new InvalidOperationException("Unknown OS Type");
				}
			}
			checked
			{
				string osVersion = Environment.GetEnvironmentVariable("OSVERSION");
				if (osVersion != null)
				{
					osInfo += "-" + osVersion;
				}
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
				Log.Info("CPU count: {0}. Total Memory: {1}MB", Environment.ProcessorCount, memoryInfo.TotalAvailableMemoryBytes / 1048576);
				System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
			}
		}
	}
}
