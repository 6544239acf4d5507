/*
 * Holds one build as read from the server's JSON, with its dates, trigger, branch and latest
 * changes. The nullable dates stay null when the property is missing, and ToString returns the
 * build number.
 */
using System;
using Newtonsoft.Json;
using JetBrains.Annotations;

namespace Web.Services.TeamCity.Entities
{
    public class BuildDto
    {
        public long Id { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// The adapter reads State first and looks at Status only once State is finished.
        /// </summary>
        public string Status { get; set; }
        public string State { get; set; }
        public string BuildTypeId { get; set; }
        public string WebUrl { get; set; }
        
        public DateTime? QueuedDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? FinishDate { get; set; }

        public ChangeContainer LastChanges { get; set; }

        public BuildTrigger Triggered { get; set; }
        public string BranchName { get; set; }

        public override string ToString()
        {
            return Number;
        }
    }
}
