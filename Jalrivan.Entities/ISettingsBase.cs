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

/// <summary>
/// Settings of which there is one instance, stored under the name of its SettingsKey.
/// </summary>
public interface ISingleInstanceSettingsBase : ISettingsBase
{
}

[AttributeUsage(AttributeTargets.Class)]
public class SettingsKeyAttribute : Attribute
{
    public SettingsKeyAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
