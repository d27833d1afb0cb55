/*
 * Reads change entries: all of them, one by document type and id, or the one for a given object.
 * It also answers whether a document has been deleted.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking;

public interface IChangesProvider
{
    IReadOnlyCollection<ChangeEntry> GetEntries();
    ChangeEntry<TDocument> GetEntry<TDocument, TKey>(TKey documentId) where TDocument : class, IId<TKey>;
    /// <summary>
    /// The Try methods follow the Try pattern, and NotNullWhen(true) ensures a non-null entry when
    /// they return true.
    /// </summary>
    bool TryGetEntry<TDocument, TKey>(TKey documentId, [NotNullWhen(true)] out ChangeEntry<TDocument>? entry) where TDocument : class, IId<TKey>;
    ChangeEntry GetEntryFor(object document);
    bool TryGetEntryFor(object document, [NotNullWhen(true)] out ChangeEntry? entry);
    bool HasBeenDeleted(object document);
}
