/*
 * Deep-clones a string-keyed dictionary by calling DeepClone on every value into a new dictionary
 * that keeps the source's key comparer, so lookups in the clone match the same keys.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.ExecutionsV2.Infrastructure.Cloners;

public class DictionaryStringValueCloner<TValue> : IDeepCloner<Dictionary<string, TValue>>
    where TValue : IDeepCloneable<TValue>
{
    public static Dictionary<string, TValue> DeepClone(Dictionary<string, TValue> input)
    {
        return input.ToDictionary(item => item.Key, item => item.Value.DeepClone(), input.Comparer);
    }
}
