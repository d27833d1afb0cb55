/*
 * Lists the deployment targets of one environment, filtered, sorted by name and paged. The
 * environment is loaded first, then tenants and tag sets only when the request filters on them,
 * and these feed a chain of filters over the machine store. The whole filtered list is loaded and
 * turned into resources before the page is cut, so the total count covers every match.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.DeploymentTargets;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Infrastructure;

namespace Octopus.Core.Features.Environments
{
    internal class GetEnvironmentMachinesRequestHandler(IReadOnlyDocumentStore<Model.Environments.DeploymentEnvironmentBase, string> environmentDocumentStore,
        IReadOnlyDocumentStore<DeploymentTarget, string> machineDocumentStore,
        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore,
        ICreateMachineResourceFromDeploymentTarget resourceCreator,
        TargetTagSetsFeatureToggle targetTagSetsFeatureToggle)
        : IHandleRequest<GetEnvironmentMachinesRequest, GetEnvironmentMachinesResponse>
    {
        public async Task<GetEnvironmentMachinesResponse> Handle(GetEnvironmentMachinesRequest request,
            CancellationToken cancellationToken)
        {
            // The id is unwrapped from request.Id, and the loaded environment scopes the machine
            // query below.
            var environment = await environmentDocumentStore.GetAsync(request.Id.Value, cancellationToken);

            // Tenants are read only when tenant ids were asked for. Otherwise the store is not
            // read and an empty array is passed on.
            var tenantsThisUserCanSee = HasItems(request.TenantIds) ? (await tenantDocumentStore.ApplyChecksToResultsOnly().WithFullTableCache().Query().ToArrayAsync(cancellationToken)) : Array.Empty<Tenant>();
            var tagSetsThisUserCanSee = HasItems(request.TenantTags) ? (await tagSetDocumentStore.ApplyChecksToResultsOnly().WithFullTableCache().Query().ToArrayAsync(cancellationToken)) : Array.Empty<TagSet>();

            // Filters before AsEnumerable run on the store query. The filters after it run in
            // memory over each loaded target.
            var machines = machineDocumentStore.Query()
                .FilterByEnvironment(environment)
                .FilterByDisabled(request.IsDisabled)
                .FilterByPartialName(request.PartialName)
                .AsEnumerable()
                .FilterByDeploymentTargetTypes(request.DeploymentTargetTypes)
                .FilterByShellNames(request.ShellNames)
                .FilterByRoles(request.Roles)
                .FilterByCommStyle(request.CommStyles)
                .FilterByHealthStatus(request.HealthStatuses)
                .FilterByTenants(request.TenantIds, tenantsThisUserCanSee)
                .FilterByTenantTags(request.TenantTags, tagSetsThisUserCanSee);

            // Target tags are ignored unless the feature toggle is on.
            if (targetTagSetsFeatureToggle.IsEnabled)
            {
                machines = machines.FilterByTargetTags(request.TargetTags);
            }

            // The whole filtered set is sorted by name and loaded, because its count becomes the
            // page total.
            var filteredMachines = await machines
                    .OrderBy(t => t.Name)
                    .AsQueryable()
                    .ToListAsync(cancellationToken);

            var resources = await resourceCreator.CreateMany(filteredMachines, cancellationToken);

            // Paging happens in memory after the resources are built. With 45 matches, skip 40 and
            // take 20 yield 5 resources and a total of 45. Skip defaults to 0 and take to 20.
            var skip = request.Skip ?? 0;
            var take = request.Take ?? 20;

            return new GetEnvironmentMachinesResponse(resources
                .Skip(skip)
                .Take(take)
                .ToList()
                .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).Environments.GetMachines, skip, take, filteredMachines.Count, request));
        }

        /// <summary>
        /// True only for a non-null array with at least one element.
        /// </summary>
        internal static bool HasItems(string[] items)
        {
            return items != null && items.Any();
        }
    }
}
