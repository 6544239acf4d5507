/*
 * Base class for settings nodes with an id and a name that merge recursively. Each subtype
 * implements Merge, MergeTo copies the receiver's Id and Name, and MergeById pairs the items of
 * two lists by Id so that matching items get merged.
 */
using System.Collections.Generic;
using System.Linq;
using Jalrivan.Common;

namespace Jalrivan.Entities.Monitoring.V2
{
	public abstract class EntitySettings
	{
		public string Id { get; set; }
		public string Name { get; set; }

		protected virtual void MergeTo(EntitySettings other, EntitySettings target)
		{
			target.Id = Id;
			target.Name = Name;
		}

		protected internal static List<T> MergeById<T>(List<T> first, List<T> second)
			where T : EntitySettings
		{
			return (first ?? new List<T>()).FullOuterJoinWithPrimaryMerge(second ?? new List<T>(), s => s.Id,
				(f, s) =>
			{
				// When the second side is null, the first item is returned as is, not copied.
				if (s == null) return f;
				var m = (T) f.Merge(s);
				f.MergeTo(s, m);
				return m;
			}).ToList();
		}

		public override string ToString()
		{
			return $"{nameof(Id)}: {Id}, {nameof(Name)}: {Name}";
		}

		protected abstract EntitySettings Merge(EntitySettings other);
	}
}
