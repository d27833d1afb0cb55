/*
 * Merges incoming property values with stored ones into a map from name to PropertyValue, keeping
 * stored sensitive values unless a new value replaces them. One overload takes a map of plain
 * strings and a map of sensitive strings. The other reads an object's read/write properties by
 * reflection and treats properties of type SensitiveValue as the sensitive ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Client.Model;
using Octopus.Core.Model;
using Octopus.Variables;

namespace CalvaDor.Web.Api.Rules
{
    static class PropertyValueMapping
    {
        public static IEnumerable<KeyValuePair<string, PropertyValue>> WriteProperties(IEnumerable<KeyValuePair<string, string>> properties, IDictionary<string, string> sensitiveProperties, PropertiesDictionary existing = null)
        {
            // Null sensitive values are skipped, so a stored sensitive value with that name
            // survives the merge below.
            var updated = sensitiveProperties.Where(p => p.Value != null).ToDictionary(s => s.Key, s => new PropertyValue(s.Value, isSensitive: true));

            if (existing != null)
            {
                foreach (var e in existing.Where(e => e.Value.IsSensitive))
                {
                    if (!updated.ContainsKey(e.Key))
                    {
                        updated.Add(e.Key, e.Value);
                    }
                }
            }

            foreach (var p in properties)
            {
                // A plain value replaces the entry unless its key is also in the sensitive map and
                // the value is blank, so a blank field under a sensitive key leaves the sensitive
                // entry in place.
                if (!sensitiveProperties.ContainsKey(p.Key) || !string.IsNullOrWhiteSpace(p.Value))
                {
                    updated[p.Key] = new PropertyValue(p.Value, isSensitive: false);
                }
            }

            return updated;
        }

        public static IEnumerable<KeyValuePair<string, PropertyValue>> WriteProperties(object properties, PropertiesDictionary existing = null)
        {
            // A SensitiveValue with HasValue false and an empty NewValue becomes a null,
            // non-sensitive entry, which stops the stored sensitive value from being copied below.
            // One with HasValue true but an empty NewValue is dropped, so the stored value
            // survives.
            var updated = properties.GetType().GetProperties()
                .Where(pi => pi.CanRead && pi.CanWrite && pi.PropertyType == typeof(SensitiveValue))
                .Select(pi => new KeyValuePair<string, SensitiveValue>(pi.Name, (SensitiveValue) pi.GetValue(properties, null)))
                .Where(p => !p.Value.HasValue || !string.IsNullOrEmpty(p.Value.NewValue))
                .ToDictionary(s => s.Key, s => string.IsNullOrEmpty(s.Value.NewValue) ? new PropertyValue(null, isSensitive: false) : new PropertyValue(s.Value.NewValue, isSensitive: true));

            if (existing != null)
            {
                foreach (var e in existing.Where(e => e.Value.IsSensitive))
                {
                    if (!updated.ContainsKey(e.Key))
                    {
                        updated.Add(e.Key, e.Value);
                    }
                }
            }

            // The remaining read/write properties are converted to strings and overwrite any entry
            // with the same name.
            foreach (var p in properties.GetType().GetProperties().Where(pi => pi.CanRead && pi.CanWrite && pi.PropertyType != typeof(SensitiveValue))
                .Select(pi => new KeyValuePair<string, PropertyValue>(pi.Name, new PropertyValue((string) Shared.Util.AmazingConverter.Convert(pi.GetValue(properties, null), typeof(string)), false))))
            {
                updated[p.Key] = p.Value;
            }

            return updated;
        }
    }
}
