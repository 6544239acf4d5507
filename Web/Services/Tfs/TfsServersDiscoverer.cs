/*
 * Collects TFS collection URLs recorded under the current user's registry hive. Three instance
 * keys are scanned in turn, and under each one every instance's Collections subkey is opened and
 * each collection's Uri value is read. The URLs are merged into one array with no duplicates, kept
 * in first-seen order, and a failure while reading one key is logged and the scan moves on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Web.Services.Tfs
{
    public class TfsServersDiscoverer : ITfsServersDiscoverer
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        public Uri[] GetKnownTfsCollectionUrls()
        {
            var res = new List<Uri>();
            // The keys are checked in this order, so a URI found under several keys takes its
            // position from the first key.
            var instanceKeys = new[]
            {
                @"Software\Microsoft\VisualStudio\14.0\TeamFoundation\Instances",
                @"Software\Microsoft\VisualStudio\12.0\TeamFoundation\Instances",
                @"Software\Microsoft\VisualStudio\11.0\TeamFoundation\Instances"
            };
            foreach (var instanceKeyName in instanceKeys)
            {
                try
                {
                    // OpenSubKey returns null when the key is absent; the null-conditional below
                    // then leaves collectionsUris null and the key is skipped.
                    using (var instancesKey = Registry.CurrentUser.OpenSubKey(instanceKeyName))
                    {
                        // The query is lazy and runs only during the foreach below, which must
                        // stay inside this using block because it reads through instancesKey. Each
                        // Collections key is disposed once its subkeys are opened and listed, and
                        // each subkey is disposed after its Uri is read.
                        var collectionsUris = instancesKey?
                            .GetSubKeyNames()                                   // names of instances
                            .Select((sk) => instancesKey.OpenSubKey(sk + @"\Collections"))   // TFS and TFS-like web services
                            .Where(ck => ck != null)
                            .SelectMany((ck) => { using (ck) return ck.GetSubKeyNames().Select(ck.OpenSubKey).ToList(); })
                            .Select((subCk) => { using (subCk) return subCk.GetValue("Uri") as string; })
                            .Where(uri => !string.IsNullOrEmpty(uri))
                            .Select(uri => new Uri(uri));
                        if (collectionsUris != null)
                        {
                            foreach (var uri in collectionsUris)
                            {
                                // Duplicates are decided by Uri equality, so strings that parse to
                                // equal Uri values are stored once.
                                if (!res.Contains(uri))
                                {
                                    res.Add(uri);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A malformed Uri string or a registry error abandons the rest of this key
                    // only. URIs already added are kept, and the next key is tried.
                    Log.Trace(ex, @"Cannot process key " + instanceKeyName);
                }
            }
            return res.ToArray();
        }
    }
}
