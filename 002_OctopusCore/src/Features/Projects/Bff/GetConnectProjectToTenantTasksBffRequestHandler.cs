/*
 * Answers a request for a project's connect-to-tenants background tasks. It queries the task store
 * by project ID and, when requested, narrows the result with a last-modified cutoff computed from
 * the injected clock. It returns the tasks newest first, mapped to resources, so the cutoff
 * follows whatever time source is registered.
 */
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Model.ProjectAndTenantConnections;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;

namespace Octopus.Core.Features.Projects.Bff;

public class GetConnectProjectToTenantTasksBffRequestHandler : IHandleRequest<GetConnectProjectToTenantTasksBffRequest, GetConnectProjectToTenantTasksBffResponse>
{
    readonly IReadOnlyDocumentStore<ConnectProjectToTenantsTask, ConnectProjectToTenantsTaskId> backgroundProcessStore;
    readonly IClock clock;

    public GetConnectProjectToTenantTasksBffRequestHandler(IReadOnlyDocumentStore<ConnectProjectToTenantsTask, ConnectProjectToTenantsTaskId> backgroundProcessStore, IClock clock)
    {
        this.backgroundProcessStore = backgroundProcessStore;
        this.clock = clock;
    }

    public async Task<GetConnectProjectToTenantTasksBffResponse> Handle(GetConnectProjectToTenantTasksBffRequest request, CancellationToken cancellationToken)
    {
        // No call below is awaited because the query runs synchronously at ToList, so this line
        // only gives the async method an await.
        await Task.CompletedTask;

        var bulkOperationTasks = backgroundProcessStore.Query().Where(t => t.ProjectId == request.ProjectId);
        if (request.HoursSinceCompleted.HasValue)
        {
            // The cutoff is the current UTC time minus the requested hours, so 24 hours asked at
            // 12:00 UTC gives 12:00 UTC on the previous day, which is then passed to
            // FilterByLastModified.
            var dateTime = clock.GetUtcTime().Subtract(TimeSpan.FromHours(request.HoursSinceCompleted.Value));
            bulkOperationTasks = bulkOperationTasks
                .FilterByLastModified(dateTime);
        }

        var tasks = bulkOperationTasks
            .OrderByDescending(t => t.LastModified).ToList();

        return new GetConnectProjectToTenantTasksBffResponse(tasks
            .Select(t => t.ToConnectProjectToTenantsTaskResource())
            .ToArray());
    }
}
