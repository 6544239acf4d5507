using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Web.Models.App
{
    /// <summary>
    /// The update server's answer, passed on to the caller field for field.
    /// </summary>
    public class AppUpdateNotification
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; }
    }
}
