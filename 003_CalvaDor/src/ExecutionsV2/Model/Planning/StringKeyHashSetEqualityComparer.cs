using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Planning;

public class StringKeyHashSetEqualityComparer<TValue>
    : IStaticEqualityComparer<Dictionary<string, HashSet<TValue>>> where TValue: IEquatable<TValue>
{
    /// <summary>
    /// Values are compared as sets, so element order does not matter.
    /// </summary>
    public static bool Equals(Dictionary<string, HashSet<TValue>> x, Dictionary<string, HashSet<TValue>> y)
        => EquatableHelpers.DictionariesEqual(x, y,
            static (value, otherValue) => EquatableHelpers.ReadOnlySetsEqual(value, otherValue));

    public static int GetHashCode(Dictionary<string, HashSet<TValue>> obj)
    {
        var hashCode = new HashCode();

        // Hashes follow enumeration order for both the keys and the set elements. Two sets that
        // are equal but enumerate differently can hash differently.
        foreach (var (key, set) in obj)
        {
            hashCode.Add(key);
            foreach (var element in set)
            {
                hashCode.Add(element);
            }
        }

        return hashCode.ToHashCode();
    }
}
