/*
 * Wraps a NuGet version range behind the version range interface and converts each checked version
 * to a NuGet version before testing it.
 */
using Octopus.Core.Extensions;
using Octopus.Versioning;
using NuGet.Versioning;

namespace Octopus.Core.Packages.Ranges
{
    public class NuGetVersionRangeAdapter : IVersionRange
    {
        public NuGetVersionRangeAdapter(string versionRange)
        {
            // Parse throws on malformed text, unlike TryParse below.
            Range = VersionRange.Parse(versionRange);
        }

        public NuGetVersionRangeAdapter(VersionRange nugetRange)
        {
            Range = nugetRange;
        }

        VersionRange Range { get; set; }

        public bool TryParse(string versionRange, out IVersionRange versionSpec)
        {
            VersionRange v;
            var result = VersionRange.TryParse(versionRange, out v);
            // The out value is always a new adapter; only the return value reports whether parsing
            // succeeded.
            versionSpec = new NuGetVersionRangeAdapter(v);
            return result;
        }

        public bool Satisfies(IVersion version)
        {
            return Range.Satisfies(version.ToNuGetVersion());
        }
    }
}
