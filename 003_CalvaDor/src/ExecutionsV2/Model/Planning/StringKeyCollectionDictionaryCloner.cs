/*
 * Deep-clones a string-keyed dictionary of collections, keeping the source dictionary's key
 * comparer.
 */
using Octopus.Data.Model.Cloning;

namespace CalvaDor.ExecutionsV2.Model.Planning;

public class StringKeyCollectionDictionaryCloner<TValue> : IDeepCloner<Dictionary<string, ICollection<TValue>>>
    where TValue : IDeepCloneable<TValue>
{
    public static Dictionary<string, ICollection<TValue>> DeepClone(Dictionary<string, ICollection<TValue>> input)
        => new(
        input.Select(kvp => KeyValuePair.Create<string, ICollection<TValue>>(kvp.Key, kvp.Value.Select(v => v.DeepClone()).ToList())),
        input.Comparer);
}
