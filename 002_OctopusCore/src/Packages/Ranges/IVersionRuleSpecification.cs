/*
 * Matches versions against range strings and against pre-release tags given as text or as a Regex.
 * It can also test whether a range string parses for a feed type.
 */
using Octopus.Versioning;
using System.Text.RegularExpressions;

namespace Octopus.Core.Packages.Ranges
{
    public interface IVersionRuleSpecification
    {
        bool CanParseVersionRange(FeedType feedType, string versionRange);
        bool SatisfiesVersionRange(IVersion version, string versionRange);
        bool SatisfiesPreReleaseTag(IVersion version, string preReleaseTag);
        bool SatisfiesPreReleaseTag(IVersion version, Regex preReleaseTag);
    }
}
