/*
 * Adds a lookup that requires the entry to exist and be Modified. GetEntry throws
 * InvalidOperationException when the document is untracked, and this method throws when the state
 * differs.
 */
using System;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking
{
    public static class ChangesProviderExtensionMethods
    {
        public static ChangeEntry<TDocument> GetModifiedEntry<TDocument, TKey>(this IChangesProvider changesProvider, TKey entityId) where TDocument : class, IId<TKey>
        {
            var entry = changesProvider.GetEntry<TDocument, TKey>(entityId);
            if (entry.State != ChangeEntryState.Modified)
            {
                throw new InvalidOperationException($"Could not find ChangeEntry with Modified state for entity with Id {entityId}");
            }

            return entry;
        }
    }
}
