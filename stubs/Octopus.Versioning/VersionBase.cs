// Stand-in for the Octopus.Versioning library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Versioning;

/// <summary>
/// What every version here shares: equality and ordering by the four numeric parts, then by
/// pre-release labels (a version without labels is newer than one with them; labels compare one by
/// one, numeric labels as numbers and below textual ones, case-insensitively). Metadata is ignored.
/// </summary>
public abstract class VersionBase : IVersion
{
    protected VersionBase(int major, int minor, int patch, int revision, IEnumerable<string>? releaseLabels, string? metadata, string? originalString)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        Revision = revision;
        ReleaseLabels = (releaseLabels ?? Array.Empty<string>()).Where(l => !string.IsNullOrEmpty(l)).ToArray();
        Metadata = metadata ?? string.Empty;
        OriginalString = originalString ?? string.Empty;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public int Revision { get; }
    public Version Version => new(Major, Minor, Patch, Revision);
    public virtual bool IsPrerelease => ReleaseLabels.Any();
    public IEnumerable<string> ReleaseLabels { get; }
    public string Release => string.Join(".", ReleaseLabels);
    public bool HasMetadata => !string.IsNullOrEmpty(Metadata);
    public string Metadata { get; }
    public string OriginalString { get; }
    public abstract VersionFormat Format { get; }

    public override string ToString()
        => !string.IsNullOrEmpty(OriginalString) ? OriginalString : VersionText.Normalized(this, includeRevision: Revision != 0, includeMetadata: true);

    public int CompareTo(IVersion? other) => VersionText.Compare(this, other, includeRelease: true);

    public int CompareTo(object? obj)
    {
        if (obj is null) return 1;
        if (obj is IVersion v) return CompareTo(v);
        throw new ArgumentException($"Cannot compare a version with {obj.GetType().Name}", nameof(obj));
    }

    public bool Equals(IVersion? other) => other is not null && CompareTo(other) == 0;
    public override bool Equals(object? obj) => obj is IVersion v && Equals(v);

    public override int GetHashCode()
    {
        var hash = HashCode.Combine(Major, Minor, Patch, Revision);
        foreach (var label in ReleaseLabels) hash = HashCode.Combine(hash, StringComparer.OrdinalIgnoreCase.GetHashCode(label));
        return hash;
    }

    public static bool operator ==(VersionBase? left, VersionBase? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(VersionBase? left, VersionBase? right) => !(left == right);
    public static bool operator <(VersionBase? left, VersionBase? right) => Compare(left, right) < 0;
    public static bool operator >(VersionBase? left, VersionBase? right) => Compare(left, right) > 0;
    public static bool operator <=(VersionBase? left, VersionBase? right) => Compare(left, right) <= 0;
    public static bool operator >=(VersionBase? left, VersionBase? right) => Compare(left, right) >= 0;

    static int Compare(VersionBase? left, VersionBase? right) => left is null ? (right is null ? 0 : -1) : left.CompareTo(right);
}

static class VersionText
{
    public static int Compare(IVersion? x, IVersion? y, bool includeRelease)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;
        var result = x.Major.CompareTo(y.Major);
        if (result != 0) return result;
        result = x.Minor.CompareTo(y.Minor);
        if (result != 0) return result;
        result = x.Patch.CompareTo(y.Patch);
        if (result != 0) return result;
        result = x.Revision.CompareTo(y.Revision);
        if (result != 0 || !includeRelease) return result;
        return CompareLabels(x.ReleaseLabels.ToArray(), y.ReleaseLabels.ToArray());
    }

    public static int CompareLabels(string[] x, string[] y)
    {
        if (x.Length == 0 || y.Length == 0) return y.Length.CompareTo(x.Length);
        for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            var xNumeric = long.TryParse(x[i], out var xn);
            var yNumeric = long.TryParse(y[i], out var yn);
            int result;
            if (xNumeric && yNumeric) result = xn.CompareTo(yn);
            else if (xNumeric) result = -1;
            else if (yNumeric) result = 1;
            else result = StringComparer.OrdinalIgnoreCase.Compare(x[i], y[i]);
            if (result != 0) return result;
        }
        return x.Length.CompareTo(y.Length);
    }

    public static string Normalized(IVersion version, bool includeRevision, bool includeMetadata)
    {
        var text = $"{version.Major}.{version.Minor}.{version.Patch}";
        if (includeRevision) text += "." + version.Revision;
        if (version.IsPrerelease) text += "-" + version.Release;
        if (includeMetadata && version.HasMetadata) text += "+" + version.Metadata;
        return text;
    }
}
