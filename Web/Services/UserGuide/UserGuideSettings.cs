/*
 * Persists a map from string keys to DateTime suppression values under the UserGuide key; the map
 * starts empty rather than null.
 */
using Jalrivan.Common;
using Jalrivan.Entities;
using System;
using System.Collections.Generic;

namespace Web.Services.UserGuide
{
    [SettingsKey("UserGuide")]
    public class UserGuideSettings : ISingleInstanceSettingsBase
    {
        public ISettingsBase Clone() => CloneUtils.DeepCloneUsingSerialization(this);
        public Dictionary<string, DateTime> Suppressions { get; set; } = new();
    }
}
