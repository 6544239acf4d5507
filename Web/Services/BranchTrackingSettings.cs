/*
 * Holds branch tracking options with their defaults: which branches to track, regexes that class
 * branch names as primary, short-lived or ignored, and regex transforms that turn ref names into
 * display names. Default and the constructor give the same values, and Clone makes a deep copy
 * through CloneUtils serialization.
 */
using Jalrivan.Entities.Common.V1;
using Jalrivan.Entities;
using System;
using System.Collections.Generic;
using Jalrivan.Common;
using Newtonsoft.Json;

namespace Web.Services
{
    public class BranchTrackingSettings : ISettingsBase
    {
        public const string Key = "BranchTracking";

        /// <summary>
        /// Default ages: one day for short-lived builds and seven days for long-lived ones.
        /// </summary>
        public TimeSpan ShortLivedBuildExpiration { get; set; } = TimeSpan.FromDays(1);
        public TimeSpan LongLivedBuildExpiration { get; set; } = TimeSpan.FromDays(7);

        /// <summary>
        /// Each display transform stands on its own: "refs/pull/12/merge" becomes "pull/12", and
        /// "refs/heads/feature/x" becomes "feature/x".
        /// </summary>
        public BranchTrackingSettings()
        {
            TrackMyBranches = true;
            TrackPrimaryBranches = true;
            TrackAllBranches = true;
            TreatUnknownBranchesAsShortLived = true;

            // Order matters
            BranchDisplayNameTransforms = new List<RegexTransform>
            {
                new RegexTransform(@"^refs\/pull\/(.+)(\/merge|\/head)$", "pull/$1"),
                new RegexTransform(@"^(refs\/)?(remotes\/)?(heads|origin)\/(.+)?$", @"$4"),
            };

            // Anchored at both ends, so "origin/develop" and "refs/heads/main" match but
            // "feature/main" does not.
            PrimaryBranchRegex = @"^(refs\/)?(remotes\/)?(heads\/|origin\/)?(master|develop|dev|trunk|main|root)$";
            // Not anchored, so any name that contains "pull/" followed by text, or "PR#", matches,
            // for example "refs/pull/12/merge".
            ShortLivedBranchRegex = @"((refs\/)?pull\/.+|PR#)";
        }

        public ISettingsBase Clone()
        {
            return CloneUtils.DeepCloneUsingSerialization(this);
        }

        /// <summary>
        /// Each read builds a new instance, so a caller can change the result without affecting
        /// later reads.
        /// </summary>
        public static BranchTrackingSettings Default
        {
            get
            {
                return new BranchTrackingSettings();
            }
        }

        public bool TrackMyBranches { get; set; }
        public bool TrackPrimaryBranches { get; set; }
        public bool TrackAllBranches { get; set; }
        public string PrimaryBranchRegex { get; set; }
        public string ShortLivedBranchRegex { get; set; }
        public bool TreatUnknownBranchesAsShortLived { get; set; }
        /// <summary>
        /// The constructor sets no value, so this stays null until assigned.
        /// </summary>
        public string IgnoredBranchRegex { get; set; }

        /// <summary>
        /// Replace makes deserialization take the saved list instead of adding it to the defaults.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<RegexTransform> BranchDisplayNameTransforms { get; set; }
    }
}
