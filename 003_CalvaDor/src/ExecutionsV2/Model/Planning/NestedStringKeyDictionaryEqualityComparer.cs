using System;
using System.Collections.Generic;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.EqualityComparers;

namespace CalvaDor.ExecutionsV2.Model.Planning;

/// <summary>
/// Compares two-level string-keyed dictionaries by content. Each inner dictionary is compared entry
/// by entry, so two distinct but identical inner dictionaries count as equal.
/// </summary>
public class NestedStringKeyDictionaryEqualityComparer<T> : IStaticEqualityComparer<Dictionary<string, Dictionary<string, T>>> where T : IEquatable<T>
{
    public static bool Equals(
        Dictionary<string, Dictionary<string, T>> x,
        Dictionary<string, Dictionary<string, T>> y)
    {
        return EquatableHelpers.DictionariesEqual(x, y, (value, otherValue) => EquatableHelpers.DictionariesEqual(value, otherValue));
    }

    /// <summary>
    /// The hash takes each outer key, then every inner key and value, combined so that it does not
    /// depend on the order the dictionaries enumerate them.
    /// </summary>
    public static int GetHashCode(Dictionary<string, Dictionary<string, T>> obj)
    {
        int hashCode = 0;
        foreach ((string key, Dictionary<string, T> value) in obj)
        {
            int innerHashCode = 0;
            foreach ((string secondaryKey, T secondaryValue) in value)
            {
                innerHashCode ^= HashCode.Combine(secondaryKey, secondaryValue);
            }

            hashCode ^= HashCode.Combine(key, innerHashCode);
        }

        return hashCode;
    }
}
