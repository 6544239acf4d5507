/*
 * Describes what started a build. The adapter reads only User, which it takes as the build's
 * author, and ToString returns fixed text.
 */
using Newtonsoft.Json;
using JetBrains.Annotations;

namespace Web.Services.TeamCity.Entities
{
    public class BuildTrigger
    {
        public override string ToString()
        {
            return "trigger";
        }

        public string Type { get; set; }
        public string Details { get; set; }
        
        public UserDto User { get; set; }
    }
}
