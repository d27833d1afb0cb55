/*
 * Equality matches dictionaries key by key and compares each pair of sets as sets through
 * EquatableHelpers. The hash sums per-key values and does not depend on enumeration order.
 */
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Planning;

public class StringKeyHashSetEqualityComparer<TValue>
    : IStaticEqualityComparer<Dictionary<string, HashSet<TValue>>> where TValue: IEquatable<TValue>
{
    public static bool Equals(Dictionary<string, HashSet<TValue>> x, Dictionary<string, HashSet<TValue>> y)
        => EquatableHelpers.DictionariesEqual(x, y,
            static (value, otherValue) => EquatableHelpers.ReadOnlySetsEqual(value, otherValue));

    public static int GetHashCode(Dictionary<string, HashSet<TValue>> obj)
    {
        var hashCode = 0;

        // Hashes are combined commutatively for both the keys and the set elements, so
        // enumeration order does not affect the result.
        foreach (var (key, set) in obj)
        {
            var setHash = 0;
            foreach (var element in set)
            {
                // Addition is commutative, so {a, b} and {b, a} give the same setHash. unchecked
                // lets the sum wrap instead of throwing in a checked build.
                setHash = unchecked(setHash + EqualityComparer<TValue>.Default.GetHashCode(element!));
            }
            // Binding each key to its own set hash before summing means that swapping sets between
            // keys usually changes the result. An empty dictionary hashes to 0.
            hashCode = unchecked(hashCode + HashCode.Combine(key, setHash));
        }

        return hashCode;
    }
}
