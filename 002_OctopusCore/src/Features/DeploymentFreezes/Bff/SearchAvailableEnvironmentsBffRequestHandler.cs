/*
 * Answers an environment search for tenant and project pairs. It loads the named tenants across
 * all space partitions and keeps each tenant's project environment links whose project appears in
 * the request. It then resolves environment names in one batch lookup. Handle runs the tenant
 * query and passes the results to GetEnvironmentsForTenants, which builds a tenant-to-links map,
 * collects distinct environment ids, fetches those environments and emits one row per tenant,
 * project and environment. Environment ids the lookup does not return are skipped, not reported as
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.DeploymentFreezes.Bff
{
    public class SearchAvailableEnvironmentsBffRequestHandler : IHandleRequest<SearchAvailableEnvironmentsBffRequest, SearchAvailableEnvironmentsBffResponse>
    {
        readonly IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantsDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> environmentsDocumentStore;

        public SearchAvailableEnvironmentsBffRequestHandler(IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantsDocumentStore,
                                                            IReadOnlyDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> environmentsDocumentStore)
        {
            this.tenantsDocumentStore = tenantsDocumentStore;
            this.environmentsDocumentStore = environmentsDocumentStore;
        }

        public async Task<SearchAvailableEnvironmentsBffResponse> Handle(SearchAvailableEnvironmentsBffRequest request,
                                                                          CancellationToken cancellationToken)
        {
            // The pairs are split into two independent id lists, so tenants and projects are
            // matched across pairs. Example: with pairs (T1,P1) and (T2,P2), a T1 link to P2 is
            // also kept.
            var tenantIds = request.TenantProjects.Select(t => t.TenantId);
            var projectIds = request.TenantProjects.Select(t => t.ProjectId.ToProjectId()).ToList();

            // Every tenant whose id appears in any pair is loaded. A tenant named in several pairs
            // still comes back as one row, so it gets one dictionary key.
            var tenants = await tenantsDocumentStore.ForAllSpacePartitions().Query()
                                                    .AsNoTracking()
                                                    .Where(tenant => tenantIds.Contains(tenant.Id))
                                                    .ToListAsync(cancellationToken);

            return new SearchAvailableEnvironmentsBffResponse(GetEnvironmentsForTenants(tenants, projectIds));
        }

        /// <summary>
        /// Works in three steps: filter links per tenant, fetch environment names once, then
        /// flatten into detail rows.
        /// </summary>
        TenantProjectEnvironmentDetail[] GetEnvironmentsForTenants(List<Model.Tenants.Tenant> tenants, List<ProjectId> projectIds)
        {
            // The values are deferred Where filters over each tenant's ProjectEnvironments. They
            // run again on each enumeration of the map, which happens twice below.
            var lookup = tenants
                         .ToDictionary(
                             tenant => tenant.Id,
                             tenant => tenant.ProjectEnvironments
                                             .Where(pe => projectIds.Contains(pe.ProjectId))
                                             .AsEnumerable()
                         );

            // Distinct drops repeats when several tenants or projects share an environment, so
            // each id is requested only once.
            var envIds = lookup
                         .SelectMany(t => t.Value)
                         .SelectMany(projectEnv => projectEnv.DeploymentEnvironmentIds)
                         .Distinct()
                         .Select(envId => envId.Value)
                         .ToReferenceCollection();

            // Only environments that TryGetMany returns enter the map, keyed by the same string
            // value that the ContainsKey check below uses.
            var environmentNameMap = environmentsDocumentStore.ForAllSpacePartitions()
                                                              .TryGetMany(envIds)
                                                              .ToDictionary(env => env.Id, env => env.Name);

            // Example: tenant T1 linked to project P1 with environments E1 and E2, where only E1
            // is found, yields one row (T1, P1, E1 with its name). E2 is dropped by the
            // ContainsKey check, which also keeps the indexer from throwing.
            return lookup.SelectMany(kvp =>
            {
                return kvp.Value
                          .SelectMany(projectEnv => projectEnv.DeploymentEnvironmentIds
                                                              .Where(envId => environmentNameMap.ContainsKey(envId.Value))
                                                              .Select(envId =>
                                                                   new TenantProjectEnvironmentDetail(
                                                                       kvp.Key.ToTenantId(),
                                                                       projectEnv.ProjectId,
                                                                       new DeploymentFreezeDetailEnvironment(
                                                                           envId,
                                                                           environmentNameMap[envId.Value])
                                                                   )
                                                              ));
            }).ToArray();
        }
    }
}
