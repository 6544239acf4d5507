/*
 * Event envelopes. Event pairs a long revision and an EventAction with an IEventContent payload,
 * and Event<T> gives typed access to that same payload. MonitoringEvent carries an
 * IMonitoringEventContent. SpaceNotificationSettings is a monitoring payload with value equality
 * over its space URI and the ordered array of entity types. UnknownEventContent is an empty
 * payload class.
 */
namespace Jalrivan.Entities.Events.V1
{
   
    public class Event
    {
        public Event(long revision, EventAction eventAction, IEventContent content)
        {
            Revision = revision;
            EventAction = eventAction;
            Content = content;
        }
   
        public long Revision
        {
            get;
            set;
        }
   
        public EventAction EventAction
        {
            get;
            set;
        }
   
        /// <summary>
        /// Content is read and written through FallbackTypeConverter, which is given
        /// UnknownEventContent as its argument.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Jalrivan.Common.FallbackTypeConverter), typeof(UnknownEventContent))]
        public IEventContent Content
        {
            get;
            set;
        }
    }
   
    public class Event<T> : Event where T : IEventContent
    {
        public Event(long revision, EventAction eventAction, T content) : base(revision, eventAction, content)
        {
        }
   
        /// <summary>
        /// Hides the base property with new and stores into base.Content, so both views share one
        /// value. Reading through this view casts, and throws InvalidCastException if a different
        /// IEventContent was assigned through the base property.
        /// </summary>
        public new T Content
        {
            get => (T)base.Content;
            set => base.Content = value;
        }
    }

    public class MonitoringEvent
    {
        /// <summary>
        /// Leaves Content null until it is assigned.
        /// </summary>
        public MonitoringEvent()
        {

        }
        public MonitoringEvent(IMonitoringEventContent content)
        {
            Content = content;
        }
        public IMonitoringEventContent Content { get; set; }
    }
    
    public class SpaceNotificationSettings:IMonitoringEventContent
    {
        public Jalrivan.Entities.Uri.V1.SpaceUri SpaceUri { get; set; }
        public Monitoring.V2.MonitorableEntityType[] TypesWithNotifications { get; set; }

        /// <summary>
        /// string.Join needs TypesWithNotifications to be non-null here.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(SpaceUri)}: {SpaceUri}, {nameof(TypesWithNotifications)}: {string.Join(",",TypesWithNotifications)}";
        }

        /// <summary>
        /// Requires SpaceUri and both arrays to be non-null. Arrays match only with the same
        /// elements in the same order, so an array A,B differs from B,A.
        /// </summary>
        protected bool Equals(SpaceNotificationSettings other)
        {
            return SpaceUri.Equals(other.SpaceUri) && TypesWithNotifications.SequenceEqual(other.TypesWithNotifications);
        }

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((SpaceNotificationSettings) obj);
        }

        /// <summary>
        /// Hashes the array by its elements, as Equals compares it, so equal settings held in
        /// separate arrays hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(SpaceUri);
            foreach (var type in TypesWithNotifications ?? Array.Empty<Monitoring.V2.MonitorableEntityType>())
                hash.Add(type);
            return hash.ToHashCode();
        }

        /// <summary>
        /// object.Equals handles nulls before calling the override, so two null operands are equal.
        /// </summary>
        public static bool operator ==(SpaceNotificationSettings? left, SpaceNotificationSettings? right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(SpaceNotificationSettings? left, SpaceNotificationSettings? right)
        {
            return !Equals(left, right);
        }
    }
    public class UnknownEventContent : IEventContent
    {

    }
}
