/*
 * Turns an Entity Framework Core optimistic concurrency failure into a readable message that names
 * the first conflicting entry's type and its Id value.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;

namespace Octopus.Core.Persistence;

public static class DbUpdateConcurrencyExceptionExtensionMethods
{
    public static bool TryGetLegacyErrorMessage(
        this DbUpdateConcurrencyException dbUpdateConcurrencyException,
        [NotNullWhen(true)] out string? legacyErrorMessage)
    {
        var entry = dbUpdateConcurrencyException.Entries.FirstOrDefault();

        legacyErrorMessage = null;

        if (entry != null)
        {
            // A message is only produced for an entity with a property named exactly Id; with no
            // entries or no such property, the method returns false and the out value stays null.
            var idProperty = entry.Properties.Where(p => p.Metadata.Name == "Id").FirstOrDefault();

            if (idProperty != null)
            {
                var documentName = entry.Entity.GetType().Name;
                var idValue = idProperty.CurrentValue;

                legacyErrorMessage = $"Modification failed for '{documentName}' document with '{idValue}' Id because submitted data was out of date. Refresh the document and try again.";
            }
        }

        return !string.IsNullOrEmpty(legacyErrorMessage);
    }
}
