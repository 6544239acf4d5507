/*
 * Three subscription kinds; Trial is 0, the default unset value.
 */
namespace Jalrivan.Entities;

public enum SubscriptionType
{
    Trial = 0,
    
    Scheduled = 1,

    OnDemand = 2,
}
