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
    /// Each key is hashed with its collection's elements in enumeration order. Dictionaries that
    /// are equal but enumerate their keys in a different order can get different hashes.
    /// </summary>
    public static int GetHashCode(Dictionary<string, ICollection<T>> obj)
    {
        var hashCode = new HashCode();

        foreach (var (key, collection) in obj)
        {
            hashCode.Add(key);
            // Elements are hashed by their own hash codes. Types that don't override them will
            // break the rule that equal values hash equally.
            foreach (var element in collection)
            {
                hashCode.Add(element);
            }
        }

        return hashCode.ToHashCode();
    }
}
