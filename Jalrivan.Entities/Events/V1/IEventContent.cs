namespace Jalrivan.Entities.Events.V1
{
    /// <summary>
    /// Marks what an Event can carry.
    /// </summary>
    public interface IEventContent
    {
    }

    /// <summary>
    /// Marks what a monitoring event can carry.
    /// </summary>
    public interface IMonitoringEventContent : IEventContent
    {
    }
}
