/*
 * Tracks Git-backed documents keyed by the composite key from IEntityCompositeIdProvider. The
 * first instance tracked for a key becomes the live instance, and a clone of it is kept as a
 * snapshot; later changes are found by comparing the snapshot's JSON with the live instance's
 * JSON. Deletions and additions are recorded as key markers in separate dictionaries and are
 * reported only for keys that are also tracked. One lock guards all four dictionaries, and
 * documents whose id is not an IGitId are refused so that EF entities stay with the DbContext.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Git;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking.Git
{
    internal class GitChangeTracker : IGitChangeTracker
    {
        private readonly GitChangeTrackerSerializer serializer;
        private readonly IEntityCompositeIdProvider compositeIdProvider;
        /// <summary>
        /// Live document instances by composite key. Callers receive these same instances, so their
        /// edits are what change detection sees.
        /// </summary>
        private readonly Dictionary<string, object> trackedEntities = new();
        /// <summary>
        /// Clones taken when a key is first tracked. Its keys match trackedEntities because both
        /// are written together in TrackOrReplaceInternal.
        /// </summary>
        private readonly Dictionary<string, object> changeDetectionSnapshots = new();
        /// <summary>
        /// Deleted keys; entries are never removed, so a deleted key cannot be tracked again.
        /// </summary>
        private readonly Dictionary<string, object> deletedEntities = new();
        private readonly Dictionary<string, object> addedEntities = new();
        private readonly object locker = new();
        private readonly ICloner cloner;

        public GitChangeTracker(GitChangeTrackerSerializer serializer, ICloner cloner, IEntityCompositeIdProvider compositeIdProvider)
        {
            this.serializer = serializer;
            this.cloner = cloner;
            this.compositeIdProvider = compositeIdProvider;
        }

        public TDocument GetOrTrack<TDocument, TKey>(TKey id, Func<TKey, TDocument> getDocument) where TDocument : class, IId<TKey>
        {
            var key = CacheKey<TDocument, TKey>(id);
            lock (locker)
            {
                // For a deleted key, control falls through to the loader, and TrackOrReplace then
                // throws because the key is deleted.
                if (trackedEntities.TryGetValue(key, out var entity) && !IsDeleted(key))
                    return (TDocument)entity;
            }

            // The loader runs outside the lock, so two callers can load the same id at once.
            // TrackOrReplace keeps whichever instance was tracked first and returns it to both.
            var document = getDocument(id);
            return TrackOrReplace<TDocument, TKey>(document);
        }

        public async Task<TDocument> GetOrTrackAsync<TDocument, TKey>(TKey id, Func<TKey, CancellationToken, Task<TDocument>> getDocument, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        {
            var key = CacheKey<TDocument, TKey>(id);
            lock (locker)
            {
                if (trackedEntities.TryGetValue(key, out var entity) && !IsDeleted(key))
                    return (TDocument)entity;
            }

            var document = await getDocument(id, cancellationToken);
            return TrackOrReplace<TDocument, TKey>(document);
        }

        public bool TryGet<TDocument, TKey>(TKey id, [NotNullWhen(true)] out TDocument? document) where TDocument : class, IId<TKey>
        {
            var key = CacheKey<TDocument, TKey>(id);

            lock (locker)
            {
                if (trackedEntities.TryGetValue(key, out var entity))
                {
                    // Unlike GetOrTrack, which falls through for deleted keys, this method throws.
                    if (IsDeleted(key))
                        throw new InvalidOperationException("Cannot get an entity that has already been deleted");

                    document = (TDocument)entity;
                    return true;
                }
            }

            document = default;
            return false;
        }

        public TDocument TrackOrReplace<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>
        {
            return TrackOrReplace<TDocument, TKey>(new[] { document }).Single();
        }

        public IReadOnlyList<TDocument> TrackOrReplace<TDocument, TKey>(IEnumerable<TDocument> documents) where TDocument : class, IId<TKey>
        {
            lock (locker)
            {
                // ToArray runs inside the lock, which forces the lazy Select so every document is
                // tracked while the lock is held. Documents before a rejected one stay tracked.
                return documents.Select(d =>
                 {
                     if (d.Id is IGitId)
                         return TrackOrReplaceInternal<TDocument, TKey>(d);

                     throw new InvalidOperationException("Cannot track an EF entity directly. Use the DbContext to track entities");
                 })
                                .ToArray();
            }
        }

        private TDocument TrackOrReplaceInternal<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>
        {
            var compositeId = CacheKey<TDocument, TKey>(document.Id);

            if (deletedEntities.ContainsKey(compositeId))
                throw new InvalidOperationException("Cannot add an entity that has already been deleted");

            // Nothing is replaced here: an already tracked instance is returned and the argument
            // is ignored.
            if (trackedEntities.TryGetValue(compositeId, out var entity))
            {
                return (TDocument)entity;
            }

            // The snapshot is taken before the document is stored. TakeSnapshot uses Add, which
            // throws on a duplicate key, but the check above ensures the key is new.
            TakeSnapshot(compositeId, document);
            trackedEntities[compositeId] = document;
            return document;
        }

        public void TrackDeletion<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>
        {
            // The id type check runs before locking; only the marker write needs the lock.
            if (document.Id is IGitId)
                TrackDeletionInternal<TDocument, TKey>(document);
            else
                throw new InvalidOperationException("Cannot track an EF entity directly. Use the DbContext to track entities");
        }

        private void TrackDeletionInternal<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>
        {
            lock (locker)
            {
                var compositeId = CacheKey<TDocument, TKey>(document.Id);
                // The document does not need to be tracked, but an untracked key never shows up in
                // GetDeletedDocuments.
                deletedEntities[compositeId] = document!;
            }
        }

        public void TrackAdded<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>
        {
            if (document.Id is IGitId)
                TrackAddedInternal<TDocument, TKey>(document);
            else
                throw new InvalidOperationException("Cannot track an EF entity directly. Use the DbContext to track entities");
        }

        private void TrackAddedInternal<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>
        {
            lock (locker)
            {
                var compositeId = CacheKey<TDocument, TKey>(document.Id);
                // The added marker is written before tracking, and TrackOrReplace then takes the
                // lock again on its own.
                addedEntities[compositeId] = document!;
            }

            TrackOrReplace<TDocument, TKey>(document);
        }

        private void TakeSnapshot<TDocument>(string key, TDocument document)
        {
            changeDetectionSnapshots.Add(key, cloner.Clone(document)!);
        }

        private object GetSnapshot(string key)
        {
            return changeDetectionSnapshots[key];
        }

        public IReadOnlyCollection<object> GetTrackedDocuments()
        {
            lock (locker)
            {
                return trackedEntities.Values.ToArray();
            }
        }

        public IReadOnlyCollection<(object OriginalValue, object UpdatedValue)> GetChangedDocuments()
        {
            lock (locker)
            {
                // Deleted documents are left out, so a document that was both edited and deleted
                // is reported only as deleted.
                return trackedEntities.Where(kvp =>
                    {
                        var (key, document) = kvp;
                        if (IsDeleted(key))
                            return false;

                        if (!HasChanged(key, document))
                            return false;

                        return true;
                    })
                    .Select(kvp => (GetSnapshot(kvp.Key), kvp.Value))
                    .ToArray();
            }
        }

        public IReadOnlyCollection<object> GetDeletedDocuments()
        {
            lock (locker)
            {
                return trackedEntities.Where(kvp => IsDeleted(kvp.Key))
                                      .Select(kvp => kvp.Value)
                                      .ToArray();
            }
        }

        public IReadOnlyCollection<object> GetAddedDocuments()
        {
            lock (locker)
            {
                return trackedEntities.Where(kvp => IsAdded(kvp.Key))
                                      .Select(kvp => kvp.Value)
                                      .ToArray();
            }
        }

        private bool IsDeleted(string key)
        {
            return deletedEntities.ContainsKey(key);
        }

        private bool IsAdded(string key)
        {
            return addedEntities.ContainsKey(key);
        }

        private bool HasChanged(string key, object document)
        {
            var snapshot = GetSnapshot(key);

            // Both sides go through the same serializer and are compared as strings, so a change
            // counts only if it shows up in the JSON output.
            var snapshotJson = serializer.ToJson(snapshot);
            var newJson = serializer.ToJson(document);

            return snapshotJson != newJson;
        }

        private string CacheKey<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>
        {
            // Keys depend on TDocument as well as on the id, so the same id tracked under
            // different document types gets separate entries, except for ServerTask subtypes.
            return compositeIdProvider.Get<TDocument, TKey>(id);
        }
    }
}
