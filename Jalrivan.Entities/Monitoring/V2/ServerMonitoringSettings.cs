/*
 * Per-server monitoring settings holding a list of space settings. It flattens every monitorable
 * entity across all spaces, merges with another server by joining spaces by id, and makes deep
 * clones through serialization.
 */
using System;
using System.Collections.Generic;
using Jalrivan.Common;

namespace Jalrivan.Entities.Monitoring.V2
{
	public class ServerMonitoringSettings : ICloneable
	{
		public List<SpaceMonitoringSettings> Spaces { get; set; } = new();
		public Uri.V1.ServerUri ServerUri { get; set; }
		public string Name { get; set; }

		public IEnumerable<MonitorableEntitySettings> GetAllMonitorableSettings()
		{
			foreach (var sp in Spaces)
			{
				foreach (var m in sp.GetAllMonitorableSettings())
				{
					yield return m;
				}
			}
		}

		public ServerMonitoringSettings Merge(ServerMonitoringSettings other)
		{
			// Name and ServerUri come from the receiver, and only Spaces are merged.
			return new()
				{
					Name = Name,
					ServerUri = ServerUri,
					Spaces = EntitySettings.MergeById(Spaces, other.Spaces)
				}
				;
		}

		public ServerMonitoringSettings Clone()
		{
			return CloneUtils.DeepCloneUsingSerialization(this);
		}

		object ICloneable.Clone()
		{
			return Clone();
		}
	}
}
