/*
 * Stops a frozen snapshot from being used where the current document is expected: documents
 * without snapshot support pass straight through, and frozen ones raise an
 * InvalidOperationException that carries the document type and id.
 */
using System;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence
{
    public static class DocumentStoreExtensions
    {
        public static void GuardAgainstSnapshotModifications<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>
        {
            if (document is not IHaveSnapshots<TKey> haveSnapshots)
                return;

            // Only frozen snapshots fail; an unfrozen IHaveSnapshots document is accepted like any
            // other.
            if (haveSnapshots.IsFrozen)
                throw new InvalidOperationException("Snapshot was used instead of current document.")
                    .WithData("DocumentType", document.GetType())
                    .WithData("Id", document.Id.ToString());
        }
    }
}
