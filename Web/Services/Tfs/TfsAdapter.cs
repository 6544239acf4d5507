/*
 * Talks to a TFS or Azure DevOps collection over its REST API and turns the replies into server
 * metadata and server state for the rest of the app. TfsAdapterBase holds the connection settings,
 * a cached HTTP client built from them, and a lazily loaded current user and instance id.
 * GetMetadata and GetState first make sure that identity is loaded, then fan out to abstract
 * per-project calls that a derived class supplies. Every HTTP call goes through TfsGetWithHeaders,
 * TfsPost or TfsDelete, which share one eight-slot semaphore and the derived class's auth-retry
 * wrapper before the status check and JSON parse. SetConnectionSettings clears the cached
 * identity, so the next metadata or state call reloads it from the new server.
 */
using System.Text;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using Web.Common;
using Web.Models;
using Web.Services.Builds;
using Web.Services.Tfs.Entities;
using LogLevel = NLog.LogLevel;

namespace Web.Services.Tfs;

public class TfsAdapterSettings : ISettingsBase
{
	/// <summary>
	/// Name under which the constructor asks the configuration manager for these settings, creating
	/// them if they are absent.
	/// </summary>
	public const string Key = "TfsAdapterSettings";
	public TimeSpan WorkItemQueryReRunPeriod { get; set; } = TimeSpan.FromHours(1);
	public int MaxReleasesPerDefinition { get; set; } = 3;
    public ISettingsBase Clone()
    {
        // Both properties are value types, so a shallow copy is fully independent of the original.
        return CloneUtils.ShalowClone(this);
    }
}

public abstract class TfsAdapterBase : ServerAdapterBase<TfsConnectionSettings>
{
	/// <summary>
	/// Writes enums as strings and dates in ISO format; the same settings serialize POST bodies and
	/// deserialize every response.
	/// </summary>
	private readonly JsonSerializerSettings jsonSettings;
	protected readonly InstanceLogger Log;

	public TfsAdapterBase(IConfigurationManager configurationManager, string loggingInstanceId,
		IHttpClientFactory httpClientFactory)
	{
		if (configurationManager == null) throw new ArgumentNullException(nameof(configurationManager));

		// The logger is keyed by the runtime type, so each derived adapter logs under its own
		// type, tagged with the instance id.
		Log = new InstanceLogger(GetType());
		Log.InstanceId = loggingInstanceId;
		ConfigurationManager = configurationManager;
		HttpClientFactory = httpClientFactory;
		jsonSettings = new JsonSerializerSettings();
		jsonSettings.Converters.Add(new StringEnumConverter());
		jsonSettings.Converters.Add(new IsoDateTimeConverter());

		AdapterSettings = configurationManager.GetOrCreateSettings<TfsAdapterSettings>(TfsAdapterSettings.Key);

		// Must run after HttpClientFactory and Log are assigned, because the client configurator
		// uses both.
		ConfigureHttpClient();
	}

	protected abstract string GetServerVersion();
	protected abstract Task<List<BuildDefinitionState>> GetBuildDefinitionState(List<BuildDefinitionRequest> buildDefinitionRequests, string projectName);
	protected abstract Task<List<BuildDefinitionMetadata>> GetProjectBuildDefinitionMetadata(string projectName);
	protected abstract Task<List<WorkItemQueryMetadata>> GetProjectWorkItemQueryMetadata(string projectName);
	protected abstract Task<List<WorkItemQueryState>> GetWorkItemQueryState(List<WorkItemQueryRequest> requests, string projectName);
	protected abstract Task<List<ReleaseDefinitionState>> GetReleaseDefintionState(List<ReleaseDefinitionRequest> requests, string projectName);
	protected abstract Task<List<ReleaseDefinitionMetadata>> GetReleaseDefinitionMetadata(string projectName);
	protected abstract Task<List<PullRequestState>> GetPullRequestState(string projectName);
	protected abstract bool HasPullRequests { get; }
	protected abstract Task<T> InvokeWithAuthRetry<T>(Func<Task<T>> func);

