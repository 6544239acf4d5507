/*
 * Entity settings with a nullable tracked flag and a category, where merging takes the receiver's
 * category.
 */
namespace Jalrivan.Entities.Monitoring.V2
{
	public abstract class MonitorableEntitySettings : EntitySettings
	{
		public bool? IsTracked { get; set; }
		public string Category { get; set; }

		protected void MergeTo(MonitorableEntitySettings other, MonitorableEntitySettings target)
		{
			base.MergeTo(other, target);
			target.Category = Category;
			// IsTracked stays null only if both sides are null; otherwise it is true if either
			// side is true, so null and false give false.
			if (IsTracked == null && other.IsTracked == null)
			{
				target.IsTracked = null;
			}
			else
			{
				target.IsTracked = IsTracked == true || other.IsTracked == true;
			}
		}

		protected override void MergeTo(EntitySettings other, EntitySettings target)
		{
			MergeTo((MonitorableEntitySettings)other, (MonitorableEntitySettings)target);
		}
	}
}
