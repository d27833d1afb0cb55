/*
 * Carries the cancellation token for one database maintenance run. Disposing it removes that run's
 * entry from the shared token-source repository, and that removal disposes the registered source.
 */
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;

namespace Octopus.Core.Model.MaintenanceOperations.Cancellation
{
    public class DatabaseMaintenanceCancellationToken(
        IDatabaseMaintenanceCancellationTokenSourceRepository databaseMaintenanceCancellationTokenSourceRepository,
        DatabaseMaintenanceId databaseMaintenanceId,
        CancellationToken cancellationToken)
        : IDisposable
    {
        public CancellationToken CancellationToken { get; } = cancellationToken;

        public void Dispose()
        {
            databaseMaintenanceCancellationTokenSourceRepository.Remove(databaseMaintenanceId);
        }
    }
}
