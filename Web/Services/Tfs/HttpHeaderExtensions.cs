/*
 * Reads a header expected once: returns null when absent and its value when single;
 * SingleOrDefault throws if several values are present.
 */
using System.Linq;
using System.Net.Http.Headers;

namespace Web.Services.Tfs
{
    public static class HttpHeaderExtensions
    {
        public static string GetSingleOrDefault(this HttpHeaders headers, string keyName)
        {
            if (headers.TryGetValues(keyName, out var values))
            {
                return values.SingleOrDefault();
            }
            else
            {
                return null;
            }
        }
    }
}
