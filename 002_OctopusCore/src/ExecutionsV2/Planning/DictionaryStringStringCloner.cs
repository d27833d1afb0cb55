/*
 * Copies a string-to-string dictionary into a new one with the same key comparer. Copying the
 * entries is enough because strings are immutable.
 */
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.ExecutionsV2.Planning;

public class DictionaryStringStringCloner : IDeepCloner<Dictionary<string, string>>
{
    public static Dictionary<string, string> DeepClone(Dictionary<string, string> input)
    {
        // Passing input.Comparer keeps lookups the same as the source; with a case-insensitive
        // comparer, "Key" and "key" still match in the copy.
        return new Dictionary<string, string>(input, input.Comparer);
    }
}
