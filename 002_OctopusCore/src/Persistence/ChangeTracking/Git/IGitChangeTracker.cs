/*
 * Tracks documents keyed by document type and id. Documents can be tracked or replaced, fetched or
 * loaded through a caller's delegate, and marked as added or deleted. The tracked, changed,
 * deleted and added sets are then read back as untyped objects.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking.Git;

public interface IGitChangeTracker
{
    TDocument TrackOrReplace<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>;
    IReadOnlyList<TDocument> TrackOrReplace<TDocument, TKey>(IEnumerable<TDocument> documents) where TDocument : class, IId<TKey>;
    TDocument GetOrTrack<TDocument, TKey>(TKey id, Func<TKey, TDocument> getDocument) where TDocument : class, IId<TKey>;
    Task<TDocument> GetOrTrackAsync<TDocument, TKey>(TKey id, Func<TKey, CancellationToken, Task<TDocument>> getDocument, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
    /// <summary>
    /// NotNullWhen(true) means document is not null whenever the method returns true.
    /// </summary>
    bool TryGet<TDocument, TKey>(TKey id, [NotNullWhen(true)] out TDocument? document) where TDocument : class, IId<TKey>;
    void TrackDeletion<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>;
    void TrackAdded<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>;
    IReadOnlyCollection<object> GetTrackedDocuments();
    /// <summary>
    /// Each changed document comes back as a pair of its original and updated values, so the two
    /// can be compared.
    /// </summary>
    IReadOnlyCollection<(object OriginalValue, object UpdatedValue)> GetChangedDocuments();
    IReadOnlyCollection<object> GetDeletedDocuments();
    IReadOnlyCollection<object> GetAddedDocuments();
}
