/*
 * Answers a tenant list request by loading tenants that match the request's filters and mapping
 * each to a tenant resource. Id, project and partial-name filters and ordering by name are built
 * into the store query. Tag and disabled filters then run on the asynchronous result stream before
 * it is collected into a list. Loading and mapping run in two separate tracing activities, so
 * their timings can be told apart.
 */
using System.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants.Mapping;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants;

public class GetAllTenantsRequestHandler : IHandleRequest<GetAllTenantsRequest, GetAllTenantsResponse>
{
    private readonly IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore;
    private readonly ICreateTenantResourceFromTenant tenantResourceCreator;
    private readonly TagTesterFactory tagTesterFactory;

    public GetAllTenantsRequestHandler(IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore, ICreateTenantResourceFromTenant tenantResourceCreator, TagTesterFactory tagTesterFactory)
    {
        this.tenantsDocumentStore = tenantsDocumentStore;
        this.tenantResourceCreator = tenantResourceCreator;
        this.tagTesterFactory = tagTesterFactory;
    }

    public async Task<GetAllTenantsResponse> Handle(GetAllTenantsRequest request, CancellationToken cancellationToken)
    {
        List<Tenant> results;
        using (ActivitySources.Default.StartActivity("GetAllTenantsRequestHandler.LoadTenants", ActivityKind.Internal))
        {
            // Each id is unwrapped to its string value for FilterByIds. The query is ordered by
            // name before streaming, so the response keeps that order through the later filters.
            results = await tenantsDocumentStore.Query()
                .AsNoTracking()
                .FilterByIds(request.Ids.Select(id => id.Value).ToArray())
                .FilterByProjectId(request.ProjectId)
                .FilterByPartialName(request.PartialName)
                .OrderBy(x => x.Name)
                .AsAsyncEnumerable(cancellationToken)
                .FilterByTagsAsync(request.Tags, tagTesterFactory)
                .FilterByDisabledAsync(request.IsDisabled)
                .ToListAsync(cancellationToken);
        }

        using (ActivitySources.Default.StartActivity("GetAllTenantsRequestHandler.CreateResourcesAndReturnResponse", ActivityKind.Internal))
        {
            // Mapping runs inside its own activity, so its time is traced apart from loading. Each
            // tenant becomes one resource, in the same name order.
            return new GetAllTenantsResponse(results.Select(t => tenantResourceCreator.Create(t)).ToArray());
        }
    }
}
