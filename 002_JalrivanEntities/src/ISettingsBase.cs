namespace Jalrivan.Entities;

/// <summary>
/// Represents any type of settings.
/// </summary>
public interface ISettingsBase
{
    /// <summary>
    /// Returns an independent settings object of the same kind.
    /// </summary>
    ISettingsBase Clone();
}
