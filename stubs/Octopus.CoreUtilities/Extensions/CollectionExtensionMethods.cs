// Stand-in for the Octopus.CoreUtilities library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.CoreUtilities.Extensions;

public static class CollectionExtensionMethods
{
    /// <summary>Empties the collection, then adds the items (read once, before the collection is emptied).</summary>
    public static void ReplaceAll<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        var newItems = items.ToList();
        collection.Clear();
        foreach (var item in newItems)
            collection.Add(item);
    }

    /// <summary>Adds every item, in order.</summary>
    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
            collection.Add(item);
    }

    /// <summary>Adds each item that the collection does not hold yet.</summary>
    public static void AddRangeUnique<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            if (!collection.Contains(item))
                collection.Add(item);
        }
    }

    /// <summary>Removes every item that matches; returns how many were removed.</summary>
    public static int RemoveWhere<T>(this ICollection<T> collection, Func<T, bool> predicate)
    {
        var toRemove = collection.Where(predicate).ToList();
        foreach (var item in toRemove)
            collection.Remove(item);
        return toRemove.Count;
    }
}
