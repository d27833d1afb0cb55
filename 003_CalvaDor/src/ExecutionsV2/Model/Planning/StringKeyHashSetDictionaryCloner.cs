/*
 * Deep-clones a dictionary of hash sets: each element is cloned into a new set that keeps its
 * source set's comparer, and the outer copy keeps the key comparer.
 */
using Octopus.Data.Model.Cloning;

namespace CalvaDor.ExecutionsV2.Model.Planning;

public class StringKeyHashSetDictionaryCloner<TValue> : IDeepCloner<Dictionary<string, HashSet<TValue>>> where TValue : IDeepCloneable<TValue>
{
    public static Dictionary<string, HashSet<TValue>> DeepClone(Dictionary<string, HashSet<TValue>> input)
        => new(
        input.Select(kvp => KeyValuePair.Create(kvp.Key, new HashSet<TValue>(kvp.Value.Select(v => v.DeepClone()), kvp.Value.Comparer))),
        input.Comparer);
}
