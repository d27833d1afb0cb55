// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
using System.Collections;

namespace Octopus.Data.Model.Equatable;

/// <summary>
/// Compares one member value for the equality the source generator writes: collections compare
/// by their items (sets and dictionaries regardless of order), everything else by its own Equals.
/// </summary>
public static class ValueEquality
{
    public static bool AreEqual<T>(T left, T right) => AreEqualObjects(left, right);

    public static int GetHashCode<T>(T value)
    {
        if (value is null) return 0;
        if (value is string s) return s.GetHashCode();
        if (value is IDictionary dictionary) return dictionary.Count;
        if (value is IEnumerable items) return items.Cast<object?>().Count();
        return value.GetHashCode();
    }

    static bool AreEqualObjects(object? left, object? right)
    {
        if (ReferenceEquals(left, right)) return true;
        if (left is null || right is null) return false;
        if (left is string || right is string) return Equals(left, right);

        if (left is IDictionary leftDictionary && right is IDictionary rightDictionary)
        {
            if (leftDictionary.Count != rightDictionary.Count) return false;
            foreach (DictionaryEntry entry in leftDictionary)
            {
                if (!rightDictionary.Contains(entry.Key) || !AreEqualObjects(entry.Value, rightDictionary[entry.Key]))
                    return false;
            }
            return true;
        }

        if (left is IEnumerable leftItems && right is IEnumerable rightItems && IsCollection(left) && IsCollection(right))
        {
            var l = leftItems.Cast<object?>().ToList();
            var r = rightItems.Cast<object?>().ToList();
            if (l.Count != r.Count) return false;
            if (IsSet(left) || IsSet(right))
                return l.All(item => r.Any(other => AreEqualObjects(item, other)));
            return l.Zip(r, AreEqualObjects).All(equal => equal);
        }

        return left.Equals(right);
    }

    /// <summary>A collection that has no value equality of its own.</summary>
    static bool IsCollection(object value)
    {
        var type = value.GetType();
        return type.IsArray || type.GetInterfaces().Any(i => i.IsGenericType && (i.GetGenericTypeDefinition() == typeof(ICollection<>) || i.GetGenericTypeDefinition() == typeof(IReadOnlyCollection<>)))
                            && !type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEquatable<>));
    }

    static bool IsSet(object value)
        => value.GetType().GetInterfaces().Any(i => i.IsGenericType && (i.GetGenericTypeDefinition() == typeof(ISet<>) || i.GetGenericTypeDefinition() == typeof(IReadOnlySet<>)));
}
