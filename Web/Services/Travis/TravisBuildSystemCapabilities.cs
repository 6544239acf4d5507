/*
 * Tells the build layer that user detection works and that definitions are called repos.
 */
using Web.Services.Builds;

namespace Web.Services.Travis
{
	public class TravisBuildSystemCapabilities : IBuildSystemCapabilities
	{
		public bool CanDetectUsers => true;
		public string BuildDefintionWording => "repo";
	}
}
