/*
 * Turns a connection type string into a newly built server adapter, matching the string
 * case-insensitively against a fixed set of names. Most adapters are built from the configuration
 * manager, the logging instance id and the HTTP client factory. The demo, Jalrivan service and
 * Jira adapters get smaller sets of dependencies. A type that matches no name raises an
 * ArgumentException.
 */
using Web.Services.Github;

namespace Web.Services.Builds;
using Appveyor;
using JalrivanProtocol;
using Jalrivan.Entities.Connector.V1;
using Demo;
using Gitlab;
using Jenkins;
using Teams;
using Tfs;
using TeamCity;
using Travis;
using Jira;

/// <summary>
/// The primary constructor parameters are copied into read-only fields, and every adapter this
/// factory creates is built from them.
/// </summary>
public class ServerAdapterFactory(
    IConfigurationManager configurationManager,
    IHttpClientFactory httpClientFactory,
    IJalrivanServiceClient jalrivanServiceClient,
    IJalrivanTeamManager jalrivanTeamManager) : IServerAdapterFactory
{
    private readonly IJalrivanServiceClient jalrivanServiceClient = jalrivanServiceClient;
    private readonly IJalrivanTeamManager jalrivanTeamManager = jalrivanTeamManager;
    private readonly IConfigurationManager configurationManager = configurationManager;
    private readonly IHttpClientFactory httpClientFactory = httpClientFactory;

    public IServerAdapter CreateAdapter(
                string type,
                string loggingInstanceId)
    {
        // The string is lowercased with the current culture, so "TFS" and "tfs" both match. A null
        // type fails here with a NullReferenceException before any comparison.
        var typeString = type.ToLower();
        if (typeString == "tfs")
        {
            return new MultiVersionTfsAdapter(this.configurationManager, loggingInstanceId, httpClientFactory);
        }

        // "vsts" is an alias that yields the same multi-version TFS adapter as "tfs".
        if (typeString == "vsts")
        {
            return new MultiVersionTfsAdapter(this.configurationManager, loggingInstanceId, httpClientFactory);
        }

        if (typeString == "appveyor")
        {
            return new AppVeyorAdapter(this.configurationManager, loggingInstanceId, httpClientFactory);
        }

        if (typeString == "jenkins")
        {
            return new JenkinsAdapter(this.configurationManager, loggingInstanceId, httpClientFactory);
        }

        if (typeString == "travis")
        {
            return new TravisAdapter(this.configurationManager, loggingInstanceId, httpClientFactory);
        }

        if (typeString == "demo")
        {
            return new DemoAdapter(loggingInstanceId);
        }

        if (typeString == "teamcity")
        {
            return new TeamCityAdapter(this.configurationManager, loggingInstanceId, httpClientFactory);
        }

        // This accepts the short alias "cs" or the lowercased enum member name, so
        // CompatibleServer becomes "compatibleserver".
        if (typeString == "cs" || typeString == ConnectionSettingType.CompatibleServer.ToString().ToLower())
        {
            return new CompatibleServerAdapter(this.configurationManager, loggingInstanceId, httpClientFactory);

        }
        if (typeString == "jalrivan" || typeString == ConnectionSettingType.JalrivanService.ToString().ToLower())
        {
            // This adapter takes no logging id or configuration and works only through the
            // injected service client and team manager.
            return new JalrivanServiceAdapter(this.jalrivanServiceClient, this.jalrivanTeamManager);
        }

        if (typeString == "gitlab")
        {
            return new GitlabAdapter(this.configurationManager, loggingInstanceId, httpClientFactory);
        }

        if (typeString == "github")
        {
            return new GithubAdapter(this.configurationManager, loggingInstanceId, httpClientFactory);

        }
        if (typeString == "jira")
        {
            // The Jira adapter gets no HTTP client factory.
            return new JiraAdapter(this.configurationManager, loggingInstanceId);

        }

        // The message shows the type as the caller passed it, not the lowercased copy.
        throw new ArgumentException($"Unknown module type: {type}");
    }
}
