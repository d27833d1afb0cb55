/*
 * Creates the cancellation handle for one maintenance run. It links a new source to the caller's
 * token, registers the source under the run id, and wraps the source's token so that disposing the
 * wrapper unregisters it.
 */
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;

namespace Octopus.Core.Model.MaintenanceOperations.Cancellation
{
    public class DatabaseMaintenanceCancellationTokenFactory(IDatabaseMaintenanceCancellationTokenSourceRepository databaseMaintenanceCancellationTokenSourceRepository) : IDatabaseMaintenanceCancellationTokenFactory
    {
        public DatabaseMaintenanceCancellationToken Create(DatabaseMaintenanceId databaseMaintenanceId, CancellationToken parentCancellationToken)
        {
            // The linked source is cancelled when the parent token is cancelled, and it can also
            // be cancelled on its own through the repository's Cancel.
            var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(parentCancellationToken);
            // Throws DuplicateIdException if the id is already registered, before any wrapper is
            // built.
            databaseMaintenanceCancellationTokenSourceRepository.Add(databaseMaintenanceId, cancellationTokenSource);
            return new DatabaseMaintenanceCancellationToken(databaseMaintenanceCancellationTokenSourceRepository, databaseMaintenanceId, cancellationTokenSource.Token);
        }
    }
}
