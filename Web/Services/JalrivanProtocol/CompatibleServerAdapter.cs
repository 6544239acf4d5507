/*
 * Talks to a server speaking the v1 protocol over HTTP and JSON, turning its root document into
 * metadata and build state. GetMetadata fetches that document, validates its protocol string, and
 * records the current user, the server version and whether state is requested by POST (dynamic
 * protocol) or GET (basic). GetState loads metadata once per settings, then fetches state with an
 * If-None-Match header carrying the last ETag, and on a Not Modified reply returns the cached
 * converted state. SetConnectionSettings clears all of that cache so the next GetState starts
 * over. HTTP clients come from a cached client whose setup callback applies Basic or Bearer
 * authorization taken from the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Protocol.V1;
using Jalrivan.Protocol.V1.Requests;
using Jalrivan.Protocol.V1.Responses;
using Newtonsoft.Json;
using Web.Common;
using Web.Models;
using Web.Services.Builds;
using User = Jalrivan.Entities.User;
using ServerStateRequest = Web.Models.ServerStateRequest;

namespace Web.Services.JalrivanProtocol
{
	public class CompatibleServerAdapter : ServerAdapterBase<CompatibleServerConnectionSettings>
	{
		/// <summary>
		/// Compared case-insensitively with the server's Protocol field; the dynamic value switches
		/// state requests to POST.
		/// </summary>
		private const string BasicV1Protocol = "https://cib-protocol.example/protocol/v1.0/basic";
		private const string DynamicV1Protocol = "https://cib-protocol.example/protocol/v1.0/dynamic";

		private readonly IConfigurationManager configurationManager;
		private readonly IHttpClientFactory httpClientFactory;
		/// <summary>
		/// Per-instance logger tagged with loggingInstanceId so output from several adapters can be
		/// told apart.
		/// </summary>
		private readonly InstanceLogger Log;

		private CachedHttpClient<CompatibleServerConnectionSettings> cachedHttpClient;
		private CompatibleServerConnectionSettings connectionSettings;
		private User currentUser;
		private bool metadataLoaded;
		/// <summary>
		/// Last converted state, returned unchanged when the server answers Not Modified.
		/// </summary>
		private ServerState previousState;
		/// <summary>
		/// ETag of the last full response, sent back as If-None-Match; null means the next request
		/// is unconditional.
		/// </summary>
		private string previousStateEtag;
		/// <summary>
		/// Hash of the request that produced previousState; a different hash drops the ETag.
		/// </summary>
		private string previousStateRequestHash;
		private string serverVersion;
		/// <summary>
		/// Set by GetMetadata from the protocol field; stays false until metadata has loaded.
		/// </summary>
		private bool usePostRequestToGetState;

		public CompatibleServerAdapter(IConfigurationManager configurationManager,
			string loggingInstanceId,
			IHttpClientFactory httpClientFactory)
		{
			this.configurationManager = configurationManager;
			this.httpClientFactory = httpClientFactory;
			Log = new InstanceLogger(GetType());
			Log.InstanceId = loggingInstanceId;
			// The client cache is built once here; the settings passed on each call decide which
			// credentials are used.
			ConfigureHttpClient();
		}

		/// <summary>
		/// Checks run in order: missing protocol, unknown protocol, then null Spaces, each throwing
		/// FormatException.
		/// </summary>
		private void EnsureValidResponse(Jalrivan.Protocol.V1.Responses.Server serverEntity)
		{
			if (string.IsNullOrEmpty(serverEntity.Protocol))
			{
				throw new FormatException("Protocol field is not set. Make sure that you are connecting to correct url.");
			}
			if (
				!serverEntity.Protocol.Equals(BasicV1Protocol, StringComparison.OrdinalIgnoreCase)
				&& !serverEntity.Protocol.Equals(DynamicV1Protocol, StringComparison.OrdinalIgnoreCase))
			{
				throw new FormatException("Unexpected protocol '" + serverEntity.Protocol + "'. " +
					"Expected values: '" + BasicV1Protocol + "' or '" + DynamicV1Protocol + "'");
			}
			if (serverEntity.Spaces == null)
				throw new FormatException("Spaces property cannot be null.");
		}

		/// <summary>
		/// Uses the given settings rather than the stored ones and sends no ETag, so verifying
		/// touches none of the adapter's cached state.
		/// </summary>
		public override async Task VerifyConnectionSettings(CompatibleServerConnectionSettings settings)
		{
			Log.Debug("Verifying settings. Url '{0}'. CredentialsType: {1}", settings.Url, settings.CredentialsType);
			var response = await ApiGet<Jalrivan.Protocol.V1.Responses.Server>(settings.Url, settings, null);
			var serverEntity = response.Data;
			EnsureValidResponse(serverEntity);
		}

		/// <summary>
		/// Throws until SetConnectionSettings has been called. Besides returning metadata it sets
		/// currentUser, serverVersion and usePostRequestToGetState, which GetState relies on.
		/// </summary>
		public override async Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken)
		{
			if (connectionSettings == null)
				throw new InvalidOperationException("Connection settings are not configured for the JalriVan-compatible server");
			var response = await ApiGet<Jalrivan.Protocol.V1.Responses.Server>(connectionSettings.Url, connectionSettings, null);
			var serverEntity = response.Data;
			EnsureValidResponse(serverEntity);

			currentUser = serverEntity.CurrentUser != null
				? new User(serverEntity.CurrentUser.Id, serverEntity.CurrentUser.Name)
				: null;
			serverVersion = serverEntity.ServerVersion;
			usePostRequestToGetState = serverEntity.Protocol.Equals(DynamicV1Protocol, StringComparison.OrdinalIgnoreCase);
			var spaceMetadata = serverEntity.Spaces.Select(ConvertMetadata);
			return new ServerMetadata(
				serverType: "cs",
				id: serverEntity.Id,
				name: serverEntity.Name,
				webUrl: serverEntity.WebUrl,
				currentUser: currentUser,
				spaces: spaceMetadata,
				canDetectUsers: serverEntity.CanDetectUsers,
				serverVersion: serverVersion
			);
		}

		private SpaceMetadata ConvertMetadata(Space space)
		{
			var buildDefinitions = space.BuildDefinitions.Select(d => new BuildDefinitionMetadata(d.Id, d.Name, d.WebUrl, d.Folder));
			// Only id, name, web URL and definitions come from the server; the remaining
			// SpaceMetadata arguments are fixed null or false.
			return new SpaceMetadata(space.Id, space.Name, space.WebUrl, null, buildDefinitions,  null,  null,  null, false);
		}

		/// <summary>
		/// The flag is set only after GetMetadata returns, so a failed load is retried on the next
		/// GetState.
		/// </summary>
		private async Task EnsureMetadataLoaded(CancellationToken cancellationToken)
		{
			if (!metadataLoaded)
			{
				Log.Debug("Loading metadata");
				await GetMetadata(cancellationToken);
				Log.Debug("Loaded metadata");
				metadataLoaded = true;
			}
		}

		/// <summary>
		/// Keeps connectionSettings; usePostRequestToGetState is not cleared here but is recomputed
		/// by the metadata reload that metadataLoaded = false forces.
		/// </summary>
		private void ResetState()
		{
			previousStateEtag = null;
			previousState = null;
			previousStateRequestHash = null;
			currentUser = null;
			metadataLoaded = false;
		}

		/// <summary>
		/// Metadata is loaded first so usePostRequestToGetState matches the server's current
		/// protocol before choosing GET or POST.
		/// </summary>
		public override async Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken)
		{
			await EnsureMetadataLoaded(cancellationToken);
			// For example, a request whose two spaces both have null or empty definition lists
			// gets an empty state without any HTTP call.
			var hasRequestedBuildDefinitions = stateRequest.Spaces
				.Where(s => s.BuildDefinitions != null)
				.SelectMany(s => s.BuildDefinitions)
				.Any();
			if (!hasRequestedBuildDefinitions)
				return GetEmptyState(stateRequest);
			// Clearing both fields before throwing lets the next call proceed with an
			// unconditional request.
			if (previousStateEtag != null && previousState == null)
			{
				// Something went wrong, let's reset local state
				previousStateEtag = null;
				previousState = null;
				throw new InvalidOperationException("We don't have previous state, but have etag. This is a bug.");
			}
			// The cached state was converted for the request it came with, so a changed request
			// is sent without the ETag and gets a full answer.
			var requestHash = stateRequest.GetHash();
			if (requestHash != previousStateRequestHash)
				previousStateEtag = null;
			ServerResponse<Jalrivan.Protocol.V1.Responses.Server> response;
			// POST sends a body listing only the requested spaces and definitions; GET fetches the
			// whole root document.
			if (usePostRequestToGetState)
			{
				var request = GetServerStateRequest(stateRequest);
				response = await ApiSend<Jalrivan.Protocol.V1.Responses.Server>(HttpMethod.Post, connectionSettings.Url, request, connectionSettings,
					previousStateEtag);
			}
			else
			{
				response = await ApiGet<Jalrivan.Protocol.V1.Responses.Server>(connectionSettings.Url, connectionSettings, previousStateEtag);
			}
			// The ETag is only sent when the request hash matched, so the cached state was
			// converted for this same request.
			if (response.NotModified)
			{
				Log.Trace("Received Not-Modified response");
				if (previousState != null)
					return previousState;
				throw new InvalidOperationException("Server returned Not-Modified response when state token was absent.");
			}
			// The cache is updated only after conversion succeeds; a response without an ETag
			// stores null and the next request is unconditional.
			var state = ConvertServerState(stateRequest, response.Data);
			previousState = state;
			previousStateEtag = response.ETag;
			previousStateRequestHash = requestHash;
			return state;
		}

		private ServerState ConvertServerState(ServerStateRequest stateRequest, Jalrivan.Protocol.V1.Responses.Server serverEntity)
		{
			var spaceStates = new List<SpaceState>();
			// The output follows the request, not the server. Spaces missing on the server are
			// dropped, requested definitions the server lacks are skipped, and a requested space
			// without definitions gets none. A server space with a repeated definition Id makes
			// ToDictionary throw.
			foreach (var requestedSpace in stateRequest.Spaces)
			{
				var buildDefinitionStates = new List<BuildDefinitionState>();
				// First server space with the requested Id; none means that space is left out of
				// the result.
				var space = serverEntity.Spaces.FirstOrDefault(s => s.Id == requestedSpace.Id);
				if (space != null)
				{
					var index = space.BuildDefinitions.ToDictionary(d => d.Id);
					foreach (var requestedDefinition in requestedSpace.BuildDefinitions ?? Enumerable.Empty<Web.Models.BuildDefinitionRequest>())
					{
						var bd = index.GetOrDefault(requestedDefinition.Id);
						if (bd != null)
						{
							buildDefinitionStates.Add(ConvertBuildDefinitionState(bd));
						}
					}
					spaceStates.Add(new SpaceState(requestedSpace.Id, buildDefinitionStates));
				}
			}
			// The id is taken from the request, not from the server's response.
			return new ServerState(
				id: stateRequest.Id,
				serverType: ServerType,
				spaces: spaceStates);
		}

		private BuildDefinitionState ConvertBuildDefinitionState(BuildDefinition buildDefinition)
		{
			// A null branch list becomes empty rather than failing.
			var branches = buildDefinition.Branches?.Select(ConvertBranchState) ?? Enumerable.Empty<BuildBranchState>();
			return new BuildDefinitionState(
				buildDefinition.Id,
				branches);
		}

		private BuildBranchState ConvertBranchState(BuildBranch b)
		{
			var buildStates = b.Builds?.Select(ConvertBuildState) ?? Enumerable.Empty<BuildState>();
			return new BuildBranchState(b.Id, buildStates);
		}

		private BuildState ConvertBuildState(Build build)
		{
			var contributors = build.Contributors?.Select(ConvertUser) ?? Enumerable.Empty<User>();
			return new BuildState(
				id: build.Id,
				status: (BuildStatus) Enum.Parse(typeof(BuildStatus), build.Status.ToString()),
				queueTime: build.QueueTime,
				startTime: build.StartTime,
				finishTime: build.FinishTime,
				triggeredByUser: ConvertUser(build.TriggeredByUser),
				isPrivateBuild: false,
				webUrl: build.WebUrl,
				contributors: contributors);
		}

		/// <summary>
		/// Both a null user and a user with a null Id give null, so a build with no identifiable
		/// trigger has no triggering user.
		/// </summary>
		private User ConvertUser(Jalrivan.Protocol.V1.Responses.User user)
		{
			if (user?.Id == null)
				return null;
			return new User(user.Id, user.Name);
		}

		/// <summary>
		/// Builds the POST body; a space with null definitions is sent with an empty list.
		/// </summary>
		private Jalrivan.Protocol.V1.Requests.ServerStateRequest GetServerStateRequest(ServerStateRequest stateRequest)
		{
			var request = new Jalrivan.Protocol.V1.Requests.ServerStateRequest();
			request.Id = stateRequest.Id;
			request.Spaces = stateRequest.Spaces.Select(s => new Jalrivan.Protocol.V1.Requests.SpaceStateRequest
			{
				Id = s.Id,
				BuildDefinitions = (s.BuildDefinitions ?? Enumerable.Empty<Web.Models.BuildDefinitionRequest>()).Select(d => new Jalrivan.Protocol.V1.Requests.BuildDefinitionRequest
				{
					Id = d.Id,
				}).ToList()
			}).ToList();
			return request;
		}

		public string ServerType => "cs";

		/// <summary>
		/// Each requested space is kept but with no definitions, so callers still see every space
		/// they asked for.
		/// </summary>
		private ServerState GetEmptyState(ServerStateRequest stateRequest)
		{
			return new ServerState(
				id: stateRequest.Id,
				serverType: ServerType,
				spaces: stateRequest.Spaces.Select(s => new SpaceState(
					id: s.Id,
					buildDefinitions: new List<BuildDefinitionState>()
				)));
		}

		/// <summary>
		/// ResetState forces a metadata reload and a full, ETag-free state fetch on the next
		/// GetState.
		/// </summary>
		public override void SetConnectionSettings(CompatibleServerConnectionSettings settings)
		{
			if (settings == null)
				throw new ArgumentNullException("settings");
			connectionSettings = settings;
			ResetState();
			Log.Debug("Configuring adapter. Url '{0}'. CredentialsType: {1}", settings.Url, settings.CredentialsType);
		}

		/// <summary>
		/// Returns the user recorded by the last GetMetadata; null before metadata loads, after a
		/// reset, or when the server reports none.
		/// </summary>
		public override async Task<User> GetCurrentUser()
		{
			return currentUser;
		}

		public override async Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null)
		{
		}

		public override string DisplayName => "JalriVan-Compatible";

		public override async Task<ServerConnectionInfo> GetServerConnectionInfo()
		{
			return new ServerConnectionInfo
			{
				ServerType = "cs"
			};
		}

		#region Protocol helpers

		/// <summary>
		/// The body is serialized as UTF-8 JSON only when present. Response.Headers.ETag.Tag keeps
		/// its quotes, which EntityTagHeaderValue requires, so a stored ETag can be sent back
		/// unchanged. A 304 yields NotModified with no data or ETag.
		/// </summary>
		private async Task<ServerResponse<T>> ApiSend<T>(HttpMethod method, string uri,
			object body, CompatibleServerConnectionSettings settings, string etag) where T : class
		{
			var httpClient = cachedHttpClient.GetHttpClient(settings);
			using var httpRequestMessage = new HttpRequestMessage(method, uri);
			if (body != null)
			{
				var json = JsonConvert.SerializeObject(body, JsonSerializerUtils.FormattedSettings);
				httpRequestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
			}
			if (!string.IsNullOrEmpty(etag))
			{
				httpRequestMessage.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(etag));
			}
			// Disposed when the method returns, after the content has been read.
			using var response = await httpClient.SendAsync(httpRequestMessage);
			EnsureResponseSuccess(response);
			if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
			{
				return new ServerResponse<T>
				{
					NotModified = true,
				};
			}
			var data = await GetJson<T>(response.Content);
			return new ServerResponse<T>
			{
				Data = data,
				ETag = response.Headers.ETag?.Tag
			};
		}

		private async Task<ServerResponse<T>> ApiGet<T>(string uri, CompatibleServerConnectionSettings settings,
			string etag) where T : class
		{
			return await ApiSend<T>(HttpMethod.Get, uri, null, settings, etag);
		}

		/// <summary>
		/// 401 and 403 become AuthenticationException; 304 returns early because
		/// EnsureSuccessStatusCode accepts only 2xx codes and would throw on it.
		/// </summary>
		private static void EnsureResponseSuccess(HttpResponseMessage response)
		{
			if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
				|| response.StatusCode == System.Net.HttpStatusCode.Forbidden)
			{
				throw new AuthenticationException("Authentication failed. Error code: " + response.StatusCode);
			}
			if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
				return;
			response.EnsureSuccessStatusCode();
		}

		private void ConfigureHttpClient()
		{
			// The callback receives the handler, the client and the settings for which the client
			// is being built.
			cachedHttpClient = httpClientFactory.CreateCachedHttpClient<CompatibleServerConnectionSettings>((httpMessageHandler, httpClient, settings) =>
			{
				httpMessageHandler.PreAuthenticate = true;
				httpMessageHandler.AllowAutoRedirect = true;

				var tokenCredentials = settings.Credentials as TokenCredentials;
				var passwordCredentials = settings.Credentials as PasswordCredentials;
				if (passwordCredentials != null)
				{
					// Password credentials go both to the handler and into an explicit Basic
					// header, e.g. user "a" with password "b" sends the Base64 of "a:b".
					httpMessageHandler.Credentials = new System.Net.NetworkCredential(passwordCredentials.UserName, passwordCredentials.Password.GetValue());
					var byteArray = Encoding.ASCII.GetBytes(passwordCredentials.UserName + ":" + passwordCredentials.Password.GetValue());
					httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
				}
				else if (tokenCredentials != null)
				{
					// Token credentials are sent as a Bearer header; any other credential type
					// adds no Authorization header.
					httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenCredentials.Token.GetValue());
				}
				// Accepts JSON and also any other media type.
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
			}, null);
		}

		/// <summary>
		/// Reads the whole body as a string, then deserializes with the same serializer settings
		/// used for request bodies.
		/// </summary>
		private async Task<T> GetJson<T>(HttpContent httpContent)
		{
			var content = await httpContent.ReadAsStringAsync();
			return JsonConvert.DeserializeObject<T>(content, JsonSerializerUtils.FormattedSettings);
		}

		/// <summary>
		/// When NotModified is true, Data and ETag are left unset.
		/// </summary>
		private class ServerResponse<T>
		{
			public bool NotModified { get; set; }
			public string ETag { get; set; }

			public T Data { get; set; }
		}

		#endregion
	}
}
