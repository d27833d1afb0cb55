using Octopus.Data.Model.Equatable;
using Octopus.Versioning;

namespace CalvaDor.Extensibility.EqualityComparers;

/// <summary>
/// Field-by-field equality of versions for the generated and hand-written Equals of model classes
/// (the same comparer the execution planning model uses).
/// </summary>
public class VersionEqualityComparer : IStaticEqualityComparer<IVersion>
{
    public static bool Equals(IVersion? x, IVersion? y)
    {
        // Covers the same instance and the case where both are null.
        if (ReferenceEquals(x, y))
        {
            return true;
        }

        if (x is not null && y is not null)
        {
            // Every field must match, including OriginalString and Format. "1.0" and "1.0.0"
            // therefore count as unequal even when their numbers match. ReleaseLabels uses its own
            // Equals, which may compare by reference.
            return x.Major == y.Major &&
                   x.Minor == y.Minor &&
                   x.Patch == y.Patch &&
                   x.Revision == y.Revision &&
                   x.IsPrerelease == y.IsPrerelease &&
                   x.ReleaseLabels.Equals(y.ReleaseLabels) &&
                   x.Metadata == y.Metadata &&
                   x.Release == y.Release &&
                   x.HasMetadata == y.HasMetadata &&
                   x.OriginalString == y.OriginalString &&
                   x.Format == y.Format;
        }

        // Reached only when at least one side is null, so this is true only if both are.
        return x is null && y is null;
    }

    public static int GetHashCode(IVersion obj)
    {
        var hashCode = new HashCode();

        // Uses the same fields as Equals so that equal versions give equal hashes.
        hashCode.Add(obj.Major);
        hashCode.Add(obj.Minor);
        hashCode.Add(obj.Patch);
        hashCode.Add(obj.Revision);
        hashCode.Add(obj.IsPrerelease);
        hashCode.Add(obj.ReleaseLabels);
        hashCode.Add(obj.Metadata);
        hashCode.Add(obj.Release);
        hashCode.Add(obj.HasMetadata);
        hashCode.Add(obj.OriginalString);
        hashCode.Add(obj.Format);

        return hashCode.ToHashCode();
    }
}
