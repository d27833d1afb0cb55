/*
 * Answers a lookup of one database maintenance record by id and returns only its state. It reads
 * through a read-only document store. When index maintenance is not enabled, it refuses the
 * request with a DomainException.
 */
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.MaintenanceOperations;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.MaintenanceOperations;

public class GetDatabaseMaintenanceByIdRequestHandler : IHandleRequest<GetDatabaseMaintenanceByIdRequest, GetDatabaseMaintenanceByIdResponse>
{
    readonly IReadOnlyDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId> databaseMaintenanceStore;
    readonly IIndexMaintenanceConfiguration indexMaintenanceConfiguration;

    public GetDatabaseMaintenanceByIdRequestHandler(IReadOnlyDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId> databaseMaintenanceStore,
                                                    IIndexMaintenanceConfiguration indexMaintenanceConfiguration)
    {
        this.databaseMaintenanceStore = databaseMaintenanceStore;
        this.indexMaintenanceConfiguration = indexMaintenanceConfiguration;
    }

    public async Task<GetDatabaseMaintenanceByIdResponse> Handle(GetDatabaseMaintenanceByIdRequest request, CancellationToken cancellationToken)
    {
        // Unlike the cancel handler, this handler takes no cluster-wide mutex. The state returned
        // is whatever the store holds at read time.
        if (!indexMaintenanceConfiguration.IsEnabled()) throw new DomainException("Database maintenance is not supported.");
        var option = await databaseMaintenanceStore.GetAsync(request.Id, cancellationToken);
        // Only State is copied into the response; the id the caller sent is not echoed back.
        return new GetDatabaseMaintenanceByIdResponse(option.State);
    }
}
