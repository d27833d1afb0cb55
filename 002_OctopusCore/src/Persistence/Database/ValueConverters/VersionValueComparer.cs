using Microsoft.EntityFrameworkCore.ChangeTracking;
using Octopus.Versioning;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class VersionValueComparer : ValueComparer<IVersion>
{
    /// <summary>
    /// Versions are compared by the text they are stored as, so "1.0" and "1.0.0" count as a change.
    /// A version never changes once made, so the snapshot is the instance itself.
    /// </summary>
    public VersionValueComparer() : base((left, right) => Equals(left, right), instance => HashCode(instance), instance => instance)
    {
    }

    static bool Equals(IVersion? left, IVersion? right)
    {
        if (ReferenceEquals(left, right))
            return true;

        if (left is null || right is null)
            return false;

        return left.ToString() == right.ToString();
    }

    static int HashCode(IVersion instance)
    {
        return instance.ToString()!.GetHashCode();
    }
}
