/*
 * Checks whether any tracked Git document has an Id equal to documentId; deleted documents still
 * count because they stay in the tracked set.
 */
using System.Linq;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking.Git
{
    public static class GitChangeTrackerExtensionMethods
    {
        public static bool IsTracked<TKey>(this IGitChangeTracker gitChangeTracker, TKey documentId)
        {
            return gitChangeTracker
                   .GetTrackedDocuments()
                   .OfType<IId<TKey>>()
                   .Any(d => d.Id!.Equals(documentId));
        }
    }
}
