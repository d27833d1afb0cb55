/*
 * Queries deployment targets in one space for a single page, ordered by name, and also counts
 * every match by health summary. The same filter chain is built twice. The first pass returns the
 * page and the total count. The second projects only the health fields of all matches. Tenant and
 * tag-set lists are loaded only when the request filters on them, and target-tag filtering runs
 * only when its feature toggle is on.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Machines.DeploymentTargets;

internal class GetDeploymentTargetsRequestV2Handler : IHandleRequest<GetDeploymentTargetsRequestV2, GetDeploymentTargetsResponseV2>
{
    readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    readonly IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore;
    readonly ICreateMachineResourceFromDeploymentTarget resourceCreator;
    readonly ISpacesCache spacesCache;
    readonly TargetTagSetsFeatureToggle targetTagSetsFeatureToggle;

    public GetDeploymentTargetsRequestV2Handler(IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore, IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore, ICreateMachineResourceFromDeploymentTarget resourceCreator, ISpacesCache spacesCache, TargetTagSetsFeatureToggle targetTagSetsFeatureToggle)
    {
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.tagSetDocumentStore = tagSetDocumentStore;
        this.resourceCreator = resourceCreator;
        this.spacesCache = spacesCache;
        this.targetTagSetsFeatureToggle = targetTagSetsFeatureToggle;
    }

    public async Task<GetDeploymentTargetsResponseV2> Handle(GetDeploymentTargetsRequestV2 request, CancellationToken cancellationToken)
    {
        // The spaces cache is awaited before any store query runs.
        await spacesCache.Populate(cancellationToken);

        // The full tenant list is fetched only when tenant ids are requested. Otherwise an empty
        // array is passed to FilterByTenants.
        var tenantsThisUserCanSee = request.TenantIds.Any()
            ? await tenantDocumentStore.ApplyChecksToResultsOnly(null).WithFullTableCache().Query().ToArrayAsync(cancellationToken)
            : [];

        // Tag sets are likewise loaded only when tenant tags are requested.
        var tagSetsThisUserCanSee = request.TenantTags.Any()
            ? await tagSetDocumentStore.ApplyChecksToResultsOnly(null).WithFullTableCache().Query().ToArrayAsync(cancellationToken)
            : [];

        // With Skip and Take both null, the first 30 targets are returned.
        var skip = request.Skip ?? 0;
        var take = request.Take ?? 30;

        // A local function lets the identical filter chain be rebuilt for both the page query and
        // the health query below.
        IQueryable<DeploymentTarget> Filter()
        {
            // Only the first five filters bind to the store query. After AsEnumerable, the
            // remaining filters run in memory over every target that passed those five.
            var enumerable = deploymentTargetDocumentStore.Query()
                .FilterByIds(request.Ids.Select(i => i.Value).ToArray())
                .FilterByEnvironmentIds(request.EnvironmentIds)
                .FilterByDisabled(request.IsDisabled)
                .FilterByPartialName(request.PartialName)
                .FilterByName(request.Name)
                .AsEnumerable()
                .FilterByRoles(request.Roles)
                .FilterByCommStyle(request.CommStyles)
                .FilterByHealthStatus(request.HealthStatuses)
                .FilterByDeploymentTargetTypes(request.DeploymentTargetTypes)
                .FilterByShellNames(request.ShellNames)
                .FilterByOperatingSystemNames(request.OperatingSystemNames)
                .FilterByTenants(request.TenantIds.Select(i => i.Value).ToArray(), tenantsThisUserCanSee)
                .FilterByTenantTags(request.TenantTags.Select(t => t.Value).ToArray(), tagSetsThisUserCanSee);

            // When the toggle is off, TargetTags are ignored entirely. It is checked on each call
            // of Filter.
            if (targetTagSetsFeatureToggle.IsEnabled)
                enumerable = enumerable.FilterByTargetTags(request.TargetTags.Select(t => t.Value).ToArray());

            // The in-memory sequence is wrapped as IQueryable so the ordering and list calls below
            // can take it.
            return enumerable.AsQueryable();
        }

        // Targets are ordered by name before paging, so consecutive skip values yield
        // non-overlapping pages. totalResults reflects all matches, not just the returned items.
        var (items, totalResults) = await Filter().OrderBy(m => m.Name).ToListWithCountAsync(skip, take, cancellationToken);

        // Running Filter again covers every match, not only the page, so the health counts
        // describe the whole result.
        var healthData = await Filter().Select(machine => new { machine.Health, machine.IsDisabled, machine.IsInProcess }).ToListAsync(cancellationToken);

        // Disabled targets are counted as "Disabled" whatever their health. Every other target is
        // counted under the enum name of its health summary, and a missing Health record passes a
        // null status. Only labels that occur become keys. For example, three disabled targets
        // give "Disabled" a count of 3.
        var healthCounts = healthData.Select(m => m.IsDisabled
            ? "Disabled"
            : Enum.Format(typeof(MachineModelHealthStatus), MachineMapping.GetMachineHealthStatusSummary(m.IsDisabled, m.IsInProcess, m.Health?.Status), "G"))
            .GroupBy(s => s)
            .ToDictionary(g => g.Key, g => g.Count());

        // The page items are turned into machine resources. This paginated collection is built
        // from take and the total only, with no route.
        return new GetDeploymentTargetsResponseV2(
            (await resourceCreator.CreateMany(items, cancellationToken)).ToPaginatedCollection(take, totalResults),
            healthCounts
        );
    }
}
