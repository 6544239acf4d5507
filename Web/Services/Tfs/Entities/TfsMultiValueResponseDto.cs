/*
 * Generic wrapper that reads the JSON value array into a typed Values array.
 */
using Newtonsoft.Json;

namespace Web.Services.Tfs.Entities
{
    public class TfsMultiValueResponseDto<T>
    {
        [JsonProperty("value")]
        public T[] Values { get; set; }
    }
}
