/*
 * Cancels one stored database maintenance record when index maintenance is enabled. The handler
 * takes a cluster-wide mutex, loads the record by the command's id, marks it cancelled at the
 * clock's current instant and writes it back. The mutex handle goes into the injected disposable
 * collection rather than a local using, so it stays held after this method returns, until that
 * collection is disposed.
 */
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.MaintenanceOperations;
using Octopus.Core.Persistence;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using NodaTime;
using Serilog;

namespace Octopus.Core.Features.MaintenanceOperations;

public class CancelDatabaseMaintenanceCommandHandler : IHandleCommand<CancelDatabaseMaintenanceCommand, CancelDatabaseMaintenanceResponse>
{
    readonly IDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId> databaseMaintenanceStore;
    readonly INonThrottledClusterWideMutex clusterWideMutex;
    readonly IClock clock;
    readonly ILogger logger;
    readonly DisposableCollection disposableCollection;
    readonly IIndexMaintenanceConfiguration indexMaintenanceConfiguration;

    public CancelDatabaseMaintenanceCommandHandler(IDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId> databaseMaintenanceStore,
                                                   INonThrottledClusterWideMutex clusterWideMutex,
                                                   IClock clock,
                                                   ILogger logger,
                                                   DisposableCollection disposableCollection,
                                                   IIndexMaintenanceConfiguration indexMaintenanceConfiguration)
    {
        this.databaseMaintenanceStore = databaseMaintenanceStore;
        this.clusterWideMutex = clusterWideMutex;
        this.clock = clock;
        this.logger = logger;
        this.disposableCollection = disposableCollection;
        this.indexMaintenanceConfiguration = indexMaintenanceConfiguration;
    }

    public async Task<CancelDatabaseMaintenanceResponse> Handle(CancelDatabaseMaintenanceCommand command, CancellationToken cancellationToken)
    {
        // This check runs before the mutex is taken. A disabled configuration therefore fails fast
        // with a DomainException and never contends for the lock.
        if (!indexMaintenanceConfiguration.IsEnabled()) throw new DomainException("Database maintenance is not supported.");
        // The mutex is taken before the read so that the load, Cancel and Update run as one
        // read-modify-write under the "DatabaseMaintenance" name. They cannot interleave with
        // other holders of that same mutex name.
        disposableCollection.Add(await clusterWideMutex.Acquire("DatabaseMaintenance", cancellationToken));
        var dbMaintenance = await databaseMaintenanceStore.GetAsync(command.Id, cancellationToken);
        logger.Information("Cancelling database maintenance {DatabaseMaintenanceId}", dbMaintenance.Id);
        dbMaintenance.Cancel(clock.GetCurrentInstant());
        await databaseMaintenanceStore.Update(dbMaintenance, cancellationToken);
        return new CancelDatabaseMaintenanceResponse();
    }
}
