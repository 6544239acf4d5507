/*
 * Maps a work item's fields bag, whose JSON keys are dotted names such as System.Title, so each
 * property needs an explicit JsonProperty.
 */
using System;
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class WorkItemFieldsDto
    {
        [JsonProperty("System.Title")]
        public string Title { get; set; }

        [JsonProperty("System.WorkItemType")]
        public string WorkItemType { get; set; }

        [JsonProperty("System.ChangedBy")]
        public string ChangedBy { get; set; }

        /// <summary>
        /// This property is non-nullable, so a missing ChangedDate leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("System.ChangedDate")]
        public DateTime ChangedDate { get; set; }
        
        [JsonProperty("System.State")]
        public string State { get; set; }

        [JsonProperty("System.TeamProject")]
        public string TeamProject { get; set; }
    }
}
