using System.Collections.Generic;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Uri.V1;
using Newtonsoft.Json;

namespace Web.Services
{
    /// <summary>
    /// JsonArray makes Newtonsoft.Json write the entries as an array rather than an object. A
    /// module keeps its states as settings of their own beside the module's settings.
    /// </summary>
    [JsonArray]
    public class EntityStatesDictionary : Dictionary<EntityUri, EntityLocalState>, ISettingsBase
    {
        public EntityStatesDictionary()
        {
        }

        public ISettingsBase Clone() => this.DeepCloneUsingSerialization();
    }
}
