/*
 * Builds a CSV export of a space's tenants. Tenants matching the request's filter are queried from
 * the space-scoped store and enriched by the shared details loader. They are then flattened into
 * one row per tenant-project pair. The file name combines the space id with the current UTC time
 * from the injected clock. Rows come from an iterator, so flattening runs only when the row
 * sequence is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;

namespace Octopus.Core.Features.Tenants.Bff;

public class GetTenantsCsvExportRequestHandler : IHandleRequest<MessageContracts.GetTenantsCsvExportRequest, MessageContracts.GetTenantsCsvExportResponse>
{
    private readonly IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore;
    private readonly TenantDetailsLoader tenantDetailsLoader;
    private readonly IClock clock;

    public GetTenantsCsvExportRequestHandler(
        IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore,
        TenantDetailsLoader tenantDetailsLoader,
        IClock clock)
    {
        this.tenantsDocumentStore = tenantsDocumentStore;
        this.tenantDetailsLoader = tenantDetailsLoader;
        this.clock = clock;
    }

    public async Task<MessageContracts.GetTenantsCsvExportResponse> Handle(MessageContracts.GetTenantsCsvExportRequest request, CancellationToken cancellationToken)
    {
        var tenants = await GetTenants(request, cancellationToken);
        var rows = FlattenToTenantProjects(await tenantDetailsLoader.Load(tenants.ToArray(), request.IncludeMissingVariablesStatus, cancellationToken));

        // The clock value is interpolated with its default string formatting under the current
        // culture, and that string forms the timestamp part of the file name.
        return new MessageContracts.GetTenantsCsvExportResponse($"Octopus-Tenants-{request.SpaceId}-{clock.GetUtcTime()}.csv", rows);
    }

    /// <summary>
    /// Yields one row per project of each tenant, or a single row with empty project fields for a
    /// tenant with no projects, so every tenant appears at least once. For example, a tenant with
    /// projects A and B gives two rows repeating its id, name and tags, while a tenant with no
    /// projects gives one row.
    /// </summary>
    private static IEnumerable<MessageContracts.TenantCsvExportRow> FlattenToTenantProjects(
        IEnumerable<MessageContracts.TenantsDetailTenant> tenants)
    {
        foreach (var tenant in tenants)
        {
            if (tenant.Projects.None())
                yield return new MessageContracts.TenantCsvExportRow(
                    tenant.Id?.Value,
                    tenant.Name,
                    tenant.Tags.Select(t => t.CanonicalId?.Value ?? string.Empty).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray(),
                    tenant.Tags.Select(t => t.Name).ToArray(),
                    null, null, Array.Empty<string>(), Array.Empty<string>(), null);
            else
                foreach (var project in tenant.Projects)
                    yield return new MessageContracts.TenantCsvExportRow(
                        tenant.Id?.Value,
                        tenant.Name,
                        tenant.Tags.Select(t => t.CanonicalId?.Value ?? string.Empty).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray(),
                        tenant.Tags.Select(t => t.Name).ToArray(),
                        project.Id?.Value,
                        project.Name,
                        Array.Empty<string>(),
                        project.Environments,
                        project.HasMissingVariables);
        }
    }

    private async Task<List<Tenant>> GetTenants(MessageContracts.GetTenantsCsvExportRequest request, CancellationToken cancellationToken)
    {
        return await tenantsDocumentStore
            .ForSpace(request.SpaceId)
            .Query()
            .FilterBy(request)
            .ToListAsync(cancellationToken);
    }
}
