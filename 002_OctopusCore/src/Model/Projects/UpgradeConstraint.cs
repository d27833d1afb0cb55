/*
 * A version mask for template upgrades: either "prerelease" or masks like "2.x" and "2.1.x".
 * Create validates input case-insensitively, TransformForQuery turns a mask into a prefix for
 * lookups, and equality and hashing both ignore case.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects
{
    public record UpgradeConstraint : IDeepCloneable<UpgradeConstraint>
    {
        /// <summary>
        /// A single shared instance; IsPrerelease and TransformForQuery compare against it by
        /// value, so any casing of "prerelease" matches.
        /// </summary>
        public static readonly UpgradeConstraint PreRelease = new UpgradeConstraint("prerelease");

        public string VersionMask { get; init; }

        [JsonConstructor]
        private UpgradeConstraint(string VersionMask)
        {
            this.VersionMask = VersionMask;
        }

        public static UpgradeConstraint Create(string versionMask)
        {
            var normalised = versionMask.ToLowerInvariant();
            // The regex accepts one or two numeric parts followed by x, so "3.x" and "2.1.X" pass
            // while "2.1.3", "x" and "1.2.3.x" throw.
            if (normalised != "prerelease" && !Regex.IsMatch(normalised, @"^(?:\d+\.x|\d+\.\d+\.x)$"))
                throw new InvalidUpgradeConstraintException(versionMask);

            // The caller's original casing is stored, not the lower-cased copy used for the check.
            return new UpgradeConstraint(versionMask);
        }

        /// <summary>
        /// Drops the "x" parts and keeps the trailing dot, so "2.1.x" gives "2.1." and "3.X" gives "3.".
        /// </summary>
        public string TransformForQuery()
        {
            if (string.IsNullOrEmpty(VersionMask))
                throw new ArgumentException($"No version mask provided");

            if (this == PreRelease)
                return "prerelease";

            var parts = VersionMask!.Split('.');

            if (parts.Length > 3)
                throw new ArgumentException($"Invalid format for version mask");

            var fixedParts = parts.Where(part => part.ToLower() != "x").ToArray();
            var joinedMask = string.Join('.', fixedParts);
            // A mask with no x parts, such as "2.1", comes back unchanged with no trailing dot; an
            // all-x mask joins to the empty string.
            return fixedParts.Length > 0 && fixedParts.Length < parts.Length ? joinedMask + "." : joinedMask;
        }

        public bool IsPrerelease()
        {
            return Equals(PreRelease);
        }

        public UpgradeConstraint DeepClone()
        {
            return new UpgradeConstraint(VersionMask);
        }

        /// <summary>
        /// Case-insensitive, so "2.1.X" equals "2.1.x".
        /// </summary>
        public virtual bool Equals(UpgradeConstraint? other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (other is null)
                return false;

            return string.Equals(VersionMask, other.VersionMask, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Hashes with the same case-insensitive comparer as Equals, so equal constraints
            // always share a hash code.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(VersionMask);
        }
    }
}
