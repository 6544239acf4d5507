/*
 * Connects to a Jira server over its REST API, publishes the user's saved filters as work-item
 * queries inside one fixed space, and reports the issues each requested filter matches, with
 * author, update time and a browse link. SetConnectionSettings must run first: it builds the
 * authenticated client and clears the cached user, server info and chosen search endpoint. The
 * metadata, state, connection-info and current-user calls then load server info and the current
 * user on first use. Issue searches pick between the v3 and v2 search endpoints and remember
 * whichever worked. Every request goes through a nested client that turns failed, empty or
 * unparseable responses into JiraApiRequestException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Newtonsoft.Json;
using Web.Models;
using Web.Services.Builds;

namespace Web.Services.Jira
{
    public class JiraAdapter : ServerAdapterBase<JiraConnectionSettings>
    {
        /// <summary>
        /// Id of the only space this adapter exposes; GetState finds the filters space in a request
        /// by this exact id, so metadata and state must agree on it.
        /// </summary>
        public static readonly string FiltersSpaceId = "~filters";

        private readonly InstanceLogger Log;
        private readonly IConfigurationManager configurationManager;

        private JiraConnectionSettings connectionSettings;
        /// <summary>
        /// Owned by the adapter and null until SetConnectionSettings runs, which is why the query
        /// paths throw InvalidOperationException first; a new settings call disposes and replaces
        /// it.
        /// </summary>
        private JiraRestClient jiraClient;
        /// <summary>
        /// Cached together with jiraServerInfo by EnsureCurrentUserAndServerInfoLoaded; both are
        /// cleared when settings change.
        /// </summary>
        private JiraUserDto jiraUser;
        private JiraServerInfoDto jiraServerInfo;
        /// <summary>
        /// Stays Unknown until a search succeeds; after that GetIssuesForFilter uses only the
        /// pinned endpoint, with no further fallback.
        /// </summary>
        private JiraSearchApiVersion searchApiVersion;

        /// <summary>
        /// Only stores dependencies; no client exists until SetConnectionSettings is called.
        /// </summary>
        public JiraAdapter(IConfigurationManager configurationManager, string loggingInstanceId)
        {
            this.configurationManager = configurationManager;
            Log = new InstanceLogger(GetType()) { InstanceId = loggingInstanceId };
        }

        /// <summary>
        /// Used as maxResults for each page of the filter search.
        /// </summary>
        public int MaxPageSize { get; set; } = 50;

        /// <summary>
        /// The issue searches request a single page with this maxResults and no startAt, so a
        /// filter matching more issues reports only the first page the server returns.
        /// </summary>
        public int MaxIssuesPerQuery { get; set; } = 50;

        /// <summary>
        /// Each filter becomes a work-item query whose link is built from the server's BaseUrl,
        /// e.g. filter 10000 gives BaseUrl + "/issues/?filter=10000"; all queries go into the
        /// single filters space.
        /// </summary>
        public override async Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken)
        {
            await EnsureCurrentUserAndServerInfoLoaded();

            var filters = await GetAllJiraFilters(cancellationToken);
            var workItems = new List<WorkItemQueryMetadata>();
            foreach (var filter in filters)
            {
                workItems.Add(new WorkItemQueryMetadata(
                    filter.Id,
                    filter.Name,
                    jiraServerInfo.BaseUrl + "/issues/?filter=" + filter.Id,
                    null));
            }

            // The space carries only the filter queries; its other collections are left null.
            var space = new SpaceMetadata(FiltersSpaceId, "filters", null, null, null, workItems, null, null, false);

            // ServerId serves as both id and name, and the version reported is the one loaded from
            // serverInfo.
            return new ServerMetadata(ServerType, ServerId, ServerId, connectionSettings.ServerUrl, ConvertUser(jiraUser), new[] { space }, true, jiraServerInfo.Version);
        }

        /// <summary>
        /// Pages through the filter search, using the number already collected as startAt; e.g.
        /// Total 120 with MaxPageSize 50 requests startAt 0, 50 and 100, and stops once the count
        /// reaches 120 or the server marks a page as last.
        /// </summary>
        private async Task<List<JiraFilterDto>> GetAllJiraFilters(CancellationToken cancellationToken)
        {
            if (this.jiraClient == null)
            {
                throw new InvalidOperationException("Jira client is not configured.");
            }

            var filters = new List<JiraFilterDto>();
            try
            {
                PagedFilterResult<JiraFilterDto> filterResult;
                do
                {
                    // startAt follows the collected count, so each request continues where the
                    // previous page ended.
                    var resource = "rest/api/2/filter/search?maxResults=" + MaxPageSize + "&startAt=" + filters.Count;
                    filterResult = await this.jiraClient.GetAsync<PagedFilterResult<JiraFilterDto>>(resource, cancellationToken);
                    filters.AddRange(filterResult.Values);

                } while (filters.Count < filterResult.Total && !filterResult.IsLast);
            }
            catch (JiraApiRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound || exception.StatusCode == HttpStatusCode.InternalServerError)
            {
                // older servers have no paged filter search; fall back to favourite filters
                var favoriteFilters = await this.jiraClient.GetAsync<JiraFilterDto[]>("rest/api/2/filter/favourite", cancellationToken);
                // Favourites are appended to any pages already fetched before the error, so the
                // same filter can appear twice; the grouping by Id below keeps the first copy.
                filters.AddRange(favoriteFilters);
            }

            // filter out duplicates
            return filters.GroupBy(f => f.Id).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Only the filters space in the request is answered; every other requested space is
        /// ignored. Each requested filter triggers its own search, one after another.
        /// </summary>
        public override async Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken)
        {
            await EnsureCurrentUserAndServerInfoLoaded();

            var spaces = new List<SpaceState>();

            // When the request has no filters space, the returned state has an empty space list.
            var filterSpace = stateRequest.Spaces.FirstOrDefault(s => s.Id == FiltersSpaceId);
            if (filterSpace != null)
            {
                var workItemQueryStates = new List<WorkItemQueryState>();
                foreach (var filter in filterSpace.WorkItemQueries)
                {
                    var issues = await GetIssuesForFilter(filter.Id, cancellationToken);
                    var workItemStates = new List<WorkItemState>();
                    foreach (var issue in issues)
                    {

                        // The author of the first changelog history entry is taken; a missing
                        // changelog, history list or author all yield null here.
                        var user = ConvertUser(issue.ChangeLog?.Histories?.FirstOrDefault()?.Author);
                        if (user == null)
                        {
                            // if it's just created its history is empty. But creator is available
                            user = ConvertUser(issue.Fields.Creator);
                        }

                        // The revision is the update time in ticks, so any change to Updated
                        // produces a new revision; a missing update time gives revision 0.
                        var workItemState = new WorkItemState(
                            id: issue.Key,
                            type: WorkItemType.Issue,
                            date: issue.Fields.Updated,
                            author: user,
                            revision: issue.Fields.Updated?.Ticks ?? 0,
                            description: issue.Fields.Summary,
                            url: $"{jiraServerInfo.BaseUrl}/browse/{issue.Key}");

                        workItemStates.Add(workItemState);
                    }

                    workItemQueryStates.Add(new WorkItemQueryState(filter.Id, workItemStates));
                }

                spaces.Add(new SpaceState(FiltersSpaceId, null, workItemQueryStates, null, null, null));
            }

            return new ServerState(stateRequest.Id, this.ServerType, spaces);
        }

        /// <summary>
        /// With an endpoint already pinned, only that endpoint is called. While Unknown, the
        /// enhanced search is tried first if preferred, and a 404, 405 or 410 falls through to the
        /// legacy search. A removal status from legacy retries enhanced. Whichever call succeeds is
        /// pinned; any other error propagates and leaves the choice Unknown, so the next call
        /// probes again.
        /// </summary>
        private async Task<IReadOnlyList<IssueWithChangelog>> GetIssuesForFilter(string filterId, CancellationToken cancellationToken)
        {
            if (this.jiraClient == null)
            {
                throw new InvalidOperationException("Jira client is not configured.");
            }

            switch (this.searchApiVersion)
            {
                case JiraSearchApiVersion.EnhancedRest3:
                    {
                        var enhancedResults = await ExecuteEnhancedSearch(filterId, cancellationToken);
                        // A response without an Issues array counts as no matches.
                        return enhancedResults.Issues ?? Array.Empty<IssueWithChangelog>();
                    }
                case JiraSearchApiVersion.LegacyRest2:
                    {
                        var legacyResults = await ExecuteLegacySearch(filterId, cancellationToken);
                        return legacyResults.Issues ?? Array.Empty<IssueWithChangelog>();
                    }
            }

            // Reached only while the endpoint is still Unknown.
            var preferEnhanced = ShouldPreferEnhancedApi();
            if (preferEnhanced)
            {
                try
                {
                    var enhancedResults = await ExecuteEnhancedSearch(filterId, cancellationToken);
                    this.searchApiVersion = JiraSearchApiVersion.EnhancedRest3;
                    this.Log.Info("Using Jira enhanced search API (/rest/api/3/search/jql) for {0}.", connectionSettings?.ServerUrl ?? "unknown");
                    return enhancedResults.Issues ?? Array.Empty<IssueWithChangelog>();
                }
                catch (JiraApiRequestException exception) when (IsEndpointRemovalStatus(exception.StatusCode))
                {
                    this.Log.Warn(
                        "Enhanced search API not available on Jira server {0} (HTTP {1}). Falling back to legacy API.",
                        connectionSettings?.ServerUrl ?? "unknown",
                        (int)exception.StatusCode);
                }
            }

            try
            {
                var legacyResults = await ExecuteLegacySearch(filterId, cancellationToken);
                if (this.searchApiVersion == JiraSearchApiVersion.Unknown)
                {
                    this.searchApiVersion = JiraSearchApiVersion.LegacyRest2;
                    this.Log.Info("Using Jira legacy search API (/rest/api/2/search) for {0}.", connectionSettings?.ServerUrl ?? "unknown");
                }

                return legacyResults.Issues ?? Array.Empty<IssueWithChangelog>();
            }
            catch (JiraApiRequestException exception) when (IsEndpointRemovalStatus(exception.StatusCode))
            {
                this.Log.Warn(
                    "Legacy search API returned HTTP {0} for Jira server {1}. Retrying with enhanced API.",
                    (int)exception.StatusCode,
                    connectionSettings?.ServerUrl ?? "unknown");

                var enhancedResults = await ExecuteEnhancedSearch(filterId, cancellationToken);
                this.searchApiVersion = JiraSearchApiVersion.EnhancedRest3;
                this.Log.Info("Using Jira enhanced search API (/rest/api/3/search/jql) for {0}.", connectionSettings?.ServerUrl ?? "unknown");
                return enhancedResults.Issues ?? Array.Empty<IssueWithChangelog>();
            }
        }

        /// <summary>
        /// Queries the v2 search with the JQL "filter=&lt;id&gt;" URL-encoded, limiting fields to
        /// those GetState reads and expanding the changelog, which provides the author lookup.
        /// </summary>
        private Task<PagedIssueResult<IssueWithChangelog>> ExecuteLegacySearch(string filterId, CancellationToken cancellationToken)
        {
            var queryString = "rest/api/2/search" +
                $"?maxResults={MaxIssuesPerQuery}" +
                $"&jql={System.Web.HttpUtility.UrlEncode("filter=" + filterId)}" +
                $"&fields=summary,updated,key,creator" +
                $"&expand=changelog";

            return ExecuteSearchRequest<PagedIssueResult<IssueWithChangelog>>(queryString, cancellationToken);
        }

        /// <summary>
        /// Same query against the v3 search/jql endpoint; only the resource path and result type
        /// differ from the legacy search.
        /// </summary>
        private Task<SearchAndReconcileResults<IssueWithChangelog>> ExecuteEnhancedSearch(string filterId, CancellationToken cancellationToken)
        {
            var queryString = "rest/api/3/search/jql" +
                $"?maxResults={MaxIssuesPerQuery}" +
                $"&jql={System.Web.HttpUtility.UrlEncode("filter=" + filterId)}" +
                $"&fields=summary,updated,key,creator" +
                $"&expand=changelog";

            return ExecuteSearchRequest<SearchAndReconcileResults<IssueWithChangelog>>(queryString, cancellationToken);
        }

        /// <summary>
        /// Common guard so that both search variants fail the same way when no client is
        /// configured.
        /// </summary>
        private Task<T> ExecuteSearchRequest<T>(string resource, CancellationToken cancellationToken)
        {
            if (this.jiraClient == null)
            {
                throw new InvalidOperationException("Jira client is not configured.");
            }

            return this.jiraClient.GetAsync<T>(resource, cancellationToken);
        }

        /// <summary>
        /// Builds the client used for every request: gzip/deflate decompression, the configured
        /// proxy if any, JSON accept header and a product user agent.
        /// </summary>
        private JiraRestClient CreateHttpClient(JiraConnectionSettings settings)
        {
            var httpClientHandler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            if (this.configurationManager.WebProxy != null)
            {
                httpClientHandler.Proxy = this.configurationManager.WebProxy;
                httpClientHandler.UseProxy = true;
            }

            var baseUrl = EnsureTrailingSlash(settings.ServerUrl);
            var httpClient = new HttpClient(httpClientHandler)
            {
                BaseAddress = new Uri(baseUrl)
            };

            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("JalriVan/" + this.configurationManager.AppVersion);

            // A blank user name with a password sends the password as a Bearer token; a user name
            // and password send Basic; OAuth sends its access token as Bearer. Any other
            // credential type, or blank values, leaves requests without an Authorization header.
            string bearerToken = null;
            string username = null;
            string password = null;

            switch (settings.Credentials)
            {
                case PasswordCredentials basicCredentials:
                    username = basicCredentials.UserName; 
                    password = basicCredentials.Password?.GetValue();

                // if username is not provided then password is used as API Token
                    if (string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
                {
                        bearerToken = password;
                        username = null;
                        password = null;
                    }
                    break;
                case OAuthCredentials o:
                    bearerToken = o.AccessToken?.GetValue();
                    break;
            }

            if (!string.IsNullOrWhiteSpace(bearerToken))
                {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }
            else if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
            {
                // Basic authentication encodes "username:password" as UTF-8 bytes, then as Base64.
                var credentialBytes = Encoding.UTF8.GetBytes(username + ":" + password);
                var base64Credential = Convert.ToBase64String(credentialBytes);
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", base64Credential);
            }

            return new JiraRestClient(httpClient);
        }

        /// <summary>
        /// Returns true when no server info is loaded, when the deployment type is "cloud" in any
        /// letter case, or when the major version is at least 1000; e.g. [1001, 0] prefers
        /// enhanced, while [9, 12, 0] on a non-cloud deployment does not.
        /// </summary>
        private bool ShouldPreferEnhancedApi()
        {
            if (this.jiraServerInfo == null)
            {
                return true;
            }

            var deploymentType = GetDeploymentType();
            if (!string.IsNullOrEmpty(deploymentType) && deploymentType.Equals("cloud", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var versionNumbers = this.jiraServerInfo.VersionNumbers;
            if (versionNumbers != null && versionNumbers.Length > 0 && versionNumbers[0] >= 1000)
            {
                return true; // Jira Cloud ships constantly and uses 4-digit version numbers
            }

            return false;
        }

        private string GetDeploymentType() => this.jiraServerInfo?.DeploymentType;

        /// <summary>
        /// Only 410, 404 and 405 are read as "this endpoint does not exist here"; authentication
        /// failures, server errors and parse errors still propagate from the search.
        /// </summary>
        private static bool IsEndpointRemovalStatus(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.Gone
                   || statusCode == HttpStatusCode.NotFound
                   || statusCode == HttpStatusCode.MethodNotAllowed;
        }

        /// <summary>
        /// The user name falls back from Name to AccountId to DisplayName, whichever the server
        /// filled in first.
        /// </summary>
        public override async Task<ServerConnectionInfo> GetServerConnectionInfo()
        {
            await EnsureCurrentUserAndServerInfoLoaded();

            return new ServerConnectionInfo
            {
                Url = connectionSettings?.ServerUrl,
                ServerType = this.ServerType,
                UserName = this.jiraUser?.Name ?? this.jiraUser?.AccountId ?? this.jiraUser?.DisplayName,
                ServerVersion = this.jiraServerInfo.Version,
                AuthenticationType = connectionSettings?.Type.ToString()
            };
        }

        /// <summary>
        /// Jira has no builds, so queueing is rejected outright.
        /// </summary>
        public override Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null)
        {
            throw new NotSupportedException();
        }

        public override async Task<User> GetCurrentUser()
        {
            await EnsureCurrentUserAndServerInfoLoaded();
            return ConvertUser(jiraUser);
        }

        /// <summary>
        /// Skips the round trips only when both caches are filled. Otherwise it reloads server
        /// info, then the current user; if the second request fails, jiraUser stays null and the
        /// next call fetches both again. These requests ignore any caller cancellation.
        /// </summary>
        private async Task EnsureCurrentUserAndServerInfoLoaded()
        {
            if (this.jiraClient == null)
            {
                throw new InvalidOperationException("Jira client is not configured.");
            }

            if (jiraUser != null && this.jiraServerInfo != null)
            {
                return;
            }

            this.jiraServerInfo = await this.jiraClient.GetAsync<JiraServerInfoDto>("rest/api/2/serverInfo", CancellationToken.None);

            var deploymentType = this.jiraServerInfo.DeploymentType ?? "unknown";
            Log.Info("Loaded Jira server info. Server version: {0}. Deployment: {1}. Url: {2}", this.jiraServerInfo.Version, deploymentType, connectionSettings.ServerUrl);

            jiraUser = await this.jiraClient.GetAsync<JiraUserDto>("rest/api/2/myself", CancellationToken.None);
        }

        /// <summary>
        /// Always "jira", taken from the connection-setting type name.
        /// </summary>
        public string ServerType => ConnectionSettingType.Jira.ToString().ToLower();

        /// <summary>
        /// Lowercased host of the configured URL; it requires connection settings to have been set.
        /// </summary>
        public string ServerId => new Uri(connectionSettings.ServerUrl).Host.ToLower();

        /// <summary>
        /// Falls back to a fixed name before settings are set, since ServerId cannot be computed
        /// then.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                if (connectionSettings != null)
                    return ServerId;

                return "jira";
            }
        }

        /// <summary>
        /// Uses a throwaway client built from the given settings and leaves the adapter's own
        /// client and caches untouched; any request failure surfaces as a JiraApiRequestException.
        /// </summary>
        public override async Task VerifyConnectionSettings(JiraConnectionSettings settings)
        {
            using (var client = CreateHttpClient(settings))
            {
                await client.GetAsync<JiraUserDto>("rest/api/2/myself", CancellationToken.None);
            }
        }

        /// <summary>
        /// A null argument throws before anything changes. Resetting the caches and the search
        /// endpoint makes the next call probe the new server afresh.
        /// </summary>
        public override void SetConnectionSettings(JiraConnectionSettings settings)
        {
            connectionSettings = settings ?? throw new ArgumentNullException(nameof(settings));

            jiraClient?.Dispose();
            jiraClient = CreateHttpClient(connectionSettings);

            Log.Debug("Configuring adapter for '{0}'.", settings.ServerUrl);

            jiraUser = null;
            jiraServerInfo = null;
            searchApiVersion = JiraSearchApiVersion.Unknown;
        }

        /// <summary>
        /// Null or blank input is returned as is, so building the client's Uri from it fails there.
        /// </summary>
        private static string EnsureTrailingSlash(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return url;
            }

            return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
        }

        /// <summary>
        /// The id prefers AccountId, then Name, Key, email and display name; e.g. a user with only
        /// Key "k1" becomes id "k1", name "k1", and a user with no fields becomes id and name
        /// "jira-user".
        /// </summary>
        private static User ConvertUser(JiraUserDto user)
        {
            if (user == null)
            {
                return null;
            }

            var id = user.AccountId ?? user.Name ?? user.Key ?? user.EmailAddress ?? user.DisplayName;
            var name = user.DisplayName ?? user.Name ?? user.EmailAddress ?? id ?? "jira-user";
            return new User(id ?? name, name);
        }

        /// <summary>
        /// Wraps and owns one HttpClient; disposing this wrapper disposes that client.
        /// </summary>
        private sealed class JiraRestClient : IDisposable
        {
            private readonly HttpClient httpClient;

            public JiraRestClient(HttpClient httpClient)
            {
                this.httpClient = httpClient;
            }

            /// <summary>
            /// Reads the body before checking the status so that the error carries the server's
            /// response text. Non-success statuses, blank bodies, JSON that deserializes to null
            /// and malformed JSON all raise JiraApiRequestException. The last three carry the
            /// success status code, so the callers' 404/500 and 404/405/410 filters do not catch
            /// them.
            /// </summary>
            public async Task<T> GetAsync<T>(string resource, CancellationToken cancellationToken)
            {
                using (var response = await this.httpClient.GetAsync(resource, cancellationToken).ConfigureAwait(false))
                {
                    var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new JiraApiRequestException(
                            response.StatusCode,
                            $"Jira API request to '{resource}' failed with status {(int)response.StatusCode} {response.ReasonPhrase}.",
                            content);
                    }

                    if (string.IsNullOrWhiteSpace(content))
                    {
                        throw new JiraApiRequestException(
                            response.StatusCode,
                            $"Jira API response from '{resource}' did not contain a body.",
                            content);
                    }

                    try
                    {
                        var result = JsonConvert.DeserializeObject<T>(content);
                        if (result == null)
                        {
                            throw new JiraApiRequestException(
                                response.StatusCode,
                                $"Failed to parse Jira API response from '{resource}'.",
                                content);
                        }

                        return result;
                    }
                    catch (JsonException ex)
                    {
                        throw new JiraApiRequestException(
                            response.StatusCode,
                            $"Failed to parse Jira API response from '{resource}': {ex.Message}",
                            content);
                    }
                }
            }

            public void Dispose()
            {
                this.httpClient.Dispose();
            }
        }
    }
}
