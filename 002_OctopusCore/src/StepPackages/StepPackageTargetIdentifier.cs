/*
 * Builds a step package id and semantic version pair from loosely typed input. It returns null
 * only when the id is blank, whitespace or longer than 224 characters. The overloads funnel into
 * the SemanticVersion one. A version that is missing, too long or does not parse leaves Version
 * null but still yields an identifier.
 */
using Octopus.Versioning;
using Octopus.Versioning.Semver;

namespace Octopus.Core.StepPackages
{
    public class StepPackageTargetIdentifier
    {
        public StepPackageTargetIdentifier(string id, SemanticVersion version)
        {
            Id = id;
            Version = version;
        }

        public string Id { get; }
        public SemanticVersion Version { get; }

        public static StepPackageTargetIdentifier? TryCreate(string id, IVersion? version)
        {
            // A SemanticVersion is used as is. Any other IVersion is turned into a string and
            // parsed again.
            if (version is SemanticVersion semVer)
                return TryCreate(id, semVer);

            return TryCreate(id, version?.ToString());
        }

        public static StepPackageTargetIdentifier? TryCreate(string id, string? version)
        {
            SemanticVersion? semVer = null;
            // Null strings and strings longer than 224 characters are not parsed, so the version
            // stays null.
            if (version is not null && version.Length <= 224)
            {
                semVer = SemVerFactory.TryCreateVersion(version, false);
            }

            return TryCreate(id, semVer);
        }

        public static StepPackageTargetIdentifier? TryCreate(string id, SemanticVersion? version)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 224)
                return null;

            // For example, ("my-step", "not a version") gives an identifier whose Version is null
            // if parsing returns null.
            return new StepPackageTargetIdentifier(id, version!);
        }
    }
}
