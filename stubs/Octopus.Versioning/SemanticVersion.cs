// Stand-in for the Octopus.Versioning library (outside code that no registry here serves): written from this program's calls.
using System.Text.RegularExpressions;

namespace Octopus.Versioning.Semver;

/// <summary>How much of two versions a comparison looks at.</summary>
public enum VersionComparison
{
    /// <summary>Numbers and pre-release labels (as <see cref="VersionRelease"/>).</summary>
    Default,
    /// <summary>The numeric parts only.</summary>
    Version,
    /// <summary>Numbers and pre-release labels.</summary>
    VersionRelease,
    /// <summary>Numbers, pre-release labels and metadata.</summary>
    VersionReleaseMetadata
}

/// <summary>
/// A semantic version as feeds and packages write it: up to four numeric parts (a fourth one makes
/// it a legacy version), dot-separated pre-release labels after '-', metadata after '+'.
/// </summary>
public class SemanticVersion : VersionBase
{
    static readonly Regex Pattern = new(
        @"^(?<major>\d+)(\.(?<minor>\d+))?(\.(?<patch>\d+))?(\.(?<revision>\d+))?(-(?<release>[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*))?(\+(?<metadata>[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    readonly bool hasFourParts;

    public SemanticVersion(string version) : this(ParseOrThrow(version))
    {
    }

    public SemanticVersion(int major, int minor, int patch) : this(major, minor, patch, 0, null, null, null)
    {
    }

    public SemanticVersion(int major, int minor, int patch, string? releaseLabel) : this(major, minor, patch, 0, SplitLabels(releaseLabel), null, null)
    {
    }

    public SemanticVersion(int major, int minor, int patch, string? releaseLabel, string? metadata) : this(major, minor, patch, 0, SplitLabels(releaseLabel), metadata, null)
    {
    }

    public SemanticVersion(int major, int minor, int patch, int revision) : this(major, minor, patch, revision, null, null, null)
    {
    }

    public SemanticVersion(Version version, string? releaseLabel = null, string? metadata = null)
        : this(Part(version.Major), Part(version.Minor), Part(version.Build), Part(version.Revision), SplitLabels(releaseLabel), metadata, null)
    {
    }

    /// <param name="preserveMissingComponents">When false, parts <paramref name="version"/> leaves undefined (-1) read as 0, which <see cref="System.Version"/> already does for the numbers this type reports.</param>
    public SemanticVersion(Version version, IEnumerable<string>? releaseLabels, string? metadata, string? originalString, bool preserveMissingComponents = false)
        : this(Part(version.Major), Part(version.Minor), Part(version.Build), Part(version.Revision), releaseLabels, metadata, originalString)
    {
        hasFourParts = version.Revision > 0 || (preserveMissingComponents && version.Revision >= 0);
    }

    public SemanticVersion(int major, int minor, int patch, int revision, IEnumerable<string>? releaseLabels, string? metadata, string? originalString)
        : base(major, minor, patch, revision, releaseLabels, metadata, originalString)
    {
        hasFourParts = revision > 0;
    }

    SemanticVersion(SemanticVersion parsed)
        : base(parsed.Major, parsed.Minor, parsed.Patch, parsed.Revision, parsed.ReleaseLabels, parsed.Metadata, parsed.OriginalString)
    {
        hasFourParts = parsed.hasFourParts;
    }

    SemanticVersion(int major, int minor, int patch, int revision, IEnumerable<string>? releaseLabels, string? metadata, string? originalString, bool fourParts)
        : base(major, minor, patch, revision, releaseLabels, metadata, originalString)
    {
        hasFourParts = fourParts || revision > 0;
    }

    public override VersionFormat Format => VersionFormat.Semver;

    /// <summary>The pre-release labels joined with '.' (the name older stored documents use).</summary>
    public string SpecialVersion => Release;

    /// <summary>True when the version has a fourth numeric part.</summary>
    public bool IsLegacyVersion => hasFourParts;

    public string ToNormalizedString() => VersionText.Normalized(this, IsLegacyVersion, includeMetadata: false);
    public string ToFullString() => VersionText.Normalized(this, IsLegacyVersion, includeMetadata: true);

    public override string ToString() => !string.IsNullOrEmpty(OriginalString) ? OriginalString : ToFullString();

    public int CompareTo(SemanticVersion? other, VersionComparison comparison) => new VersionComparer(comparison).Compare(this, other);

    public bool Equals(SemanticVersion? other, VersionComparison comparison) => new VersionComparer(comparison).Equals(this, other);

    public static SemanticVersion Parse(string value) => new(value);

    /// <param name="normalize">When true, the parsed version keeps its normalized text instead of the text given.</param>
    public static SemanticVersion Parse(string value, bool normalize)
        => TryParseCore(value, normalize) ?? throw new ArgumentException($"'{value}' is not a valid version string.", nameof(value));

    public static bool TryParse(string? value, out SemanticVersion? version)
    {
        version = TryParseCore(value, normalize: false);
        return version != null;
    }

    internal static SemanticVersion? TryParseCore(string? value, bool normalize)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        var match = Pattern.Match(text);
        if (!match.Success) return null;
        if (!TryNumber(match.Groups["major"], out var major) || !TryNumber(match.Groups["minor"], out var minor) ||
            !TryNumber(match.Groups["patch"], out var patch) || !TryNumber(match.Groups["revision"], out var revision))
            return null;
        var labels = SplitLabels(match.Groups["release"].Success ? match.Groups["release"].Value : null);
        var metadata = match.Groups["metadata"].Success ? match.Groups["metadata"].Value : null;
        var fourParts = match.Groups["revision"].Success;
        var parsed = new SemanticVersion(major, minor, patch, revision, labels, metadata, null, fourParts);
        return new SemanticVersion(major, minor, patch, revision, labels, metadata, normalize ? parsed.ToFullString() : value, fourParts);
    }

