/*
 * Holds one build definition's id, name and whether it is tracked.
 */
namespace Web.Services.Builds.Settings
{
    public interface IBuildDefinitionSettings
    {
        string Id { get; set; }
        string Name { get; set; }
        bool IsTracked { get; set; }
    }
}
