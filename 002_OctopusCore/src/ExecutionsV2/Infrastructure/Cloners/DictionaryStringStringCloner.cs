/*
 * Copies a string-to-string dictionary into a new one that keeps the source's key comparer;
 * strings are immutable, so copying the entries is enough for a deep clone.
 */
using System.Collections.Generic;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.ExecutionsV2.Infrastructure.Cloners;

public class DictionaryStringStringCloner : IDeepCloner<Dictionary<string, string>>
{
    public static Dictionary<string, string> DeepClone(Dictionary<string, string> input)
    {
        return new Dictionary<string, string>(input, input.Comparer);
    }
}