	/// <summary>
	/// Caps each adapter instance at eight concurrent HTTP requests across all GET, POST and DELETE
	/// calls.
	/// </summary>
	private readonly SemaphoreSlim serverConnectionLimiter = new SemaphoreSlim(8);

	protected CachedHttpClient<TfsConnectionSettings> CachedHttpClient { get; private set; }
	protected IHttpClientFactory HttpClientFactory { get; }
	protected TfsAdapterSettings AdapterSettings { get; }

	public override async Task VerifyConnectionSettings(TfsConnectionSettings settings)
	{
		// Passing the candidate settings explicitly tests them without touching ConnectionSettings
		// and skips the response user check; any authentication or HTTP failure propagates to the
		// caller.
		await TfsGetMultiple<ProjectDto>("_apis/projects?api-version=1.0", settings);
	}

	public override void SetConnectionSettings(TfsConnectionSettings settings)
	{
		if (settings == null) throw new ArgumentNullException(nameof(settings));

		ConnectionSettings = settings;
		Log.Debug("Configuring TFS adapter for '{0}'", ConnectionSettings.CollectionUrl);
		// HasCredentials == false is true only when Credentials exists but reports none; null
		// Credentials skip this block. The empty credentials are dropped and listeners are told
		// the settings changed.
		if (ConnectionSettings?.Credentials?.HasCredentials == false)
		{
			Log.Warn("{0}: Resetting credentials", DisplayName);
			ConnectionSettings.Credentials = null;
			OnSettingsUpdatedByAdapter(ConnectionSettings);
		}

		// Clearing identity forces EnsureInstanceIdAndUserLoaded to query the new server on the
		// next call.
		CurrentUser = null;
		InstanceId = null;
	}

	public override async Task<User> GetCurrentUser()
	{
		await EnsureInstanceIdAndUserLoaded();
		return CurrentUser;
	}

	public string ServerType => IsAzureDevops(ConnectionSettings) ? "vsts" : "tfs";

