/*
 * Translates property values between API resources and stored models so that sensitive values are
 * write-only. ToResource sends a sensitive value out as only a HasValue flag. WriteProperties then
 * treats an incoming sensitive entry that has HasValue but no NewValue as a request to keep the
 * value already stored in existing.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Variables;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web
{
    static class PropertyValueMapping
    {
        public static IEnumerable<KeyValuePair<string, PropertyValue>> WriteProperties(IEnumerable<KeyValuePair<string, PropertyValueResource>> properties, PropertiesDictionary existing = null)
        {
            // Drops entries with blank keys or null values, non-sensitive entries with empty
            // values, and sensitive entries lacking a SensitiveValue object; any dropped key is
            // absent from the result.
            var subset = properties
                .Where(p => !string.IsNullOrWhiteSpace(p.Key) && p.Value != null && ((!p.Value.IsSensitive && !string.IsNullOrEmpty(p.Value.Value)) || (p.Value.IsSensitive && p.Value.SensitiveValue != null)))
                .ToList();

            // Sensitive entries that carry a new value are written first. ToDictionary throws if
            // two such entries share a key.
            var dictionary = subset
                .Where(p => p.Value.IsSensitive && p.Value.SensitiveValue.NewValue != null)
                .ToDictionary(s => s.Key, s => new PropertyValue(s.Value.SensitiveValue.NewValue, true));

            if (existing != null)
            {
                // If a sensitive value wasn't replaced, restore it
                foreach (var e in existing.Where(e => e.Value.IsSensitive))
                {
                    // If the incoming value exists, but it was not provided as a new value, keep the old value
                    if (subset.Any(p => p.Key == e.Key && p.Value.IsSensitive && p.Value.SensitiveValue.HasValue) && !dictionary.ContainsKey(e.Key))
                    {
                        dictionary[e.Key] = e.Value;
                    }
                }
            }

            // Write the values
            foreach (var p in subset.Where(p => !p.Value.IsSensitive))
            {
                // A non-sensitive entry never overwrites a key already filled by a sensitive one.
                if (!dictionary.ContainsKey(p.Key))
                {
                    dictionary[p.Key] = new PropertyValue(p.Value.Value, false);
                }
            }

            return dictionary;
        }

        public static PropertyValue ToModel(PropertyValue original, PropertyValueResource newValue)
        {
            if (newValue == null)
                return null;

            if (newValue.IsSensitive)
            {
                // A null or empty new secret keeps the original value, which may itself be null.
                if (string.IsNullOrEmpty(newValue.SensitiveValue.NewValue))
                    return original;

                return new PropertyValue(newValue.SensitiveValue.NewValue, true);
            }

            return new PropertyValue(newValue.IsSensitive ? newValue.SensitiveValue.NewValue : newValue.Value, newValue.IsSensitive);
        }

        public static PropertyValueResource ToResource(PropertyValue model)
        {
            if (model == null)
                return null;

            // The secret itself is never copied out, only whether one is stored.
            if (model.IsSensitive)
                return new PropertyValueResource(new CalvaDor.MessageContracts.SensitiveValue { HasValue = model.Value != null });

            return new PropertyValueResource(model.Value);
        }
    }
}
