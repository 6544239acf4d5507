/*
 * Monitoring event content naming a changed entity by its URI, with equality and hashing delegated
 * entirely to EntityUri, so two instances match when their URIs match.
 */
using Jalrivan.Entities.Uri.V1;

namespace Jalrivan.Entities.Events.V1;

public class ChangedEntity : IMonitoringEventContent
{
	public EntityUri EntityUri { get; set; }

	protected bool Equals(ChangedEntity other)
	{
		return EntityUri.Equals(other.EntityUri);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;

		if (ReferenceEquals(this, obj)) return true;

		// The exact runtime types must match, so a subclass instance never equals a plain
		// ChangedEntity, even with the same URI.
		if (obj.GetType() != GetType()) return false;

		return Equals((ChangedEntity) obj);
	}

	public override int GetHashCode()
	{
		return EntityUri.GetHashCode();
	}

	public static bool operator ==(ChangedEntity left, ChangedEntity right)
	{
		return Equals(left, right);
	}

	public static bool operator !=(ChangedEntity left, ChangedEntity right)
	{
		return !Equals(left, right);
	}
}
