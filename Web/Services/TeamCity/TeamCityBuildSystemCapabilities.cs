/*
 * Fixed capabilities: users can be detected, and definitions are worded as build.
 */
using Jalrivan.Entities.Connector.V1;
using Web.Services.Builds;

namespace Web.Services.TeamCity
{
    public class TeamCityBuildSystemCapabilities : IBuildSystemCapabilities
    {
        public bool CanDetectUsers => true;
        public string BuildDefintionWording => "build";
    }
}