	public override async Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken)
	{
		await EnsureInstanceIdAndUserLoaded();

		cancellationToken.ThrowIfCancellationRequested();
		Log.Debug("Loading projects");
		// Fetches up to 1000 projects per page, and TfsGetMultiple follows continuation pages
		// after that.
		var projects = await TfsGetMultiple<ProjectDto>("_apis/projects?api-version=1.0&$top=1000");

		// ToList starts all three metadata requests for every project before any is awaited; the
		// semaphore bounds how many actually hit the server at once.
		var projectTasks = projects.Select(p =>
			(
				Project: p,
				BuildDefinitionsTask: GetProjectBuildDefinitionMetadata(p.Name),
				WorkItemQueriesTask: GetProjectWorkItemQueryMetadata(p.Name),
				ReleaseDefintionsTask: GetReleaseDefinitionMetadata(p.Name)
			)).ToList();
		var spaces = new List<SpaceMetadata>();
		foreach (var taskGroup in projectTasks)
		{
			cancellationToken.ThrowIfCancellationRequested();

			// Not wrapped in try, so a build-definition failure aborts the whole metadata call,
			// whereas the work item query and release lookups below fall back to null.
			var buildDefinitions = await taskGroup.BuildDefinitionsTask;
			List<WorkItemQueryMetadata> workItemQueries = null;
			try
			{
				workItemQueries = await taskGroup.WorkItemQueriesTask;
			}
			catch (Exception ex)
			{
				Log.LogOnce(TimeSpan.FromMinutes(10), LogLevel.Warn, ex, "Cannot discover work item queries");
			}

			List<ReleaseDefinitionMetadata> releaseDefinitions = null;
			try
			{
				releaseDefinitions = await taskGroup.ReleaseDefintionsTask;
			}
			catch (Exception ex)
			{
				Log.LogOnce(TimeSpan.FromMinutes(10), LogLevel.Warn, ex, "Cannot discover release definitions");
			}

			// The project name is used as both id and name; GetState later treats the space id as
			// the project name.
			var space = new SpaceMetadata(taskGroup.Project.Name, taskGroup.Project.Name, null, null, buildDefinitions, workItemQueries, releaseDefinitions, null, HasPullRequests);
			spaces.Add(space);

			workItemQueries = null;
			releaseDefinitions = null;
		}

		var collectionUrl = new Uri(ConnectionSettings.CollectionUrl);
		string serverDisplayAddress;
		if (IsAzureDevops(ConnectionSettings))
		{
			serverDisplayAddress = collectionUrl.Host + collectionUrl.AbsolutePath;
		}
		else
		{
			serverDisplayAddress = collectionUrl.Host;
		}

		return new ServerMetadata(
			ServerType,
			id: InstanceId,
			name: serverDisplayAddress,
			webUrl: ConnectionSettings.CollectionUrl,
			currentUser: CurrentUser,
			spaces: spaces,
			canDetectUsers: true,
			serverVersion: GetServerVersion());
	}

	public override async Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken)
	{
		await EnsureInstanceIdAndUserLoaded();
		var spaces = new List<SpaceState>();

		// Spaces are processed one after another, and a null list in the request skips that
		// category, leaving it null in the result.
		foreach (var spaceRequest in stateRequest.Spaces)
		{
			var projectName = spaceRequest.Id;
			List<BuildDefinitionState> buildDefinitions = null;
			if (spaceRequest.BuildDefinitions != null)
			{
				buildDefinitions = await GetBuildDefinitionState(spaceRequest.BuildDefinitions, projectName);
			}

			List<WorkItemQueryState> workItemQueries = null;
			if (spaceRequest.WorkItemQueries != null)
			{
				workItemQueries = await GetWorkItemQueryState(spaceRequest.WorkItemQueries, projectName);
			}


			List<ReleaseDefinitionState> releaseDefinitions = null;
			if (spaceRequest.ReleaseDefinitions != null)
			{
				releaseDefinitions = await GetReleaseDefintionState(spaceRequest.ReleaseDefinitions, projectName);
			}

			List<PullRequestState> pullRequests = null;

			// The request's pull request entry only switches loading on; the whole project's pull
			// requests are fetched, and on failure the space is still returned with null pull
			// requests.
			if (spaceRequest.PullRequest != null)
			{
				try
				{
					pullRequests = await GetPullRequestState(projectName);
				}
				catch (Exception ex)
				{
					Log.LogOnce(TimeSpan.FromMinutes(5), LogLevel.Warn, ex, "Cannot load pull requests. Check the permissions.");
				}
			}

			var space = new SpaceState(projectName, buildDefinitions, workItemQueries, releaseDefinitions, null, pullRequests);
			spaces.Add(space);

			buildDefinitions = null;
			workItemQueries = null;
			releaseDefinitions = null;
			pullRequests = null;
		}

		return new ServerState(InstanceId, ServerType, spaces);
	}

	public static bool IsAzureDevops(TfsConnectionSettings connectionSettings)
	{
		if (connectionSettings == null) throw new ArgumentNullException(nameof(connectionSettings));
		// An empty URL counts as on-premises; a non-empty but invalid URL makes the Uri
		// constructor throw.
		if (string.IsNullOrEmpty(connectionSettings.CollectionUrl)) return false;

		var uri = new Uri(connectionSettings.CollectionUrl);
		return IsAzureDevopsUrl(uri);
	}

	public override string DisplayName
	{
		get
		{
			if (ConnectionSettings != null)
			{
				// Falls back to "TFS" when there are no settings or the URL is not absolute.
				if (Uri.TryCreate(ConnectionSettings.CollectionUrl, UriKind.Absolute, out var uri))
					return uri.Host;
			}

			return "TFS";
		}
	}

	protected async Task EnsureInstanceIdAndUserLoaded()
	{
		// All three values must be present; if any is missing, all three are reloaded together.
		if (!string.IsNullOrEmpty(InstanceId) && CurrentUser != null && CurrentUserUuid != Guid.Empty)
			return;

		var connectionInfo = await LoadConnectionInfo(ConnectionSettings);
		if (connectionInfo == null)
			throw new InvalidOperationException("Cannot load user info for AzureDevops(TFS). See https://help.example/i418 on how to fix this.");

		CurrentUser = connectionInfo.CurrentUser;
		CurrentUserUuid = connectionInfo.CurrentUserUuid;
		InstanceId = connectionInfo.ServerInstanceId;
	}

	/// <summary>
	/// Tries the connectionData endpoint first, the profile endpoint only for Azure DevOps URLs,
	/// and collection properties last; each strategy returns null instead of throwing, so the next
	/// one runs.
	/// </summary>
	protected async Task<ConnectionInfo> LoadConnectionInfo(TfsConnectionSettings settings)
	{
		ConnectionInfo connectionInfo = null;

		connectionInfo = await LoadConnectionInfoUsingConnectionData(settings);

		if (connectionInfo == null && IsAzureDevops(settings))
		{
			connectionInfo = await LoadConnectionInfoUsingAzureDevopsApps(settings);
		}

		if (connectionInfo == null)
		{
			connectionInfo = await LoadConnectionInfoUsingCollectionProperties(settings);
		}

		return connectionInfo;
	}

	private async Task<ConnectionInfo> LoadConnectionInfoUsingCollectionProperties(TfsConnectionSettings settings)
	{
		try
		{
			Log.Debug("Getting user info using collection properties");
			var collectionProperties = await TfsGet<CollectionPropertiesDto>("_api/_browse/GetCollectionProperties", settings);
			var connectionInfo = new ConnectionInfo()
			{
				CurrentUser = ConvertUser(collectionProperties.CurrentIdentity),
				CurrentUserUuid = new Guid(collectionProperties.CurrentIdentity.Id),
			};

			if (IsAzureDevops(settings))
			{
				// For Azure DevOps the instance id comes from the account name in the URL, not
				// from the response, so the same organization always gets the same id.
				connectionInfo.ServerInstanceId = GetSanitizedAzureDevopsAccountName(settings);
			}
			else
			{
				// "N" formats the Guid as 32 hex digits without hyphens.
				connectionInfo.ServerInstanceId = collectionProperties.ServiceHost.InstanceId.ToString("N");
			}

			return connectionInfo;
		}
		catch (Exception ex)
		{
			Log.Warn(ex, "Cannot load user info using collection properties");
			return null;
		}
	}

	private async Task<ConnectionInfo> LoadConnectionInfoUsingAzureDevopsApps(TfsConnectionSettings settings)
	{
		try
		{
			Log.Debug("Getting user info using AzureDevops apps endpoint");
			// The profile URL comes from HostSettings; if it is absolute, HttpClient ignores the
			// collection BaseAddress.
			var userDto = await TfsGet<UserDto>(HostSettings.VstsProfileUrl, settings);

			return new ConnectionInfo()
			{
				CurrentUser = ConvertUser(userDto),
				CurrentUserUuid = new Guid(userDto.Id),
				ServerInstanceId = GetSanitizedAzureDevopsAccountName(settings),
			};
		}
		catch (Exception ex)
		{
			Log.Warn(ex, "Cannot load user info using AzureDevops apps endpoint");
			return null;
		}
	}

	private async Task<ConnectionInfo> LoadConnectionInfoUsingConnectionData(TfsConnectionSettings settings)
	{
		try
		{
			Log.Debug("Getting user info using connection data endpoint");
			var connectionData = await TfsGet<ConnectionDataDto>("_apis/connectionData", settings);
			// Throwing here lands in the catch below, which returns null so LoadConnectionInfo
			// moves on to the next strategy.
			if (connectionData.AuthorizedUser == null)
				throw new InvalidOperationException("AuthorizedUser is not set in connection data");

			var connectionInfo = new ConnectionInfo()
			{
				CurrentUser = new User(connectionData.AuthorizedUser.Id, connectionData.AuthorizedUser.ProviderDisplayName),
				CurrentUserUuid = new Guid(connectionData.AuthorizedUser.Id),
			};

			if (IsAzureDevops(settings))
			{
				connectionInfo.ServerInstanceId = GetSanitizedAzureDevopsAccountName(settings);
			}
			else
			{
				connectionInfo.ServerInstanceId = connectionData.InstanceId.ToString("N");
			}

			return connectionInfo;
		}
		catch (Exception ex)
		{
			Log.Warn(ex, "Cannot load user info using connection data endpoint");
			return null;
		}
	}

	protected User ConvertUser(UserDto userDto)
	{
		if (userDto == null)
			return null;
		
		// Falls back to UniqueName when the DTO has no Id.
		return new User(userDto.Id ?? userDto.UniqueName, userDto.DisplayName);
	}

	protected async Task<T[]> TfsGetMultiple<T>(string uri, bool onlyFirstBatch = false)
	{
		return await TfsGetMultiple<T>(uri, settings: null, onlyFirstBatch: onlyFirstBatch);
	}

	/// <summary>
	/// Keeps response headers alongside the parsed body so paging can read the continuation token.
	/// </summary>
	protected class TfsResponseWithHeaders<T>
	{
		public T Data { get; set; }
		public System.Net.Http.Headers.HttpResponseHeaders ResponseHeaders { get; set; }
	}

	protected async Task<T[]> TfsGetMultiple<T>(string uri, TfsConnectionSettings settings, bool onlyFirstBatch = false)
	{
		var items = new List<T>();

		var result = await TfsGetWithHeaders<TfsMultiValueResponseDto<T>>(uri, settings);
		items.AddRange(result.Data.Values);
		if (!onlyFirstBatch)
		{
			// Each page URL is the original uri plus "&continuationToken=" and the latest token,
			// so uri must already contain a query string. For example,
			// "_apis/projects?api-version=1.0&$top=1000" with token abc becomes
			// "...&$top=1000&continuationToken=abc".
			while (result.ResponseHeaders.GetSingleOrDefault("x-ms-continuationtoken") != null)
			{
				var continuationToken = result.ResponseHeaders.GetSingleOrDefault("x-ms-continuationtoken");
				result = await TfsGetWithHeaders<TfsMultiValueResponseDto<T>>(uri + "&continuationToken=" + continuationToken, settings);

				items.AddRange(result.Data.Values);
			}
		}

		return items.ToArray();
	}

	protected async Task<T> TfsGet<T>(string uri, TfsConnectionSettings settings = null)
	{
		var result = await TfsGetWithHeaders<T>(uri, settings);
		return result.Data;
	}

	protected async Task<TfsResponseWithHeaders<T>> TfsGetWithHeaders<T>(string uri, TfsConnectionSettings settings)
	{
		return await InvokeWithAuthRetryAndLimiting(async () =>
		{
			var httpClient = CachedHttpClient.GetHttpClient(settings ?? ConnectionSettings);
			var response = await httpClient.GetAsync(uri);
			// The user match check runs only for calls on the current settings; calls with
			// explicit settings, including identity loading and verification, skip it.
			if (settings == null)
			{
				ValidateAzureDevopsResponseUserMatch(response);
			}
			// The user check runs before the status check, so a mismatch is logged even when the
			// response then fails.
			EnsureSuccessfulResponse(response);
			var json = await GetJson<T>(response.Content);
			return new TfsResponseWithHeaders<T>()
			{
				Data = json,
				ResponseHeaders = response.Headers,
			};
		});
	}

	private void ValidateAzureDevopsResponseUserMatch(HttpResponseMessage response)
	{
		// Skipped until identity has been loaded, since there is nothing to compare against.
		if (CurrentUserUuid == Guid.Empty) return;

		var responseUserDataHeader = response.Headers.GetSingleOrDefault("X-VSS-UserData");
		if (responseUserDataHeader == null) return;

		// The header is expected as "id:name"; only the first two colon-separated parts are used,
		// so a name containing colons is cut at its first colon.
		var responseUserData = responseUserDataHeader.Split(":");
		if (responseUserData.Length < 2) return;

		var responseUserId = responseUserData[0];
		var responseUserName = responseUserData[1];

		// Compared as exact strings against the lowercase hyphenated "D" format, so an id in any
		// other casing or format counts as a mismatch.
		if (responseUserId != CurrentUserUuid.ToString("D"))
		{
			Log.LogOnce(TimeSpan.FromMinutes(10), LogLevel.Warn, "User id in AzureDevops/TFS response does not match the expected value. The app might not work correctly. Expected user id: {0}, got {1} ({2})",
				CurrentUserUuid, responseUserId, responseUserName);
		}
	}

	protected async Task<T> TfsPost<T>(string uri, object body, TfsConnectionSettings settings = null)
	{
		return await InvokeWithAuthRetryAndLimiting(async () =>
		{
			var httpClient = CachedHttpClient.GetHttpClient(settings ?? ConnectionSettings);
			var json = JsonConvert.SerializeObject(body, jsonSettings);
			var response = await httpClient.PostAsync(uri, new StringContent(json, Encoding.UTF8, "application/json"));
			EnsureSuccessfulResponse(response);
			return await GetJson<T>(response.Content);
		});
	}

	protected async Task TfsDelete(string uri, TfsConnectionSettings settings = null)
	{
		await InvokeWithAuthRetryAndLimiting(async () =>
		{
			var httpClient = CachedHttpClient.GetHttpClient(settings ?? ConnectionSettings);
			var response = await httpClient.DeleteAsync(uri);
			EnsureSuccessfulResponse(response);
			// Returns a dummy value so the generic limiting wrapper can be reused for a call with
			// no result.
			return (object) null;
		});
	}

	protected async Task<T> InvokeWithAuthRetryAndLimiting<T>(Func<Task<T>> func)
	{
		try
		{
			// The semaphore slot is held for the whole auth-retry sequence, retries included, and
			// is released in finally even when the call throws.
			await serverConnectionLimiter.WaitAsync();
			return await InvokeWithAuthRetry(async () =>
			{
				return await func.Invoke();
			});
		}
		finally
		{
			serverConnectionLimiter.Release();
		}
	}

	protected async Task<T> GetJson<T>(HttpContent httpContent)
	{
		var json = await httpContent.ReadAsStringAsync();
		return JsonConvert.DeserializeObject<T>(json, jsonSettings);
	}

	protected IConfigurationManager ConfigurationManager { get; }
	protected TfsConnectionSettings ConnectionSettings { get; set; }
	private User CurrentUser { get; set; }
	protected Guid CurrentUserUuid { get; set; }
	private string InstanceId { get; set; }


	private static bool IsAzureDevopsUrl(Uri serverUrl)
	{
		// An Azure DevOps URL is any host under .visualstudio.com, the host dev.azure.com, or a
		// URL starting with the configured Azure DevOps base URL, compared case-insensitively.
		if (serverUrl.Host.ToLower().Contains(".visualstudio.com"))
			return true;

		if (serverUrl.Host.ToLower() == "dev.azure.com")
			return true;
		return serverUrl.AbsoluteUri.StartsWith(HostSettings.AzureDevOpsUrl, StringComparison.OrdinalIgnoreCase);
	}

	protected string GetSanitizedAzureDevopsAccountName(TfsConnectionSettings connectionSettings)
	{
		var uri = new Uri(connectionSettings.CollectionUrl);
		string instanceId;
		if (uri.Host.ToLower().Contains(".visualstudio.com"))
		{
			// For example, host "MyOrg.visualstudio.com" gives "myorg".
			instanceId = uri.Host.Split('.').First().ToLower();
		}
		else if (IsAzureDevopsUrl(uri))
		{
			// Takes the URL path after the base URL's own path and trims the slashes; if the base
			// path is "/", a collection path "/myorg/" gives "myorg".
			instanceId = uri.AbsolutePath.Substring(new Uri(HostSettings.AzureDevOpsUrl).AbsolutePath.Length).Trim('/');
		}
		else
		{
			throw new InvalidOperationException("Not a vsts account: " + uri);
		}

		// Quotes, backticks, angle brackets and newlines become underscores, so the id cannot
		// carry those characters.
		instanceId = instanceId
			.Replace('\'', '_')
			.Replace('"', '_')
			.Replace('`', '_')
			.Replace('<', '_')
			.Replace('>', '_')
			.Replace('\n', '_');

		return instanceId;
	}

	protected static void EnsureSuccessfulResponse(HttpResponseMessage response)
	{
		// 401 and 403 become AuthenticationException rather than the generic HTTP error thrown
		// below.
		if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
			throw new AuthenticationException("Authentication failed. Error code: " + response.StatusCode);
		
		// For Azure DevOps any WWW-Authenticate header counts as an authentication failure, even
		// with a non-error status; the message carries the X-TFS-ServiceError header text.
		if (IsAzureDevopsUrl(response.RequestMessage.RequestUri))
		{
			if (response.Headers.WwwAuthenticate?.Count > 0)
				throw new AuthenticationException("Authentication needed. Error message: " + response.Headers.GetSingleOrDefault("X-TFS-ServiceError"));
		}

		// Any other non-2xx status, including redirects that are not followed, throws
		// HttpRequestException.
		response.EnsureSuccessStatusCode();
	}

	private void ConfigureHttpClient()
	{
		CachedHttpClient = HttpClientFactory.CreateCachedHttpClient<TfsConnectionSettings>(
			configurator: (httpMessageHandler, httpClient, settings) =>
			{
				if (settings == null) throw new ArgumentNullException(nameof(settings));

				httpMessageHandler.PreAuthenticate = true;
				// With redirects off, a redirect comes back as a 3xx response and fails in
				// EnsureSuccessfulResponse rather than being followed silently.
				httpMessageHandler.AllowAutoRedirect = false;

				if (settings.Credentials is OAuthCredentials oAuthCredentials)
				{
					httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
						"Bearer",
						oAuthCredentials.AccessToken.GetValue()
					);
				}
				else if (settings.Credentials is PasswordCredentials credentials)
				{
					// Basic auth sends base64 of "user:password"; with an empty user name this
					// becomes ":token", which is how a personal access token is sent.
					var byteArray = Encoding.ASCII.GetBytes(credentials.UserName + ":" + credentials.Password.GetValue());
					httpMessageHandler.UseDefaultCredentials = false;
					httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
						"Basic",
						Convert.ToBase64String(byteArray)
					);
					
					if (!string.IsNullOrEmpty(credentials.UserName))
					{
						// With a user name, the handler also gets network credentials so it can
						// answer challenge-based authentication.
						httpMessageHandler.Credentials = new System.Net.NetworkCredential(credentials.UserName, credentials.Password.GetValue());
					}
					else
					{
						Log.Debug("Username is not provided, using Basic authentication for PAT token");
					}
				}
				else
				{
					//Defaulting back
					httpMessageHandler.UseDefaultCredentials = true;
				}

				var collectionBaseUrl = settings.CollectionUrl;
				if (!collectionBaseUrl.EndsWith("/"))
					collectionBaseUrl += "/";

				httpClient.BaseAddress = new Uri(collectionBaseUrl);
			});
	}

}

public class TfsBuildSystemCapabilities : IBuildSystemCapabilities
{
	public bool CanDetectUsers => true;
	public string BuildDefintionWording => "build";
}
