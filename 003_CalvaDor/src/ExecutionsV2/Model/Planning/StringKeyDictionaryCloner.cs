/*
 * Copies a string-keyed dictionary, deep-cloning each value and reusing the source's key comparer,
 * so a case-insensitive source gives a case-insensitive copy.
 */
using Octopus.Data.Model.Cloning;

namespace CalvaDor.ExecutionsV2.Model.Planning;

public class StringKeyDictionaryCloner<TValue> : IDeepCloner<Dictionary<string, TValue>>
    where TValue : IDeepCloneable<TValue>
{
    public static Dictionary<string, TValue> DeepClone(Dictionary<string, TValue> input)
        => new(
        input.Select(kvp => KeyValuePair.Create<string, TValue>(kvp.Key, kvp.Value.DeepClone())),
        input.Comparer);
}
