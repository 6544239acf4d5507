/*
 * Two feature tiers; Community is 0, so it is the default.
 */
namespace Jalrivan.Entities;

public enum FeatureLevel
{
    Community = 0,
    Pro = 1
}
