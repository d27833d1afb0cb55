using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Planning;

public class StringKeyCollectionEqualityComparer<T>
    : IStaticEqualityComparer<Dictionary<string, ICollection<T>>>
{
    /// <summary>
    /// Values are compared as ordered sequences, so the same items in a different order count as
    /// unequal.
    /// </summary>
    public static bool Equals(Dictionary<string, ICollection<T>> x, Dictionary<string, ICollection<T>> y)
        => EquatableHelpers.DictionariesEqual(x, y,
            static (value, otherValue) => EquatableHelpers.EnumerablesEqual(value, otherValue));

    /// <summary>
    /// Each key is hashed with its collection's elements in enumeration order. The per-key hashes
    /// are combined so that the order in which keys are enumerated does not matter.
    /// </summary>
    public static int GetHashCode(Dictionary<string, ICollection<T>> obj)
    {
        var combined = 0;

        foreach (var (key, collection) in obj)
        {
            var hashCode = new HashCode();
            hashCode.Add(key);
            // Elements are hashed by their own hash codes. Types that don't override them will
            // break the rule that equal values hash equally.
            foreach (var element in collection)
            {
                hashCode.Add(element);
            }

            combined ^= hashCode.ToHashCode();
        }

        return combined;
    }
}
