/*
 * Translates between custom field value canonical names and canonical ids using an in-memory index
 * of every custom field value in the store. The store is queried with all permissions the first
 * time either lookup needs data, and only once per mapper instance. Both dictionaries are built
 * lazily from that one shared list. Lookups ignore case. Name to id throws a ValidationException
 * for a malformed name and a DomainException when nothing matches, while id to name returns null
 * when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields.Mapping
{
    public class CanonicalCustomFieldValueNameMapper : ICanonicalCustomFieldValueNameMapper
    {
        private readonly Lazy<Dictionary<string, CustomFieldValue>> customFieldValuesById;
        private readonly Lazy<Dictionary<string, CustomFieldValue>> customFieldValuesByCanonicalName;

        public CanonicalCustomFieldValueNameMapper(IReadOnlyDocumentStore<CustomField, CustomFieldId> customFields)
        {
            // Every custom field is loaded and its values flattened into one list, so the index
            // covers all fields regardless of space.
            var lazyCustomFieldValues = new Lazy<IReadOnlyList<CustomFieldValue>>(() =>
                customFields.AsUserWithAllPermissions()
                    .Query()
                    .ToList()
                    .SelectMany(customField => customField.Values)
                    .ToList()
            );

            // GroupBy runs before ToDictionary so that ids differing only in case keep the first
            // value in store order; ToDictionary alone would throw on such a duplicate key.
            customFieldValuesById = new Lazy<Dictionary<string, CustomFieldValue>>(() =>
                lazyCustomFieldValues.Value.GroupBy(t => t.CanonicalId.Value, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(k => k.Key, g => g.First(), StringComparer.OrdinalIgnoreCase));

            // Names are grouped in the same way, so two values whose canonical names differ only
            // in case resolve to whichever came first.
            customFieldValuesByCanonicalName = new Lazy<Dictionary<string, CustomFieldValue>>(() =>
                    lazyCustomFieldValues.Value.GroupBy(t => t.CanonicalName, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(k => k.Key, g => g.First(), StringComparer.OrdinalIgnoreCase));
        }


        public string? GetCustomFieldValueIdFromCanonicalCustomFieldValueName(string canonicalCustomFieldValueName)
        {
            // Any ArgumentException raised in this block, such as one from converting the name,
            // becomes a validation failure on the canonicalCustomFieldValueName field.
            try
            {
                var canonicalName = canonicalCustomFieldValueName.ToCustomFieldValueCanonicalName();
                if (customFieldValuesByCanonicalName.Value.TryGetValue(canonicalName.Value,
                        out var customFieldValue))
                    return customFieldValue.CanonicalId.Value;
            }
            catch (ArgumentException e)
            {
                throw new ValidationException(
                    new ValidationResult(new[]
                        { new ValidationFailure("canonicalCustomFieldValueName", e.Message) }));
            }

            // Reached only when the name converted without error but has no entry in the index.
            throw new DomainException("Unable to find matching customFieldValue from canonical customFieldValue name `" + canonicalCustomFieldValueName + "`");
        }

        public string? GetCanonicalCustomFieldValueNameFromCustomFieldValueId(string? canonicalCustomFieldValueId)
        {
            // This conversion is not wrapped in a try block, so any exception it raises reaches
            // the caller unchanged.
            var id = canonicalCustomFieldValueId.ToCustomFieldValueCanonicalId();
            if (customFieldValuesById.Value.TryGetValue(id.Value, out var customFieldValue))
            {
                return customFieldValue.CanonicalName;
            }

            // A missing id gives null rather than an exception, unlike the name lookup above.
            return null;
        }
    }
}
