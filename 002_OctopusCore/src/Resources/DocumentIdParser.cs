/*
 * Checks and splits document ids of the form '<DocumentType>-<Identity>' at their last dash.
 * TrySplit, IsValidDocumentId and AssertValidDocumentId all rely on the private overload, which
 * also returns where the dash sits.
 */
using System;

namespace Octopus.Core.Resources;

public static class DocumentIdParser
{
    public static bool TrySplit(string? documentId, out string? groupPrefix, out string? identitySuffix)
    {
        groupPrefix = null;
        identitySuffix = null;

        if (IsValidDocumentId(documentId, out var dashIndex))
        {
            groupPrefix = documentId!.Substring(0, dashIndex);
            identitySuffix = documentId.Substring(dashIndex + 1);
            return true;
        }

        return false;
    }

    public static bool IsValidDocumentId<TId>(TId documentId)
    {
        return IsValidDocumentId(documentId, out _);
    }

    public static void AssertValidDocumentId<TId>(TId documentId)
    {
        if (!IsValidDocumentId(documentId))
            throw new Exception($"'{documentId}' is not a valid document Id. It should have the format '<DocumentType>-<Identity>'. Example: 'Projects-101'.");
    }

    static bool IsValidDocumentId<TId>(TId? documentId, out int dashIndex)
    {
        if (documentId == null)
        {
            dashIndex = -1;
            return false;
        }
        // Any id type is checked through its ToString text. For 'Projects-101' the dash is at 8,
        // giving 'Projects' and '101'. For 'a-b-c' the last dash gives 'a-b' and 'c'.
        var str = documentId.ToString()!;
        dashIndex = str.LastIndexOf('-');
        // Rejects text with no dash, or a dash at either end, such as '-1' or 'Projects-'.
        if (dashIndex == -1 || dashIndex == 0 || dashIndex == str.Length - 1)
            return false;

        return true;
    }
}
