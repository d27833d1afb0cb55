/*
 * Supplies a built-in, hard-coded table of feature releases, each pairing a semantic version with
 * its release day, for licence checks that must decide which feature release a running build
 * belongs to. GetReleaseHistory either returns the whole table or filters it to releases at or
 * below a given version, sorted by version.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Versioning.Semver;

namespace CalvaDor.Licensing
{
    public class EmbeddedOctopusReleaseHistoryProvider : IOctopusReleaseHistoryProvider
    {
        [SuppressMessage("Microsoft.Style", "IDE1006:Naming Styles", Justification = "This is only for backwards compatibility reasons")]
        public static readonly OctopusRelease[] FeatureReleaseHistory = {
             new OctopusRelease(SemanticVersion.Parse("1.0"),  new DateTime(2012, 06, 21)),
             new OctopusRelease(SemanticVersion.Parse("1.1"),  new DateTime(2012, 10, 18)),
             new OctopusRelease(SemanticVersion.Parse("1.2"),  new DateTime(2012, 11, 28)),
             new OctopusRelease(SemanticVersion.Parse("1.3"),  new DateTime(2013, 01, 19)),
             new OctopusRelease(SemanticVersion.Parse("1.4"),  new DateTime(2013, 03, 04)),
             new OctopusRelease(SemanticVersion.Parse("1.5"),  new DateTime(2013, 03, 25)),
             new OctopusRelease(SemanticVersion.Parse("1.6"),  new DateTime(2013, 05, 06)),
             new OctopusRelease(SemanticVersion.Parse("2.0"),  new DateTime(2013, 12, 19)),
             new OctopusRelease(SemanticVersion.Parse("2.1"),  new DateTime(2014, 02, 18)),
             new OctopusRelease(SemanticVersion.Parse("2.2"),  new DateTime(2014, 02, 25)),
             new OctopusRelease(SemanticVersion.Parse("2.3"),  new DateTime(2014, 03, 17)),
             new OctopusRelease(SemanticVersion.Parse("2.4"),  new DateTime(2014, 05, 14)),
             new OctopusRelease(SemanticVersion.Parse("2.5"),  new DateTime(2014, 07, 21)),
             new OctopusRelease(SemanticVersion.Parse("2.6"),  new DateTime(2014, 12, 18)),
             new OctopusRelease(SemanticVersion.Parse("3.0"),  new DateTime(2015, 07, 14)),
             new OctopusRelease(SemanticVersion.Parse("3.1"),  new DateTime(2015, 07, 14)),
             new OctopusRelease(SemanticVersion.Parse("3.2"),  new DateTime(2015, 10, 06)),
             new OctopusRelease(SemanticVersion.Parse("3.3"),  new DateTime(2016, 02, 28)),
             new OctopusRelease(SemanticVersion.Parse("3.4"),  new DateTime(2016, 08, 22)),
             new OctopusRelease(SemanticVersion.Parse("3.5"),  new DateTime(2016, 11, 01)),
             new OctopusRelease(SemanticVersion.Parse("3.6"),  new DateTime(2016, 12, 01)),
             new OctopusRelease(SemanticVersion.Parse("3.7"),  new DateTime(2016, 12, 06)),
             new OctopusRelease(SemanticVersion.Parse("3.8"),  new DateTime(2017, 01, 17)),
             new OctopusRelease(SemanticVersion.Parse("3.9"),  new DateTime(2017, 02, 14)),
             new OctopusRelease(SemanticVersion.Parse("3.10"), new DateTime(2017, 02, 15)),
             new OctopusRelease(SemanticVersion.Parse("3.11"), new DateTime(2017, 02, 21)),
             new OctopusRelease(SemanticVersion.Parse("3.12"), new DateTime(2017, 04, 04)),
             new OctopusRelease(SemanticVersion.Parse("3.13"), new DateTime(2017, 05, 03)),
             new OctopusRelease(SemanticVersion.Parse("3.14"), new DateTime(2017, 06, 12)),
             new OctopusRelease(SemanticVersion.Parse("3.15"), new DateTime(2017, 07, 04)),
        };

        public OctopusRelease[] GetReleaseHistory(SemanticVersion currentVersion)
        {
            // A null version yields the static array instance itself, unfiltered, rather than a
            // new array.
            if (currentVersion == null)
            {
                return FeatureReleaseHistory;
            }

            // Semantic version comparison treats 3.5 as 3.5.0 and ranks a prerelease below its
            // release. For 3.5.2 the result runs from 1.0 through 3.5, and for 3.6.0-beta it also
            // stops at 3.5 because 3.6 is greater. ToArray builds a fresh sorted array on each
            // call.
            return FeatureReleaseHistory
                .Where(x => x.Version <= currentVersion)
                .OrderBy(x => x.Version)
                .ToArray();
        }
    }
}
