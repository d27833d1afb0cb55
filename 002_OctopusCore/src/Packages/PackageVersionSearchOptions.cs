/*
 * Criteria for choosing package versions: whether pre-releases are allowed, a version range, a
 * pre-release tag pattern and a text filter. SatisfiesVersion applies each criterion in turn and
 * rejects on the first failure, ignoring criteria left null or blank. Equality and hashing are by
 * value, with the regex compared through its pattern text, so two options built from the same
 * pattern compare equal.
 */
using System;
using System.Text.RegularExpressions;
using Octopus.Core.Packages.Ranges;

namespace Octopus.Core.Packages
{
    public class PackageVersionSearchOptions : IEquatable<PackageVersionSearchOptions>
    {
        /// <summary>
        /// Defaults to true; allowed pre-releases must still pass the range, tag and filter checks.
        /// </summary>
        public bool AllowPreReleases { get; set; } = true;

        public string Filter { get; set; }
        public string VersionRange { get; set; }
        public Regex PreReleaseTag { get; set; }

        /// <summary>
        /// One strategy instance is shared by every options object.
        /// </summary>
        static readonly IVersionRuleSpecification VersionRuleSpecificationStrategy = new VersionRuleSpecificationStrategy();

        public bool SatisfiesVersion(Octopus.Versioning.IVersion version)
        {
            if (AllowPreReleases == false && version.IsPrerelease)
                return false;

            if (!string.IsNullOrWhiteSpace(VersionRange))
            {
                if (!VersionRuleSpecificationStrategy.SatisfiesVersionRange(version, VersionRange))
                    return false;
            }

            if (PreReleaseTag != null && VersionRuleSpecificationStrategy.SatisfiesPreReleaseTag(version, PreReleaseTag) == false)
                return false;

            // Case-insensitive substring match on the version text, e.g. filter "beta" accepts
            // "1.0.0-Beta.2" but rejects "1.0.0".
            if (!string.IsNullOrWhiteSpace(Filter) && version.ToString().IndexOf(Filter, StringComparison.OrdinalIgnoreCase) == -1)
                return false;

            return true;
        }

        // The compiler needs some help generating these record behaviours.
        #region Record Behaviour
        public bool Equals(PackageVersionSearchOptions other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Regex.ToString returns the pattern only, so two regexes with the same pattern but
            // different RegexOptions compare equal here.
            return Filter == other.Filter &&
                   VersionRange == other.VersionRange &&
                   PreReleaseTag?.ToString() == other.PreReleaseTag?.ToString() &&
                   AllowPreReleases == other.AllowPreReleases;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != GetType())
                return false;

            return Equals((PackageVersionSearchOptions)obj);
        }

        public override int GetHashCode()
        {
            // Uses the same fields and pattern text as Equals, so equal options always hash alike.
            return HashCode.Combine(Filter, VersionRange, PreReleaseTag?.ToString(), AllowPreReleases);
        }

        #endregion
    }
}
