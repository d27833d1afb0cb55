// Stand-in for the Octopus.Versioning library (outside code that no registry here serves): written from this program's calls.
using System.Text;

namespace Octopus.Versioning.Semver;

/// <summary>Which part of a version a floating range ("1.2.*", "1.0.0-beta*", "*") leaves open.</summary>
public enum FloatBehavior
{
    NoFloat,
    Prerelease,
    Revision,
    Patch,
    Minor,
    Major,
    AbsoluteLatest,
    PrereleaseRevision,
    PrereleasePatch,
    PrereleaseMinor,
    PrereleaseMajor
}

/// <summary>
/// A version with a '*' in it: the parts before the '*' are fixed, the floating part takes any
/// value at or above the written one. "1.2.*" matches 1.2.x releases; "1.0.0-beta*" matches 1.0.0
/// pre-releases whose label starts with "beta"; "*" matches any release; "*-*" any version.
/// </summary>
public class FloatRange : IEquatable<FloatRange>
{
    readonly string releasePrefix;

    public FloatRange(FloatBehavior floatBehavior, SemanticVersion? minVersion = null, string? releasePrefix = null)
    {
        FloatBehavior = floatBehavior;
        MinVersion = minVersion!;
        this.releasePrefix = releasePrefix ?? string.Empty;
    }

    public FloatBehavior FloatBehavior { get; }
    public SemanticVersion MinVersion { get; }
    public bool HasMinVersion => MinVersion != null;
    public string OriginalReleasePrefix => releasePrefix;

    public bool Satisfies(SemanticVersion version)
    {
        if (version == null) throw new ArgumentNullException(nameof(version));
        var allowsPrerelease = FloatBehavior is FloatBehavior.Prerelease or FloatBehavior.AbsoluteLatest or FloatBehavior.PrereleaseRevision
            or FloatBehavior.PrereleasePatch or FloatBehavior.PrereleaseMinor or FloatBehavior.PrereleaseMajor;
        if (version.IsPrerelease && !allowsPrerelease && !(HasMinVersion && MinVersion.IsPrerelease)) return false;

        switch (FloatBehavior)
        {
            case FloatBehavior.NoFloat:
                return HasMinVersion && VersionComparer.VersionRelease.Equals(MinVersion, version);
            case FloatBehavior.AbsoluteLatest:
            case FloatBehavior.Major:
            case FloatBehavior.PrereleaseMajor:
                return !HasMinVersion || VersionComparer.Version.Compare(version, MinVersion) >= 0;
            case FloatBehavior.Minor:
            case FloatBehavior.PrereleaseMinor:
                return version.Major == MinVersion.Major && version.Minor >= MinVersion.Minor;
            case FloatBehavior.Patch:
            case FloatBehavior.PrereleasePatch:
                return version.Major == MinVersion.Major && version.Minor == MinVersion.Minor && version.Patch >= MinVersion.Patch;
            case FloatBehavior.Revision:
            case FloatBehavior.PrereleaseRevision:
                return version.Major == MinVersion.Major && version.Minor == MinVersion.Minor && version.Patch == MinVersion.Patch &&
                       version.Revision >= MinVersion.Revision;
            case FloatBehavior.Prerelease:
                return VersionComparer.Version.Equals(version, MinVersion) &&
                       (!version.IsPrerelease || version.Release.StartsWith(releasePrefix, StringComparison.OrdinalIgnoreCase));
            default:
                return false;
        }
    }

    public static FloatRange Parse(string versionString)
        => TryParse(versionString, out var range) ? range : throw new ArgumentException($"'{versionString}' is not a valid floating version.", nameof(versionString));

