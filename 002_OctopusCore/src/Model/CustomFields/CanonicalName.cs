/*
 * Parses and builds two-part names made of a custom field name, the separator and a value name.
 * Instances parsed from formatted strings are cached, so parsing the same text again returns the
 * stored object.
 */
using System;
using System.Collections.Concurrent;

namespace Octopus.Core.Model.CustomFields
{
    public class CanonicalName
    {
        static readonly ConcurrentDictionary<string, CanonicalName> Mementos = new();
        public const char Separator = '/';

        CanonicalName(string customFieldName, string canonicalName)
        {
            CustomFieldName = customFieldName;
            Name = canonicalName;
        }

        public string CustomFieldName { get; private set; }

        public string Name { get; private set; }

        public string FormattedName => $"{CustomFieldName}{Separator}{Name}";

        public static CanonicalName FromFormattedName(string formattedName)
        {
            static CanonicalName CreateCannonicalName(string formattedName)
            {
                var parts = formattedName.Split(Separator);
                // Exactly one separator with text on both sides is required: "Region/EU" gives
                // "Region" and "EU", while "a/b/c" or "/EU" throw.
                if (parts.Length != 2 || String.IsNullOrEmpty(parts[0]) || String.IsNullOrEmpty(parts[1]))
                    throw new ArgumentException($"Canonical Tag Name expected in the format of `CustomFieldName{Separator}CustomFieldValueName`");

                return new CanonicalName(parts[0], parts[1]);
            }

            // Invalid text throws before anything is stored, so only valid names enter the cache,
            // and nothing here ever removes an entry.
            return Mementos.GetOrAdd(formattedName, CreateCannonicalName);
        }

        public static CanonicalName FromParts(
            CustomField customField,
            CustomFieldValue tag)
        {
            return FromParts(customField.Name, tag.Name);
        }

        public static CanonicalName FromParts(string customFieldName, string name)
        {
            return new CanonicalName(customFieldName, name);
        }
    }
}
