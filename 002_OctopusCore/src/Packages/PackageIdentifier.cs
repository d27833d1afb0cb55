namespace Octopus.Core.Packages;

/// <summary>
/// Names one package to acquire: its id, version and the feed it comes from. Two identifiers are
/// equal, and sort, by id, version and feed, ignoring case.
/// </summary>
public sealed class PackageIdentifier : IEquatable<PackageIdentifier>, IComparable<PackageIdentifier>
{
    public PackageIdentifier(string packageId, string version, string feedId)
    {
        PackageId = packageId;
        Version = version;
        FeedId = feedId;
    }

    public string PackageId { get; }
    public string Version { get; }
    public string FeedId { get; }

    public int CompareTo(PackageIdentifier? other)
    {
        if (other is null) return 1;
        var result = StringComparer.OrdinalIgnoreCase.Compare(PackageId, other.PackageId);
        if (result != 0) return result;
        result = StringComparer.OrdinalIgnoreCase.Compare(Version, other.Version);
        return result != 0 ? result : StringComparer.OrdinalIgnoreCase.Compare(FeedId, other.FeedId);
    }

    public bool Equals(PackageIdentifier? other) => other is not null && CompareTo(other) == 0;

    public override bool Equals(object? obj) => Equals(obj as PackageIdentifier);

    public override int GetHashCode() => HashCode.Combine(
        StringComparer.OrdinalIgnoreCase.GetHashCode(PackageId),
        StringComparer.OrdinalIgnoreCase.GetHashCode(Version),
        StringComparer.OrdinalIgnoreCase.GetHashCode(FeedId));

    public override string ToString() => $"{PackageId} v{Version} from feed {FeedId}";
}
