using Octopus.Core.Resources;

namespace Octopus.Core.Auditing;

/// <summary>
/// Reads one group of related document ids, the group being the id's prefix before the dash
/// (e.g. "Releases" for "Releases-1").
/// </summary>
public static class RelatedDocumentIdsExtensionMethods
{
    /// <summary>
    /// The single id of the group, or null when the group holds no id or more than one.
    /// </summary>
    public static string? GetSingleGroupEntry(this IEnumerable<string> relatedDocumentIds, string group)
    {
        var entries = relatedDocumentIds
            .Where(id => DocumentIdParser.TrySplit(id, out var groupPrefix, out _) && groupPrefix == group)
            .Take(2)
            .ToList();
        return entries.Count == 1 ? entries[0] : null;
    }
}
