/*
 * Returns the TFS collection URLs already known, as an array.
 */
using System;

namespace Web.Services.Tfs
{
    public interface ITfsServersDiscoverer
    {
        Uri[] GetKnownTfsCollectionUrls();
    }
}
