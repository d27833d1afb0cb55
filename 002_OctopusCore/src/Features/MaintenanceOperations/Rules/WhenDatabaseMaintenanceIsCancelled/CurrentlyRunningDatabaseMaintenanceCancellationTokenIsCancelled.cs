/*
 * Handles a database-maintenance-cancelled event by using the local token-source repository to
 * cancel any token registered under the event's maintenance id. It pairs with the index-rebuild
 * processor, which creates such a token for the maintenance it is running.
 */
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using Octopus.Core.Model.MaintenanceOperations.Cancellation;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.MaintenanceOperations.Rules.WhenDatabaseMaintenanceIsCancelled;

public class CurrentlyRunningDatabaseMaintenanceCancellationTokenIsCancelled : IEventuallyHandleEventOnEveryNode<DatabaseMaintenanceCancelledEvent>
{
    readonly IDatabaseMaintenanceCancellationTokenSourceRepository databaseMaintenanceCancellationTokenSourceRepository;

    public CurrentlyRunningDatabaseMaintenanceCancellationTokenIsCancelled(IDatabaseMaintenanceCancellationTokenSourceRepository databaseMaintenanceCancellationTokenSourceRepository)
    {
        this.databaseMaintenanceCancellationTokenSourceRepository = databaseMaintenanceCancellationTokenSourceRepository;
    }

    public async Task Handle(DatabaseMaintenanceCancelledEvent e, CancellationToken cancellationToken)
    {
        // Awaiting a completed task only satisfies the async signature; the cancel below runs
        // synchronously.
        await Task.CompletedTask;
        // if another node has the cancellation token for this database maintenance operation will be cancelled
        databaseMaintenanceCancellationTokenSourceRepository.Cancel(e.DatabaseMaintenanceId);
    }
}
