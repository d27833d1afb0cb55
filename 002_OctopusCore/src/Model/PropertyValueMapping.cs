/*
 * Converts property values between the stored model form and the resource form. Sensitive values
 * are kept out of resources, and stored secrets are preserved when an update carries no new
 * secret. WriteProperties merges a whole property set, ToModel handles one value, and ToResource
 * masks a sensitive value down to a has-value flag.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Variables;

namespace Octopus.Core.Model
{
    public static class PropertyValueMapping
    {
        // Given a representation of the desired end-state, using the incoming value for sensitive variables that have a new value, and the existing value for sensitive variables that don;t.
        public static IEnumerable<KeyValuePair<string, PropertyValue>> WriteProperties(IEnumerable<KeyValuePair<string, PropertyValueResource>> properties, PropertiesDictionary existing = null)
        {
            // Drops entries with blank keys or null values, non-sensitive entries with empty text,
            // and sensitive entries that lack a SensitiveValue.
            var resource = properties.Where(p => !string.IsNullOrWhiteSpace(p.Key) && p.Value != null && ((!p.Value.IsSensitive && !string.IsNullOrEmpty(p.Value.Value)) || (p.Value.IsSensitive && p.Value.SensitiveValue != null))).ToList();

            // ToDictionary throws if two incoming entries with the same key both carry new
            // sensitive values.
            var newSensitiveValues = resource.Where(p => p.Value.IsSensitive && p.Value.SensitiveValue.NewValue != null).ToDictionary(s => s.Key, s => new PropertyValue(s.Value.SensitiveValue.NewValue, true));
            if (existing != null)
            {
                foreach (var e in existing.Where(e => e.Value.IsSensitive))
                {
                    // A sensitive entry that reports a value but sends no new one keeps the stored
                    // value; if nothing is stored, the entry is dropped. For example, existing
                    // C=old plus incoming C with HasValue and no NewValue gives C=old. Stored keys
                    // absent from the incoming set are not carried over.
                    if (resource.Any(p => p.Key == e.Key && p.Value.IsSensitive && p.Value.SensitiveValue.HasValue) && !newSensitiveValues.ContainsKey(e.Key))
                    {
                        newSensitiveValues[e.Key] = e.Value;
                    }
                }
            }

            foreach (var property in resource.Where(p => !p.Value.IsSensitive))
            {
                // A sensitive entry already added for a key wins over a plain one, and among
                // duplicate plain entries the first one wins.
                if (!newSensitiveValues.ContainsKey(property.Key))
                {
                    newSensitiveValues[property.Key] = new PropertyValue(property.Value.Value, false);
                }
            }

            return newSensitiveValues;
        }

        public static PropertyValue? ToModel(PropertyValue? original, PropertyValueResource? newValue)
        {
            if (newValue == null)
                return null;

            if (newValue.IsSensitive)
            {
                // An empty new value means the secret is unchanged, so the original is returned as
                // it is, even if it is null.
                if (string.IsNullOrEmpty(newValue.SensitiveValue.NewValue))
                    return original;

                return new PropertyValue(newValue.SensitiveValue.NewValue, true);
            }

            return new PropertyValue(newValue.IsSensitive ? newValue.SensitiveValue.NewValue : newValue.Value, newValue.IsSensitive);
        }

        [return: NotNullIfNotNull(nameof(model))]
        public static PropertyValueResource? ToResource(PropertyValue? model)
        {
            if (model == null)
                return null;

            if (model.IsSensitive)
            {
                // Only whether a value exists is exposed, and an empty string still counts as
                // having a value.
                return new PropertyValueResource(new SensitiveValue { HasValue = model.Value != null });
            }

            return new PropertyValueResource(model.Value);
        }
    }
}
