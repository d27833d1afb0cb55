/*
 * Supplies a fixed, built-in list of feature releases, each a major.minor version with its release
 * date, in ascending order.
 */
using System;

namespace CalvaDor.Licensing
{
    public class OctopusReleaseHistoryProvider : IOctopusReleaseHistoryProvider
    {
        /// <summary>
        /// Entries carry only major.minor, which MaintenancePeriodReleaseEvaluator compares with
        /// ToString(2) of the running version. A feature line without an entry here falls back to
        /// its builds' own build dates in that check.
        /// </summary>
        static readonly OctopusRelease[] FeatureReleaseHistory = new OctopusRelease[]
        {
            new OctopusRelease(Version.Parse("1.0"), DateTime.Parse("2012-06-21")),
            new OctopusRelease(Version.Parse("1.1"), DateTime.Parse("2012-10-18")),
            new OctopusRelease(Version.Parse("1.2"), DateTime.Parse("2012-11-28")),
            new OctopusRelease(Version.Parse("1.3"), DateTime.Parse("2013-01-19")),
            new OctopusRelease(Version.Parse("1.4"), DateTime.Parse("2013-03-04")),
            new OctopusRelease(Version.Parse("1.5"), DateTime.Parse("2013-03-25")),
            new OctopusRelease(Version.Parse("1.6"), DateTime.Parse("2013-05-06")),
            new OctopusRelease(Version.Parse("2.0"), DateTime.Parse("2013-12-19")),
            new OctopusRelease(Version.Parse("2.1"), DateTime.Parse("2014-02-18")),
            new OctopusRelease(Version.Parse("2.2"), DateTime.Parse("2014-02-25")),
            new OctopusRelease(Version.Parse("2.3"), DateTime.Parse("2014-03-17")),
            new OctopusRelease(Version.Parse("2.4"), DateTime.Parse("2014-05-14")),
            new OctopusRelease(Version.Parse("2.5"), DateTime.Parse("2014-07-21")),
            new OctopusRelease(Version.Parse("2.6"), DateTime.Parse("2014-12-18")),
            new OctopusRelease(Version.Parse("3.0"), DateTime.Parse("2015-07-14")),
        };

        public OctopusRelease[] GetReleaseHistory()
        {
            // The same static array instance is returned on every call, so any element a caller
            // replaces is seen by all later callers.
            return FeatureReleaseHistory;
        }
    }
}
