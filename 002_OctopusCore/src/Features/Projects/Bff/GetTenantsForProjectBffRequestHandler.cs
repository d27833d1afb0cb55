/*
 * Builds one page of the tenants connected to a project, with each tenant's environments for that
 * project, a missing-variables flag, its logo link and its disabled state. Handle first calls
 * GetTenantsWithCount to run the filtered, paged tenant query. It then loads missing-variable
 * flags for just those tenants and fetches all the environments they reference in one batch.
 * Finally it maps every tenant into a ProjectTenant. The response carries both the unfiltered
 * total and the name-filtered count so the client can page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff
{
    public class GetTenantsForProjectBffRequestHandler : IHandleRequest<GetTenantsForProjectBffRequest, GetTenantsForProjectBffResponse>
    {
        readonly IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentsDocumentStore;
        readonly IMissingTenantVariableLoader missingTenantVariableLoader;

        public GetTenantsForProjectBffRequestHandler(
            IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentsDocumentStore,
            IMissingTenantVariableLoader missingTenantVariableLoader)
        {
            this.tenantsDocumentStore = tenantsDocumentStore;
            this.environmentsDocumentStore = environmentsDocumentStore;
            this.missingTenantVariableLoader = missingTenantVariableLoader;
        }

        public async Task<GetTenantsForProjectBffResponse> Handle(GetTenantsForProjectBffRequest request, CancellationToken cancellationToken)
        {
            var (tenants, totalCount, filteredCount) =
                await GetTenantsWithCount(request, cancellationToken);

            // Missing variables are looked up only for the tenants on this page and only for the
            // requested project; the empty environment array is passed as the environment
            // argument.
            var missingVariablesByTenant = await missingTenantVariableLoader.Load(tenants.Select(t => t.Id.ToTenantId()), [request.ProjectId], Array.Empty<DeploymentEnvironmentId>(), cancellationToken);

            // Keyed by environment Id so the mapping below can drop any connected environment id
            // that TryGetMany did not return, rather than throwing on a missing key.
            var environments = GetEnvironmentsForTenants(tenants).ToDictionary(e => e.Id);

            var tenantsForProject = tenants.Select(t => new ProjectTenant
                {
                    Id = t.Id.ToTenantId(),
                    Name = t.Name,
                    Environments = t.GetConnectedEnvironmentIds(request.ProjectId)
                        .Where(e => environments.ContainsKey(e.Value))
                        .Select(e => new ReferenceDataItem(e.Value, environments[e.Value].Name)).ToList(),
                    LogoLink = t.GenerateLogoUrl(),
                    HasMissingVariables = missingVariablesByTenant.Contains(t.Id.ToTenantId()),
                    IsDisabled = t.IsDisabled
                })
                .ToArray();

            return new GetTenantsForProjectBffResponse(totalCount, filteredCount, tenantsForProject);
        }

        async Task<(List<Tenant> Tenants, int TotalCount, int FilteredCount)> GetTenantsWithCount(GetTenantsForProjectBffRequest request, CancellationToken cancellationToken)
        {
            var tenantQueryable = tenantsDocumentStore
                .ForSpace(request.SpaceId)
                .Query()
                .AsNoTracking()
                .Where(row => row.ProjectEnvironments.Any(pe => pe.ProjectId == request.ProjectId));

            // Counted before the name filter is applied, so totalCount is every tenant linked to
            // the project, regardless of request.Name.
            var totalCount = await tenantQueryable.CountAsync(cancellationToken);

            if (!string.IsNullOrWhiteSpace(request.Name))
            {
                tenantQueryable = tenantQueryable.Where(t => t.Name.Contains(request.Name));
            }

            // For example, PageNumber 3 and PageSize 20 give offset 40 and take 20. When PageSize
            // is null, offset is null and becomes 0 below, and take becomes int.MaxValue, so every
            // matching tenant is returned.
            var offset = (request.PageNumber - 1) * request.PageSize;
            var take = request.PageSize ?? int.MaxValue;

            // Ordering by Name before skipping and taking keeps page boundaries consistent between
            // requests; filteredCount reflects the name filter but not the paging.
            var (tenants, filteredCount) = await tenantQueryable
                .OrderBy(t => t.Name)
                .ToListWithCountAsync(offset.GetValueOrDefault(), take, cancellationToken);

            return (tenants, totalCount, filteredCount);
        }

        IReadOnlyList<DeploymentEnvironmentBase> GetEnvironmentsForTenants(List<Tenant> tenants)
        {
            // Gathers environment ids from each tenant's project-environment entries across all of
            // its projects, not only the requested one, so a single batched lookup covers every
            // environment the mapping needs.
            var environmentIds = tenants
                .SelectMany(t => t.GetProjectEnvironments())
                .SelectMany(pe => pe.Value)
                .Select(e => e.Value)
                .ToReferenceCollection();

            return environmentsDocumentStore.TryGetMany(environmentIds);
        }
    }
}
