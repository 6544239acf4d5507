/*
 * Credential kinds; Password is 0, so an unset field reads Password.
 */
namespace Jalrivan.Entities.Connector.V1;

public enum CredentialsType
{
    Password = 0,
    OAuth = 1,
    WindowsIntegrated = 2,
    Token = 3,
    Anonymous = 4
}
