/*
 * Builds attachment keys from a document id, with an optional UTC timestamp suffix. The two
 * overloads that take a document reject a null document or an unset id, then pass the id string to
 * the string overload.
 */
using System;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace Octopus.Core.Model;

public static class AttachmentKeyGenerator
{
    public static string For(IDocument document, bool includeTimestamp)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        if (document.Id == null)
            throw new NotSupportedException(
                $"The Id property has not been set on this {document.GetType().Name}, so an attachment key cannot be calculated.");

        return For(document.Id, includeTimestamp);
    }

    public static string For<TKey>(IId<TKey> document, bool includeTimestamp)
        where TKey:CaseInsensitiveStringTinyType
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        // TKey is constrained to a class type, so default(TKey) is null and this rejects an unset
        // id.
        if (document.Id == default(TKey))
            throw new NotSupportedException(
                $"The Id property has not been set on this {document.GetType().Name}, so an attachment key cannot be calculated.");

        return For(document.Id.Value, includeTimestamp);
    }

    public static string For(string documentId, bool includeTimestamp)
    {
        if (!includeTimestamp) return documentId;

        // Appends a hyphen and the UTC time as year, month, day, hour (hh, a 12-hour field),
        // minutes, seconds and hundredths of a second.
        return $"{documentId}-{DateTime.UtcNow:yyyyMMddhhmmssff}";
    }
}
