/*
 * Builds one list of change entries by merging the documents held by the Git change tracker with
 * the entries from the Entity Framework change tracker of a cached DbContext. Every public lookup
 * goes through GetEntries, which rebuilds both lists on each call, so results reflect tracker
 * state at call time rather than a stored copy. Git entries get their state from the tracker's
 * deleted, changed and added sets, and EF entries get theirs from EntityState. Each entry carries
 * a delegate that produces the original value only when it is asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Persistence.ChangeTracking.Git;
using Octopus.Core.Persistence.Database;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking;

public class ChangesProvider : IChangesProvider
{
    private readonly IGitChangeTracker gitChangeTracker;
    private readonly ICachedOctopusDbContextProvider cachedOctopusDbContextProvider;

    public ChangesProvider(IGitChangeTracker gitChangeTracker,
        ICachedOctopusDbContextProvider cachedOctopusDbContextProvider)
    {
        this.gitChangeTracker = gitChangeTracker;
        this.cachedOctopusDbContextProvider = cachedOctopusDbContextProvider;
    }

    public IReadOnlyCollection<ChangeEntry> GetEntries()
    {
        var gitEntries = GetGitEntries();
        var efEntries = GetEntityFrameworkEntries();

        // Git entries come first, then EF entries. The lookups below use SingleOrDefault, which
        // throws InvalidOperationException if more than one entry in this combined list matches.
        return gitEntries
            .Concat(efEntries)
            .ToArray();
    }

    public ChangeEntry<TDocument> GetEntry<TDocument, TKey>(TKey documentId) where TDocument : class, IId<TKey>
    {
        if (!TryGetEntry<TDocument, TKey>(documentId, out var entry))
            throw new InvalidOperationException($"'{documentId}' is not tracked. Cannot get change entry.");

        return entry;
    }

    public bool TryGetEntry<TDocument, TKey>(TKey documentId, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ChangeEntry<TDocument>? entry) where TDocument : class, IId<TKey>
    {
        // Matches by runtime type and by Id.Equals rather than by reference, so a copy with the
        // same id finds the tracked entry.
        var entityEntry = GetEntries().Where(entry => entry.CurrentValue is TDocument doc && documentId!.Equals(doc.Id)).SingleOrDefault();

        if (entityEntry == null)
        {
            entry = null;
            return false;
        }

        var currentValue = (TDocument)entityEntry.CurrentValue;
        var state = entityEntry.State;

        entry = new ChangeEntry<TDocument>(currentValue,
                                           state,
                                           o => (TDocument)entityEntry.GetOriginalValue());
        return true;
    }

    public ChangeEntry GetEntryFor(object document)
    {
        if (!TryGetEntryFor(document, out var entry))
            throw new InvalidOperationException($"The provided '{document.GetType()}' is not tracked. Cannot get change entry.");

        return entry;
    }

    public bool TryGetEntryFor(object document, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ChangeEntry? entry)
    {
        // == on two object-typed values compares references, so only the exact tracked instance
        // matches; an equal copy is not found.
        entry = GetEntries().Where(a => a.CurrentValue == document).SingleOrDefault();
        return entry != null;
    }

    public bool HasBeenDeleted(object document)
    {
        // Contains uses the documents' default equality, so unless the type overrides Equals this
        // is a reference check against the tracked instance.
        if (gitChangeTracker.GetDeletedDocuments()
                              .OfType<IId<object>>()
                              .Contains(document))
            return true;

        return GetEntityFrameworkEntries()
               .Any(entry => entry.CurrentValue == document
                             && entry.State == ChangeEntryState.Deleted);
    }

    public IReadOnlyCollection<ChangeEntry> GetGitEntries()
    {
        // The three sets are fetched once and reused for every tracked document instead of being
        // queried per document.
        var deletedDocuments = gitChangeTracker.GetDeletedDocuments();
        var addedDocuments = gitChangeTracker.GetAddedDocuments();
        var changedDocuments = gitChangeTracker.GetChangedDocuments();

        return gitChangeTracker.GetTrackedDocuments()
                               .OfType<IId<object>>()
                               .Select(d => MapGitDocumentToChangeEntry(d, changedDocuments, deletedDocuments, addedDocuments))
                               .ToArray();
    }

    private static ChangeEntry MapGitDocumentToChangeEntry<TDocument>(TDocument document, IEnumerable<(object, object)> changedDocuments, IEnumerable<object> deletedDocuments, IEnumerable<object> addedDocuments) where TDocument : class, IId<object>
    {
        var mutation = GetDocumentMutation(document.Id, changedDocuments);
        var originalValue = mutation?.Item1;

        // State precedence is Deleted, then Modified, then Added, then Unchanged. For example, a
        // document marked as added and edited after its snapshot was taken reports Modified.
        var state = deletedDocuments.Contains(document)
            ? ChangeEntryState.Deleted
            : mutation != null
                ? ChangeEntryState.Modified
                : addedDocuments.Contains(document)
                    ? ChangeEntryState.Added
                    : ChangeEntryState.Unchanged;

        // Without a mutation the document matches its snapshot, so the current instance doubles as
        // the original value.
        return new ChangeEntry(document,
                               state,
                               _ => mutation != null
                                   ? originalValue ?? throw new InvalidOperationException("Cannot get original value for document")
                                   : document);
    }

    private static (object OriginalValue, object UpdatedValue)? GetDocumentMutation<TKey>(TKey documentId, IEnumerable<(object, object)> changedDocuments)
    {
        // A pair matches when either the snapshot's Id or the live document's Id equals
        // documentId; SingleOrDefault throws if several pairs match.
        var mutation = changedDocuments.SingleOrDefault(d =>
                                                            d.Item1 is IId<TKey> originalDocument && d.Item2 is IId<TKey> updatedDocument &&
                                                            (originalDocument.Id!.Equals(documentId) ||
                                                             updatedDocument.Id!.Equals(documentId)));

        // With no match, SingleOrDefault returns the default value tuple, (null, null), which this
        // check turns into a null result.
        if (mutation.Item1 == null || mutation.Item2 == null)
            return null;

        return mutation;
    }

    private ChangeEntry[] GetEntityFrameworkEntries()
    {
        // Without a cached DbContext there is nothing for EF to report, so an empty array is
        // returned instead of throwing.
        var changeTracker = cachedOctopusDbContextProvider.CachedDbContext?.ChangeTracker;
        if (changeTracker == null)
            return Array.Empty<ChangeEntry>();

        return changeTracker.Entries<IId<object>>()
                            .Where(e => e.State != EntityState.Detached)
                            .Select(e =>
                                    {
                                        var currentValue = e.Entity;
                                        var state = MapEntityStateToChangeEntryState(e.State);
                                        // The change tracker is captured, so the original object
                                        // is computed only when the delegate runs, against tracker
                                        // state at that later time.
                                        return new ChangeEntry(currentValue, state, _ => changeTracker.GetOriginalUnmodifiedObject(currentValue));
                                    })
                            .ToArray();
    }

    /// <summary>
    /// Maps EF states one to one; Detached and any unknown value throw rather than falling back to
    /// a default state.
    /// </summary>
    private static ChangeEntryState MapEntityStateToChangeEntryState(EntityState entityState)
    {
        return entityState switch
        {
            EntityState.Unchanged => ChangeEntryState.Unchanged,
            EntityState.Deleted => ChangeEntryState.Deleted,
            EntityState.Modified => ChangeEntryState.Modified,
            EntityState.Added => ChangeEntryState.Added,
            EntityState.Detached => throw new InvalidOperationException("Cannot convert detached entity to ChangeEntry"),
            _ => throw new ArgumentOutOfRangeException(nameof(entityState), entityState, null)
        };
    }
}
