/*
 * Tells Entity Framework change tracking when two JRaw values match by comparing their text, and
 * uses the tracked instance itself as its snapshot.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Newtonsoft.Json.Linq;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class JRawValueComparer : ValueComparer<JRaw>
{
    public JRawValueComparer() : base((left, right) => Equals(left, right), instance => HashCode(instance), instance => instance)
    {
    }

    /// <summary>
    /// The same reference counts as equal, one null side as unequal, and otherwise the ToString
    /// output of both must match as strings.
    /// </summary>
    static bool Equals(JRaw left, JRaw right)
    {
        if (ReferenceEquals(left, right))
            return true;

        if (left is null || right is null)
            return false;

        return left.ToString() == right.ToString();
    }

    static int HashCode(JRaw instance)
    {
        return instance.GetHashCode();
    }
}
