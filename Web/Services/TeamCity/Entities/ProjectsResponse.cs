/*
 * Wraps the project list that the server returns under the JSON key project.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Web.Services.TeamCity.Entities
{
    public class ProjectsResponse
    {
        [JsonProperty("project")]
        public List<Project> Projects { get; set; }
    }
}
