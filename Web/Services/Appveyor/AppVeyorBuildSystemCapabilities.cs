/*
 * Tells the build layer that AppVeyor cannot detect users and that it calls build definitions
 * "project".
 */
using Web.Services.Builds;

namespace Web.Services.Appveyor
{
    public class AppVeyorBuildSystemCapabilities : IBuildSystemCapabilities
    {
        public bool CanDetectUsers => false;
        public string BuildDefintionWording => "project";
    }
}
