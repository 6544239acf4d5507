/*
 * Holds the diagnostic settings stored under the key "Diagnostic", a single revision number; Clone
 * returns a shallow copy.
 */
using Jalrivan.Common;
using Jalrivan.Entities;

namespace Web.Services
{
    [SettingsKey("Diagnostic")]
    public class DiagnosticSettings : ISingleInstanceSettingsBase
    {
        public long DiagnosticRequestRevision { get; set; }

        public ISettingsBase Clone()
        {
            return CloneUtils.ShalowClone(this);
        }
    }
}
