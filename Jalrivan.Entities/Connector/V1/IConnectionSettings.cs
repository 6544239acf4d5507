using Newtonsoft.Json;

namespace Jalrivan.Entities.Connector.V1;

/// <summary>
/// Connection settings to connect to a build server machine.
/// </summary>
[JsonConverter(typeof(ConnectionSettingsConverter))]
public interface IConnectionSettings: ISettingsBase
{
    /// <summary>
    /// The custom converter on this interface picks the concrete type when deserializing.
    /// </summary>
    ConnectionSettingType Type { get; }
    CredentialsType CredentialsType { get; }

    /// <summary>
    /// Gives a copy with credentials removed; the equality check below compares the same non-secret
    /// fields.
    /// </summary>
    IConnectionSettings CloneWithoutCredentials();
    bool EqualsWithoutCredentials(IConnectionSettings other);
}
