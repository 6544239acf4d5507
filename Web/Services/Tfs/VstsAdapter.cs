using System.Net.Http;
using System.Net.Http.Headers;

namespace Web.Services.Tfs
{
    /// <summary>
    /// Adds nothing to Tfs2015Adapter and takes the same constructor arguments.
    /// </summary>
    public class VstsAdapter : Tfs2015Adapter
    {
        public VstsAdapter(IConfigurationManager configurationManager,
            string loggingInstanceId,
            IHttpClientFactory httpClientFactory) : base(configurationManager, loggingInstanceId, httpClientFactory)
        {
        }
    }
}
