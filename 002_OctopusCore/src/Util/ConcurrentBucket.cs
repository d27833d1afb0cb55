using System.Collections;
using System.Collections.Concurrent;

namespace Octopus.Core.Util;

/// <summary>
/// A thread-safe unordered collection: items can be added, removed and tested for from any thread,
/// and enumerating it walks a moment's snapshot.
/// </summary>
public class ConcurrentBucket<T> : IEnumerable<T> where T : notnull
{
    readonly ConcurrentDictionary<T, byte> items = new();

    public void Add(T item) => items.TryAdd(item, 0);

    public bool Remove(T item) => items.TryRemove(item, out _);

    public bool Contains(T item) => items.ContainsKey(item);

    public T[] ToArray() => items.Keys.ToArray();

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items.Keys.ToArray()).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
