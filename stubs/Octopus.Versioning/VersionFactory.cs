// Stand-in for the Octopus.Versioning library (outside code that no registry here serves): written from this program's calls.
using Octopus.Versioning.Docker;
using Octopus.Versioning.Maven;
using Octopus.Versioning.Octopus;
using Octopus.Versioning.Semver;

namespace Octopus.Versioning;

/// <summary>Builds the version of a given format from text (Create* throws on bad text, TryCreate* gives null).</summary>
public static class VersionFactory
{
    public static IVersion CreateVersion(string input, VersionFormat format)
        => TryCreateVersion(input, format) ?? throw new ArgumentException($"'{input}' is not a valid {format} version.", nameof(input));

    public static IVersion? TryCreateVersion(string? input, VersionFormat format)
        => format switch
        {
            VersionFormat.Semver => TryCreateSemanticVersion(input),
            VersionFormat.Maven => string.IsNullOrWhiteSpace(input) ? null : new MavenVersionParser().Parse(input),
            VersionFormat.Docker => TryCreateDockerTag(input),
            VersionFormat.Octopus => TryCreateOctopusVersion(input),
            VersionFormat.General => TryCreateOctopusVersion(input),
            _ => null
        };

    /// <summary>The version <paramref name="input"/> names: semantic when it is one, else the lenient release form.</summary>
    public static IVersion? TryCreateVersion(string? input)
        => (IVersion?)TryCreateSemanticVersion(input) ?? TryCreateOctopusVersion(input);

    public static Semver.SemanticVersion CreateSemanticVersion(string input, bool preserveMissingComponents = true)
        => TryCreateSemanticVersion(input, preserveMissingComponents) ?? throw new ArgumentException($"'{input}' is not a valid version string.", nameof(input));

    /// <param name="preserveMissingComponents">When true the version prints as written ("1.2"); otherwise in normal form ("1.2.0").</param>
    public static Semver.SemanticVersion? TryCreateSemanticVersion(string? input, bool preserveMissingComponents = true)
        => SemVerFactory.TryCreateVersion(input, getNormalized: !preserveMissingComponents);

    public static Semver.SemanticVersion CreateSemanticVersion(int major, int minor, int patch, string? releaseLabel = null)
        => new(major, minor, patch, releaseLabel);

    public static Semver.SemanticVersion CreateSemanticVersion(Version version, string? releaseLabel = null, string? metadata = null)
        => new(version, releaseLabel, metadata);

    public static Semver.SemanticVersion CreateSemanticVersion(Version version, IEnumerable<string>? releaseLabels, string? metadata, string? originalString)
        => new(version, releaseLabels, metadata, originalString);

    public static OctopusVersion CreateOctopusVersion(string input) => new OctopusVersionParser().Parse(input);

    public static OctopusVersion? TryCreateOctopusVersion(string? input)
        => new OctopusVersionParser().TryParse(input, out var version) ? version : null;

    public static IVersion CreateDockerTag(string input)
        => TryCreateDockerTag(input) ?? throw new ArgumentException($"'{input}' is not a valid image tag.", nameof(input));

    public static IVersion? TryCreateDockerTag(string? input) => DockerTag.TryParse(input);

    public static IVersion CreateMavenVersion(string input) => new MavenVersionParser().Parse(input);
}
