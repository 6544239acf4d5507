/*
 * Two sign-in kinds, with Desktop as 0 and the default.
 */
namespace Jalrivan.Entities.Messages;

public enum SignInType
{
    Desktop = 0,
    Web = 1
}
