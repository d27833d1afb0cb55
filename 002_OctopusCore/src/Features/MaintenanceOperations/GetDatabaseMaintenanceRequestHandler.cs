/*
 * Lists database maintenance records as id-and-state resources, optionally filtered by state.
 * ConstructQuery builds the store query. Handle applies the same enabled check as the other
 * maintenance handlers, runs the query, then projects each record in memory.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.MaintenanceOperations;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.MaintenanceOperations;

public class GetDatabaseMaintenanceRequestHandler : IHandleRequest<GetDatabaseMaintenanceRequest, GetDatabaseMaintenanceResponse>
{
    readonly IReadOnlyDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId> databaseMaintenanceStore;
    readonly IIndexMaintenanceConfiguration indexMaintenanceConfiguration;

    public GetDatabaseMaintenanceRequestHandler(IReadOnlyDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId> databaseMaintenanceStore,
                                                IIndexMaintenanceConfiguration indexMaintenanceConfiguration)
    {
        this.databaseMaintenanceStore = databaseMaintenanceStore;
        this.indexMaintenanceConfiguration = indexMaintenanceConfiguration;
    }

    public async Task<GetDatabaseMaintenanceResponse> Handle(GetDatabaseMaintenanceRequest request, CancellationToken cancellationToken)
    {
        if (!indexMaintenanceConfiguration.IsEnabled()) throw new DomainException("Database maintenance is not supported.");
        // The query executes here. The Select below therefore maps records that are already
        // loaded, rather than forming part of the store query.
        var dbMaintenance = await ConstructQuery(request).ToListAsync(cancellationToken);
        return new GetDatabaseMaintenanceResponse(
            dbMaintenance.Select(d => new DatabaseMaintenanceResource(databaseMaintenanceId: d.Id, state: d.State)).ToList()
        );
    }

    IQueryable<DatabaseMaintenance> ConstructQuery(GetDatabaseMaintenanceRequest request)
    {
        var query = databaseMaintenanceStore.Query();
        // A null State means no filter, so every record is returned. Otherwise the requested value
        // is converted with ToEnum once, outside the lambda, so the Where only compares each
        // record's State with a captured enum value.
        if (request.State is not null)
        {
            var state = request.State.Value.ToEnum<DatabaseMaintenanceState>();
            query = query.Where(d => d.State == state);
        }
        return query;
    }
}