    public static bool TryParse(string? versionString, out FloatRange range)
    {
        range = null!;
        if (string.IsNullOrWhiteSpace(versionString)) return false;
        var text = versionString.Trim();
        var star = text.IndexOf('*');
        if (star < 0)
        {
            var exact = SemVerFactory.TryCreateVersion(text);
            if (exact == null) return false;
            range = new FloatRange(FloatBehavior.NoFloat, exact);
            return true;
        }
        if (star != text.Length - 1 && text != "*-*") return false;

        if (text == "*")
        {
            range = new FloatRange(FloatBehavior.Major, new SemanticVersion(0, 0, 0));
            return true;
        }
        if (text == "*-*")
        {
            range = new FloatRange(FloatBehavior.AbsoluteLatest, new SemanticVersion(0, 0, 0, "0"), string.Empty);
            return true;
        }

        var dash = text.IndexOf('-');
        if (dash >= 0 && dash < star)
        {
            // "1.2.3-beta*": the numbers are fixed, the label floats from its prefix on.
            var numbers = text[..dash];
            var prefix = text[(dash + 1)..^1];
            var floatsNumbers = numbers.EndsWith(".*", StringComparison.Ordinal);
            var fixedPart = floatsNumbers ? numbers[..^2] : numbers;
            var partCount = fixedPart.Split('.').Length;
            var min = SemVerFactory.TryCreateVersion(Pad(fixedPart) + "-" + (prefix.Length == 0 ? "0" : prefix.TrimEnd('.', '-')));
            if (min == null) return false;
            var behavior = !floatsNumbers ? FloatBehavior.Prerelease : partCount switch
            {
                1 => FloatBehavior.PrereleaseMinor,
                2 => FloatBehavior.PrereleasePatch,
                _ => FloatBehavior.PrereleaseRevision
            };
            range = new FloatRange(behavior, min, prefix);
            return true;
        }

        if (!text.EndsWith(".*", StringComparison.Ordinal)) return false;
        var head = text[..^2];
        var parts = head.Split('.');
        var minVersion = SemVerFactory.TryCreateVersion(Pad(head));
        if (minVersion == null) return false;
        range = new FloatRange(parts.Length switch { 1 => FloatBehavior.Minor, 2 => FloatBehavior.Patch, 3 => FloatBehavior.Revision, _ => FloatBehavior.NoFloat }, minVersion);
        return range.FloatBehavior != FloatBehavior.NoFloat;
    }

    static string Pad(string numbers)
    {
        var count = numbers.Split('.').Length;
        return count >= 3 ? numbers : numbers + string.Concat(Enumerable.Repeat(".0", 3 - count));
    }

    public void ToString(StringBuilder builder) => builder.Append(ToString());

    public override string ToString()
    {
        var min = MinVersion;
        return FloatBehavior switch
        {
            FloatBehavior.NoFloat => min?.ToNormalizedString() ?? string.Empty,
            FloatBehavior.Prerelease => $"{min.Major}.{min.Minor}.{min.Patch}-{releasePrefix}*",
            FloatBehavior.Revision => $"{min.Major}.{min.Minor}.{min.Patch}.*",
            FloatBehavior.Patch => $"{min.Major}.{min.Minor}.*",
            FloatBehavior.Minor => $"{min.Major}.*",
            FloatBehavior.Major => "*",
            FloatBehavior.AbsoluteLatest => "*-*",
            FloatBehavior.PrereleaseRevision => $"{min.Major}.{min.Minor}.{min.Patch}.*-{releasePrefix}*",
            FloatBehavior.PrereleasePatch => $"{min.Major}.{min.Minor}.*-{releasePrefix}*",
            FloatBehavior.PrereleaseMinor => $"{min.Major}.*-{releasePrefix}*",
            FloatBehavior.PrereleaseMajor => $"*-{releasePrefix}*",
            _ => string.Empty
        };
    }

    public bool Equals(FloatRange? other)
        => other is not null && FloatBehavior == other.FloatBehavior && VersionComparer.Default.Equals(MinVersion, other.MinVersion) &&
           string.Equals(releasePrefix, other.releasePrefix, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => obj is FloatRange other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(FloatBehavior, MinVersion is null ? 0 : VersionComparer.Default.GetHashCode(MinVersion));
}
