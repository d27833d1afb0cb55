/*
 * Checks that every custom field a channel defines has a non-blank value, matching names
 * case-insensitively, and throws one DomainException that lists all missing names alphabetically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Projects.Releases;

public static class ReleaseMustHaveRequiredCustomFieldsRule
{
    public static void Validate(
        Dictionary<string, string> customFields,
        Channel channel)
    {
        var defined = channel.CustomFieldDefinitions;
        // A channel with null or empty definitions accepts any input, including null customFields.
        if (defined == null || defined.Count == 0)
            return; // No definitions → nothing to enforce.

        // Definition names that differ only in case collapse into a single required entry.
        var requiredFields = new HashSet<string>(
            channel.CustomFieldDefinitions.Select(d => d.FieldName),
            StringComparer.OrdinalIgnoreCase);

        // Normalize to a case-insensitive dictionary
        var supplied = new Dictionary<string, string>(
            customFields ?? new(),
            StringComparer.OrdinalIgnoreCase);

        // For example, definitions Ticket and Owner with supplied {ticket: "X1", OWNER: " "} give
        // missing [Owner], because a whitespace value counts as absent.
        var missing = requiredFields
            .Where(fieldName => !supplied.TryGetValue(fieldName, out var value) || string.IsNullOrWhiteSpace(value))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (missing.Count > 0)
            throw new DomainException(
                "The following required custom fields were not supplied: " + string.Join(", ", missing));
    }
}
