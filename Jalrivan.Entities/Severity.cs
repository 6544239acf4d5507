/*
 * Four levels numbered 0 to 3, rising from Ok to Critical.
 */
namespace Jalrivan.Entities;

public enum Severity
{
    Ok = 0,
    Info = 1,
    Warning = 2,
    Critical = 3
}
