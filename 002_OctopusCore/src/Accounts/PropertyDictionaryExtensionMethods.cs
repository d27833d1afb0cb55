/*
 * Reads a dictionary value, treating a missing key and a null, empty or whitespace value alike: "
 * " and an absent key both return null.
 */
using System.Collections.Generic;

namespace Octopus.Core.Accounts
{
    public static class PropertyDictionaryExtensionMethods
    {
        public static string GetValueOrNull(this IDictionary<string, string> dictionary, string key)
        {
            if (dictionary.TryGetValue(key, out var propertyValue))
            {
                return string.IsNullOrWhiteSpace(propertyValue) ? null : propertyValue;
            }

            return null;
        }
    }
}
