/*
 * Keeps the cancellation token sources of active database maintenance runs, keyed by run id, so
 * that a run can be cancelled by id from elsewhere. Add registers a source and rejects duplicate
 * ids. Cancel signals a source, and Remove drops and disposes it. Dispose disposes every source
 * still held. The three per-id operations share one lock, so Cancel cannot act on a source while
 * Remove is disposing it.
 */
using System.Collections.Concurrent;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Model.MaintenanceOperations.Cancellation
{
    public class DatabaseMaintenanceCancellationTokenSourceRepository : IDatabaseMaintenanceCancellationTokenSourceRepository, IDisposable
    {
        private readonly object cancellationTokenSourcesLock = new();

        private readonly ConcurrentDictionary<DatabaseMaintenanceId, CancellationTokenSource>
            cancellationTokenSources = new();

        /// <summary>
        /// Disposes every remaining source and then empties the map, without taking the lock.
        /// </summary>
        public void Dispose()
        {
            foreach (var cts in cancellationTokenSources.Values)
            {
                cts.Dispose();
            }

            cancellationTokenSources.Clear();
        }

        public void Cancel(DatabaseMaintenanceId databaseMaintenanceId)
        {
            lock (cancellationTokenSourcesLock)
            {
                // Ids that are unknown or already removed are ignored.
                if (!cancellationTokenSources.TryGetValue(databaseMaintenanceId, out var cancellationTokenSource))
                {
                    return;
                }

                cancellationTokenSource.Cancel();
            }
        }

        public void Add(DatabaseMaintenanceId databaseMaintenanceId, CancellationTokenSource cancellationTokenSource)
        {
            lock (cancellationTokenSourcesLock)
            {
                if (!cancellationTokenSources.TryAdd(databaseMaintenanceId, cancellationTokenSource))
                {
                    // The existing registration stays in place and the new source is not stored.
                    throw new DuplicateIdException($"Database Maintenance {databaseMaintenanceId} already registered");
                }
            }
        }

        public void Remove(DatabaseMaintenanceId databaseMaintenanceId)
        {
            lock (cancellationTokenSourcesLock)
            {
                if (!cancellationTokenSources.TryRemove(databaseMaintenanceId, out var cancellationTokenSource))
                {
                    return;
                }

                // Once a source is added, the repository owns it, so removal also disposes it.
                cancellationTokenSource.Dispose();
            }
        }
    }
}
