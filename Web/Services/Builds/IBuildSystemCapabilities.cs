/*
 * Describes what a build system supports and how it names definitions.
 */
namespace Web.Services.Builds
{
    public interface IBuildSystemCapabilities
    {
        bool CanDetectUsers { get; }

        string BuildDefintionWording { get; }
    }
}
