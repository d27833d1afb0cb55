using System.Text.RegularExpressions;
using NuGet.Versioning;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Ranges
{
    /// <summary>
    /// Channel and search version rules: a range in NuGet's interval notation (e.g. "[1.0,2.0)"; a
    /// bare version means that version or later) and a regular expression matched against the
    /// version's pre-release tag. An empty range or tag places no limit.
    /// </summary>
    public class VersionRuleSpecificationStrategy : IVersionRuleSpecification
    {
        public bool CanParseVersionRange(FeedType feedType, string versionRange)
        {
            return string.IsNullOrWhiteSpace(versionRange) || VersionRange.TryParse(versionRange, out _);
        }

        public bool SatisfiesVersionRange(IVersion version, string versionRange)
        {
            if (string.IsNullOrWhiteSpace(versionRange))
                return true;

            return new NuGetVersionRangeAdapter(versionRange).Satisfies(version);
        }

        public bool SatisfiesPreReleaseTag(IVersion version, string preReleaseTag)
        {
            if (string.IsNullOrWhiteSpace(preReleaseTag))
                return true;

            return SatisfiesPreReleaseTag(version, new Regex(preReleaseTag));
        }

        public bool SatisfiesPreReleaseTag(IVersion version, Regex preReleaseTag)
        {
            return preReleaseTag.IsMatch(version.Release ?? string.Empty);
        }
    }
}