    static bool TryNumber(Group group, out int number)
    {
        number = 0;
        return !group.Success || int.TryParse(group.Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number);
    }

    static SemanticVersion ParseOrThrow(string version)
        => TryParseCore(version, normalize: false) ?? throw new ArgumentException($"'{version}' is not a valid version string.", nameof(version));

    internal static string[] SplitLabels(string? release)
        => string.IsNullOrEmpty(release) ? Array.Empty<string>() : release.Split('.');

    static int Part(int value) => value < 0 ? 0 : value;
}

/// <summary>Compares semantic versions as far as a <see cref="VersionComparison"/> says.</summary>
public interface IVersionComparer : IEqualityComparer<SemanticVersion>, IComparer<SemanticVersion>
{
}

public class VersionComparer : IVersionComparer
{
    readonly VersionComparison mode;

    public VersionComparer() : this(VersionComparison.Default)
    {
    }

    public VersionComparer(VersionComparison versionComparison)
    {
        mode = versionComparison;
    }

    public static VersionComparer Default { get; } = new(VersionComparison.Default);
    public static VersionComparer Version { get; } = new(VersionComparison.Version);
    public static VersionComparer VersionRelease { get; } = new(VersionComparison.VersionRelease);
    public static VersionComparer VersionReleaseMetadata { get; } = new(VersionComparison.VersionReleaseMetadata);

    public int Compare(SemanticVersion? x, SemanticVersion? y) => Compare((IVersion?)x, y);

    /// <summary>Orders versions of any format the same way as semantic versions.</summary>
    public int Compare(IVersion? x, IVersion? y)
    {
        var result = VersionText.Compare(x, y, includeRelease: mode != VersionComparison.Version);
        if (result != 0 || mode != VersionComparison.VersionReleaseMetadata || x is null || y is null) return result;
        return StringComparer.OrdinalIgnoreCase.Compare(x.Metadata, y.Metadata);
    }

    public bool Equals(SemanticVersion? x, SemanticVersion? y) => Compare(x, y) == 0;

    public int GetHashCode(SemanticVersion obj)
    {
        var hash = HashCode.Combine(obj.Major, obj.Minor, obj.Patch, obj.Revision);
        if (mode == VersionComparison.Version) return hash;
        foreach (var label in obj.ReleaseLabels) hash = HashCode.Combine(hash, StringComparer.OrdinalIgnoreCase.GetHashCode(label));
        return mode == VersionComparison.VersionReleaseMetadata ? HashCode.Combine(hash, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Metadata)) : hash;
    }
}

/// <summary>
/// A version that follows semantic versioning to the letter: exactly three numeric parts without
/// leading zeros, labels without empty or zero-led numeric identifiers. Equal when all parts,
/// labels and metadata are equal.
/// </summary>
public sealed class StrictSemanticVersion : IEquatable<StrictSemanticVersion>
{
    static readonly Regex Pattern = new(
        @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-((?:0|[1-9]\d*|\d*[a-zA-Z-][0-9a-zA-Z-]*)(?:\.(?:0|[1-9]\d*|\d*[a-zA-Z-][0-9a-zA-Z-]*))*))?(?:\+([0-9a-zA-Z-]+(?:\.[0-9a-zA-Z-]+)*))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    StrictSemanticVersion(SemanticVersion version)
    {
        Version = version;
    }

    public SemanticVersion Version { get; }

    internal static bool IsStrict(string? text) => text != null && Pattern.IsMatch(text);

    public static StrictSemanticVersion? TryParse(string? text)
        => IsStrict(text) ? new StrictSemanticVersion(SemanticVersion.TryParseCore(text, normalize: false)!) : null;

    /// <summary>Reads a semantic version as a strict one; throws when it is not one.</summary>
    public static explicit operator StrictSemanticVersion(SemanticVersion version)
    {
        var text = version.ToFullString();
        if (version.IsLegacyVersion || !IsStrict(text))
            throw new InvalidCastException($"'{version}' is not a strict semantic version.");
        return new StrictSemanticVersion(version);
    }

    public bool Equals(StrictSemanticVersion? other)
        => other is not null && VersionComparer.VersionReleaseMetadata.Equals(Version, other.Version);

    public override bool Equals(object? obj) => obj is StrictSemanticVersion other && Equals(other);
    public override int GetHashCode() => VersionComparer.VersionReleaseMetadata.GetHashCode(Version);
    public override string ToString() => Version.ToFullString();
}

/// <summary>Builds semantic versions from text.</summary>
public static class SemVerFactory
{
    /// <summary>Parses <paramref name="input"/>; throws when it is no semantic version.</summary>
    public static SemanticVersion CreateVersion(string input, bool getNormalized = false)
        => TryCreateVersion(input, getNormalized) ?? throw new ArgumentException($"'{input}' is not a valid version string.", nameof(input));

    /// <summary>The version <paramref name="input"/> names, or null. With <paramref name="getNormalized"/> the version prints in normal form instead of as written.</summary>
    public static SemanticVersion? TryCreateVersion(string? input, bool getNormalized = false)
        => SemanticVersion.TryParseCore(input, getNormalized);

    public static SemanticVersion Parse(string input) => CreateVersion(input);

    /// <summary>The version <paramref name="input"/> names when it follows semantic versioning strictly (three parts, no leading zeros), or null.</summary>
    public static SemanticVersion? TryParseStrict(string? input)
        => StrictSemanticVersion.IsStrict(input?.Trim()) ? SemanticVersion.TryParseCore(input, normalize: false) : null;
}
