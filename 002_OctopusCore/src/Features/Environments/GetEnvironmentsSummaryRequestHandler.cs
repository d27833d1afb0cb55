/*
 * Builds a summary of deployment environments and their deployment targets for one request. Handle
 * loads all tag sets and tenants, picks environments by id, partial name and environment tags, and
 * then narrows the full target table to targets in those environments that match the request's
 * machine filters. That one filtered target list drives both the per-environment summaries and the
 * overall totals. A tenant and tag counter built from the same list supplies tenant and tag counts
 * at both levels, and per-environment upgrade ids are merged into the overall arrays.
 */
namespace Octopus.Core.Features.Environments
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Core.Extensions;
    using Core.Features.Machines;
    using Core.Features.Machines.DeploymentTargets;
    using Core.Features.Summary;
    using Core.Mapping.Mappings;
    using Core.Mapping.Mappings.DeploymentEnvironmentMappings;
    using Core.Mapping.Mappings.DeploymentTargetMappings;
    using Core.Model.Environments;
    using Core.Model.Machines.DeploymentTargets;
    using Core.Model.TagSets;
    using Core.Model.Tenants;    
    using Core.Persistence;
    using MessageContracts;
    using CalvaDor.Extensibility.Mediator;
    using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
    using CalvaDor.Extensibility.Sashimi.Server.Contracts;
    using Tags;
    using TagSets;
    using Tenants;

    public class GetEnvironmentsSummaryRequestHandler : IHandleRequest<GetEnvironmentsSummaryRequest, GetEnvironmentsSummaryResponse>
    {
        readonly TagTesterFactory tagTesterFactory;
        readonly IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        /// <summary>
        /// When this toggle is off, the request's target tags are ignored and do not filter
        /// targets.
        /// </summary>
        readonly TargetTagSetsFeatureToggle targetTagSetsFeatureToggle;

        public GetEnvironmentsSummaryRequestHandler(
            TagTesterFactory tagTesterFactory,
            IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            TargetTagSetsFeatureToggle targetTagSetsFeatureToggle)
        {
            this.tagTesterFactory = tagTesterFactory;
            this.tagSetDocumentStore = tagSetDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.targetTagSetsFeatureToggle = targetTagSetsFeatureToggle;
        }

        /// <summary>
        /// Environments are queried by id and partial name and ordered by SortOrder, which is also
        /// the order of the environment summaries in the response. Environment tags are then
        /// applied in memory.
        /// </summary>
        async Task<IReadOnlyList<StaticDeploymentEnvironment>> GetEnvironments(
            IReadOnlyCollection<string> environmentIds,
            string partialName,
            IReadOnlyCollection<string> environmentTags,
            IReadOnlyList<TagSet> tagSets,
            CancellationToken cancellationToken)
        {
            var environments = await deploymentEnvironmentDocumentStore.Query()
                .FilterByIds(environmentIds.ToArray())
                .FilterByPartialName(partialName)
                .OrderBy(e => e.SortOrder)
                .ToListAsync(cancellationToken);

            // An environment is kept if any of its tags is among the requested ones. For example,
            // requested tags {A, B} keep an environment tagged {B, C} but drop one tagged {C}. An
            // empty tag list skips this step entirely.
            if (environmentTags.Any())
            {
                // The hash set turns each tag check into a set lookup instead of a scan of the
                // requested list.
                var tagIds = environmentTags.ToHashSet();
                environments = environments
                    .Where(env => env.Tags.Any(tag => tagIds.Contains(tag.TagId)))
                    .ToList();
            }

            return environments;
        }

        async Task<IReadOnlyList<DeploymentTarget>> GetFilteredTargets(
            GetEnvironmentsSummaryRequest request,
            IReadOnlyList<StaticDeploymentEnvironment> environments,
            IReadOnlyList<TagSet> tagSets,
            List<Tenant> tenantsThisUserCanSee,
            CancellationToken cancellationToken)
        {
            // Ids are converted to the deployment environment id type so they compare with each
            // target's EnvironmentIds. A target in several environments is kept if any one of them
            // was selected.
            var environmentIds = environments.Select(e => e.Id.ToDeploymentEnvironmentId()).ToHashSet();
            // The whole target table is loaded through the full-table cache, and every later
            // filter runs in memory on that list.
            var targetsQuery = deploymentTargetDocumentStore
                .ApplyChecksToResultsOnly()
                .WithFullTableCache()
                .Query();

            var targets = await targetsQuery
                .ToListAsync(cancellationToken);

            // Each filter narrows the result of the one before it, so a target must pass all of
            // them. The first condition is that the target lies in at least one selected
            // environment; the request's name, role, shell, health, communication style, type,
            // tenant and tenant tag filters follow.
            var filteredTargets = DocumentExtensionMethods.FilterByPartialName(targets
                .Where(t => t.EnvironmentIds.Overlaps(environmentIds)), request.MachinePartialName)
                .FilterByRoles(request.Roles.ToArray())
                .FilterByShellNames(request.ShellNames.ToArray())
                .FilterByHealthStatus(request.HealthStatuses.ToArray())
                .FilterByCommStyle(request.CommStyles.ToArray())
                .FilterByDeploymentTargetTypes(request.DeploymentTargetTypes.ToArray())
                .FilterByTenants(request.TenantIds.ToArray(), tenantsThisUserCanSee)
                .FilterByTenantTags(request.TenantTags.ToArray(), tagSets);
            
            if (targetTagSetsFeatureToggle.IsEnabled)
            {
                filteredTargets = filteredTargets.FilterByTargetTags(request.TargetTags.ToArray());
            }
            
            // The disabled filter is applied only when IsDisabled is set. When it is false,
            // enabled and disabled targets are both kept.
            if (request.IsDisabled)
            {
                filteredTargets = filteredTargets.AsQueryable().FilterByDisabled();
            }

            // Materializing here lets Handle enumerate the same targets many times without running
            // the filter chain again.
            return filteredTargets.ToList();
        }

        public async Task<GetEnvironmentsSummaryResponse> Handle(GetEnvironmentsSummaryRequest request, CancellationToken cancellationToken)
        {
            var allTagSetsQuery = tagSetDocumentStore
                .ApplyChecksToResultsOnly()
                .WithFullTableCache()
                .Query();

            var tenantQuery = tenantDocumentStore
                .ApplyChecksToResultsOnly()
                .WithFullTableCache()
                .Query();

            // The tag sets and tenants are loaded once and shared by environment selection, target
            // filtering and the counter.
            var allTagSets = await allTagSetsQuery.ToListAsync(cancellationToken);
            var tenants = await tenantQuery.ToListAsync(cancellationToken);
            // The visible-tenant list holds every loaded tenant. The same list is passed to the
            // tenant filter and to the counter, so both work from the same tenants.
            var tenantsThisUserCanSee = tenants.ToList();

            var environments = await GetEnvironments(request.Ids, request.PartialName, request.EnvironmentTags, allTagSets, cancellationToken);
            var targets = await GetFilteredTargets(request, environments, allTagSets, tenantsThisUserCanSee, cancellationToken);

            // The health status lookup is built once over all filtered targets. It is reused by
            // every per-environment summary and by the overall summary.
            var machineStatusLookup = SummaryHelpers.GetMachineHealthStatusLookup(targets);
            // This call is awaited before the tag tester factory is handed to the counter.
            await tagTesterFactory.PreLoadTagsHack(cancellationToken);
            var counter = new DeploymentTargetByTenantAndTagCounter(
                tenantsThisUserCanSee,
                allTagSets,
                targets,
                tagTesterFactory
            );

            var environmentsSummaries = new List<EnvironmentSummaryResource>();

            foreach (var environment in environments)
            {
                var environmentResource = environment.ToEnvironmentResource(canonicalTagNameMapper);
                // Targets are matched by membership, so a target in both Dev and Test counts once
                // in each environment's TotalMachines but once in the overall total.
                var targetsInEnvironment = targets
                    .Where(x => x.EnvironmentIds.Contains(environment.Id.ToDeploymentEnvironmentId()))
                    .Distinct()
                    .ToList();

                // When HideEmptyEnvironments is set, environments with no matching targets get no
                // summary. Otherwise every selected environment is listed, including those with
                // zero machines.
                if (!request.HideEmptyEnvironments || targetsInEnvironment.Any())
                {
                    // Besides the overall flag, this call returns through out parameters the ids
                    // of targets needing Calamari or Tentacle upgrades within this environment.
                    var tentacleUpgradesRequired = SummaryHelpers.CheckIfTentacleUpgradesRequiredForMachines(targetsInEnvironment, machineStatusLookup, out var idsForCalamariUpgrade, out var idsForTentacleUpgrade);
                    var ids = targetsInEnvironment.Select(x => x.Id);
                    var disabledIds = targetsInEnvironment.Where(m => m.IsDisabled).Select(x => x.Id);
                    var healthStatuses = SummaryHelpers.GetMachineHealthStatusSummaries(targetsInEnvironment, machineStatusLookup);
                    var endpointsSummaries = SummaryHelpers.GetMachineEndpointSummaries(targetsInEnvironment);
                    var summary = new EnvironmentSummaryResource
                    {
                        Environment = environmentResource,
                        TotalMachines = ids.Count(),
                        TotalDisabledMachines = disabledIds.Count(),
                        MachineHealthStatusSummaries = healthStatuses,
                        MachineEndpointSummaries = endpointsSummaries,
                        MachineTenantSummaries = counter.GetEnvironmentTenantCount(environment.Id.ToDeploymentEnvironmentId()),
                        MachineTenantTagSummaries = counter.GetEnvironmentTagCount(environment.Id.ToDeploymentEnvironmentId()),
                        TentacleUpgradesRequired = tentacleUpgradesRequired,
                        MachineIdsForCalamariUpgrade = idsForCalamariUpgrade.ToArray(),
                        MachineIdsForTentacleUpgrade = idsForTentacleUpgrade.ToArray(),
                        DeploymentTargetSummaries = SummaryHelpers.GetDeploymentTargetSummaries(targetsInEnvironment),
                    };

                    environmentsSummaries.Add(summary);
                }
            }

            // The overall figures are computed from the full filtered target list, not by adding
            // up the environment summaries, so shared targets are not counted twice.
            var healthStatusSummaries = SummaryHelpers.GetMachineHealthStatusSummaries(targets, machineStatusLookup);
            var endpointSummaries = SummaryHelpers.GetMachineEndpointSummaries(targets);
            var deploymentTargetSummaries = SummaryHelpers.GetDeploymentTargetSummaries(targets);
            // The overall upgrade values are built only from the summaries that were included. A
            // hidden environment has no targets, so leaving it out loses nothing. Distinct
            // collapses ids of targets that appear in several environments.
            var tentacleUpgradesRequiredOverall = environmentsSummaries.Any(e => e.TentacleUpgradesRequired);
            var idsForCalamariUpgradeOverall = environmentsSummaries.SelectMany(e => e.MachineIdsForCalamariUpgrade).Distinct().ToArray();
            var idsForTentacleUpgradeOverall = environmentsSummaries.SelectMany(e => e.MachineIdsForTentacleUpgrade).Distinct().ToArray();

            // TotalMachines counts each filtered target once. It can therefore be less than the
            // sum of the per-environment totals when targets span environments.
            return new GetEnvironmentsSummaryResponse(new EnvironmentsSummaryResource
            {
                TotalMachines = targets.Count,
                TotalDisabledMachines = targets.Count(x => x.IsDisabled),
                MachineHealthStatusSummaries = healthStatusSummaries,
                MachineEndpointSummaries = endpointSummaries,
                DeploymentTargetSummaries = deploymentTargetSummaries,
                MachineTenantSummaries = counter.GetOverallTenantCount(),
                MachineTenantTagSummaries = counter.GetOverallTagCount(),
                EnvironmentSummaries = environmentsSummaries,
                TentacleUpgradesRequired = tentacleUpgradesRequiredOverall,
                MachineIdsForCalamariUpgrade = idsForCalamariUpgradeOverall,
                MachineIdsForTentacleUpgrade = idsForTentacleUpgradeOverall
            });
        }
    }
}
