using System.Collections.Generic;
using Jalrivan.Entities.Uri.V1;
using Newtonsoft.Json;

namespace Web.Services
{
    /// <summary>
    /// JsonArray makes Newtonsoft.Json write the entries as an array rather than an object.
    /// </summary>
    [JsonArray]
    public class EntityStatesDictionary : Dictionary<EntityUri, EntityLocalState>
    {
        public EntityStatesDictionary()
        {
        }
    }
}
