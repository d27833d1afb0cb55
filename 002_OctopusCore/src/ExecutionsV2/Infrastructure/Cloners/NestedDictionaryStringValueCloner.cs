/*
 * Deep-clones a two-level string-keyed dictionary: each inner dictionary goes through
 * DictionaryStringValueCloner, so every value is cloned, and the outer and each inner dictionary
 * keep their own key comparer.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.ExecutionsV2.Infrastructure.Cloners;

public class NestedDictionaryStringValueCloner<TValue> : IDeepCloner<Dictionary<string, Dictionary<string, TValue>>>
    where TValue : IDeepCloneable<TValue>
{
    public static Dictionary<string, Dictionary<string, TValue>> DeepClone(Dictionary<string, Dictionary<string, TValue>> input)
    {
        return input.ToDictionary(item => item.Key, item => DictionaryStringValueCloner<TValue>.DeepClone(item.Value), input.Comparer);
    }
}
