/*
 * Builds an environment summary for one request. It loads all tag sets and the tenant list, then
 * narrows the environments by id, partial name, type and environment tag. It then narrows the
 * deployment targets to those environments and the request's machine filters. A single filtered
 * target list, with one health lookup built from it, feeds both each environment's summary and the
 * overall totals. A target that belongs to several environments therefore appears in each of those
 * environment summaries but only once in the totals.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.DeploymentTargets;
using Octopus.Core.Features.Summary;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Features.Users;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments
{
    using static Octopus.Core.Extensions.DocumentExtensionMethods; // FilterByPartialName stands twice in Octopus.Core.Extensions: this names the fuller one
   public class GetEnvironmentsSummaryRequestV2Handler : IHandleRequest<MessageContracts.GetEnvironmentsSummaryRequestV2, MessageContracts.GetEnvironmentsSummaryResponseV2>
    {
        readonly TagTesterFactory tagTesterFactory;
        readonly IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> baseEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        /// <summary>
        /// When this toggle is off, the request's TargetTags are ignored entirely and only the
        /// other target filters apply.
        /// </summary>
        readonly Octopus.Core.Features.TagSets.TargetTagSetsFeatureToggle targetTagSetsFeatureToggle;

        public GetEnvironmentsSummaryRequestV2Handler(TagTesterFactory tagTesterFactory, IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore, IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore, IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore, IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore, Core.Features.TagSets.TargetTagSetsFeatureToggle targetTagSetsFeatureToggle)
        {
            this.tagTesterFactory = tagTesterFactory;
            this.tagSetDocumentStore = tagSetDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.baseEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.targetTagSetsFeatureToggle = targetTagSetsFeatureToggle;
        }

        /// <summary>
        /// The whole environment table is read through the full-table cache and then filtered in
        /// memory. Each filter narrows the result of the previous one.
        /// </summary>
        async Task<IReadOnlyList<DeploymentEnvironmentBase>> GetEnvironments(IReadOnlyCollection<string> environmentIds, string partialName, IReadOnlyCollection<string> environmentTags, IReadOnlyList<TagSet> tagSets,
            EnvironmentType[] type, CancellationToken cancellationToken)
        {
            var environments = (await baseEnvironmentDocumentStore.ApplyChecksToResultsOnly().WithFullTableCache().Query().ToListAsync(cancellationToken))
                .Filter(environmentIds, EnvironmentFilterExtensionMethods.FilterByIds)
                .FilterByPartialName(partialName)
                .FilterByTagTypes(type)
                .ToList();

            // An empty tag list means no tag filtering. Otherwise an environment is kept if it
            // carries any one of the requested tags, not all of them.
            if (environmentTags.Any())
            {
                // Each requested tag is expected as "set/tag", and only the second segment is
                // compared with TagId. For example, "Region/EU" becomes "EU". A value with no '/'
                // throws IndexOutOfRangeException here.
                var tagIds = environmentTags.Select(x => x.Split('/')[1]).ToHashSet();
                environments = environments
                    .Where(env => env.Tags.Any(tag => tagIds.Contains(tag.TagId)))
                    .ToList();
            }

            return environments;
        }

        /// <summary>
        /// Target filtering depends on the environments already chosen, so GetEnvironments must run
        /// first. Each request filter is applied in turn to the in-memory list.
        /// </summary>
        async Task<IReadOnlyList<DeploymentTarget>> GetFilteredTargets(MessageContracts.GetEnvironmentsSummaryRequestV2 request, IReadOnlyList<DeploymentEnvironmentBase> environments, IReadOnlyList<TagSet> tagSets,
            List<Tenant> tenantsThisUserCanSee,
            CancellationToken cancellationToken)
        {
            var machinePartialName = request.MachinePartialName;
            var roles = request.Roles;
            var shellNames = request.ShellNames;
            var isDisabled = request.IsDisabled;
            var healthStatus = request.HealthStatuses;
            var commStyle = request.CommStyles;
            var deploymentTargetTypes = request.DeploymentTargetTypes;
            var tenantIds = request.TenantIds;
            var tenantTags = request.TenantTags;
            var targetTags = request.TargetTags;
            // The surviving environment ids are put in a set. A target in several environments is
            // kept if any one of them passed the environment filters.
            var environmentIds = environments.Select(e => e.Id.ToDeploymentEnvironmentId()).ToHashSet();

            // This is a bit gnarly, but we need to call ToListAsync to hit the DB, and the extension methods to
            // filter by tag want an entity, not a queryable
            var targets = (await deploymentTargetDocumentStore.ApplyChecksToResultsOnly().WithFullTableCache().Query()
                    .ToListAsync(cancellationToken))
                .Where(t => t.EnvironmentIds.Overlaps(environmentIds))
                .FilterByPartialName(machinePartialName)
                .FilterByRoles(roles.ToArray())
                .FilterByShellNames(shellNames.ToArray())
                .FilterByHealthStatus(healthStatus.ToArray())
                .FilterByCommStyle(commStyle.ToArray())
                .FilterByDeploymentTargetTypes(deploymentTargetTypes.ToArray())
                .FilterByTenants(tenantIds.ToArray(), tenantsThisUserCanSee)
                .FilterByTenantTags(tenantTags.ToArray(), tagSets);
            
            if (targetTagSetsFeatureToggle.IsEnabled)
            {
                targets = targets.FilterByTargetTags(targetTags.ToArray());
            }
            
            // IsDisabled only switches the disabled filter on. When it is false, no filtering by
            // disabled state happens, so enabled and disabled targets are both returned.
            if (isDisabled)
            {
                // The in-memory sequence is wrapped with AsQueryable so that FilterByDisabled,
                // which works on a queryable, can run over it.
                targets = targets.AsQueryable().FilterByDisabled();
            }

            // The result is materialised once here. Handle enumerates the targets many times, and
            // without this the whole deferred filter chain would re-run on every pass.
            return targets.ToList();
        }

        public async Task<MessageContracts.GetEnvironmentsSummaryResponseV2> Handle(MessageContracts.GetEnvironmentsSummaryRequestV2 request, CancellationToken cancellationToken)
        {
            // The tag sets are loaded once and shared by the tenant-tag target filter and the
            // tenant/tag counter.
            var allTagSets = await tagSetDocumentStore.ApplyChecksToResultsOnly().WithFullTableCache().Query().ToListAsync(cancellationToken);
            // The tenant list is read with the user's permissions, so FilterByTenants and the
            // counter only work with tenants the user may see.
            var tenantsThisUserCanSeeQuery = await tenantDocumentStore.ApplyChecksToResultsOnly().WithFullTableCache().Query().ToListAsync(cancellationToken);
            // GetFilteredTargets and the counter both take a List<Tenant>, so the results are
            // copied into one.
            var tenantsThisUserCanSee = tenantsThisUserCanSeeQuery.ToList();

            var environments = await GetEnvironments(request.Ids, request.PartialName, request.EnvironmentTags, allTagSets, request.Type, cancellationToken);
            var targets = await GetFilteredTargets(request, environments, allTagSets, tenantsThisUserCanSee, cancellationToken);
            // The health lookup is built once over all filtered targets and reused for each
            // environment and for the overall totals.
            var machineStatusLookup = Octopus.Core.Features.Summary.SummaryHelpers.GetMachineHealthStatusLookup(targets);
            
            await tagTesterFactory.PreLoadTagsHack(cancellationToken);

            // The counter is built over the whole filtered target set. Both the per-environment
            // tenant/tag counts and the overall counts come from this one instance.
            var counter = new DeploymentTargetByTenantAndTagCounter(tenantsThisUserCanSee, allTagSets, targets, tagTesterFactory);

            var environmentSummaries = new List<MessageContracts.EnvironmentSummaryV2Resource>();
            foreach (var environment in environments)
            {
                var environmentResource = environment.ToBaseEnvironmentV2Resource();
                // Distinct ensures each target is counted at most once within this environment's
                // totals.
                var environmentTargets = targets.Where(x => x.EnvironmentIds.Contains(environment.Id.ToDeploymentEnvironmentId())).Distinct().ToList();
                // With HideEmptyEnvironments set, an environment that has no matching targets
                // after filtering is left out of the summaries. The overall totals are unaffected
                // because such an environment contributes no targets.
                if (request.HideEmptyEnvironments && !environmentTargets.Any())
                    continue;
                // The out parameters return this environment's machines that need a Calamari or a
                // Tentacle upgrade, and the return value says whether any Tentacle upgrade is
                // needed.
                var tentacleUpgradesRequired = SummaryHelpers.CheckIfTentacleUpgradesRequiredForMachines(environmentTargets, machineStatusLookup, out var machinesRequiringCalamariUpgrade, out var machinesRequiringTentacleUpgrade);
                var machinesInEnvironment = environmentTargets.Select(x => x.Id);
                var disabledMachinesInEnvironment = environmentTargets.Where(m => m.IsDisabled).Select(x => x.Id);
                var healthStatusSummaries = SummaryHelpers.GetMachineHealthStatusSummaries(environmentTargets, machineStatusLookup);
                var endpointSummaries = SummaryHelpers.GetMachineEndpointSummaries(environmentTargets);
                var targetSummaries = SummaryHelpers.GetDeploymentTargetSummaries(environmentTargets);

                var environmentSummary = new MessageContracts.EnvironmentSummaryV2Resource
                {
                    Environment = environmentResource,
                    TotalMachines = machinesInEnvironment.Count(),
                    TotalDisabledMachines = disabledMachinesInEnvironment.Count(),
                    MachineHealthStatusSummaries = healthStatusSummaries,
                    MachineEndpointSummaries = endpointSummaries,
                    MachineTenantSummaries = counter.GetEnvironmentTenantCount(environment.Id.ToDeploymentEnvironmentId()),
                    MachineTenantTagSummaries = counter.GetEnvironmentTagCount(environment.Id.ToDeploymentEnvironmentId()),
                    TentacleUpgradesRequired = tentacleUpgradesRequired,
                    MachineIdsForCalamariUpgrade = machinesRequiringCalamariUpgrade.ToArray(),
                    MachineIdsForTentacleUpgrade = machinesRequiringTentacleUpgrade.ToArray(),
                    DeploymentTargetSummaries = targetSummaries
                };
                environmentSummaries.Add(environmentSummary);
            }

            var machineHealthStatusSummaries = SummaryHelpers.GetMachineHealthStatusSummaries(targets, machineStatusLookup);
            var machineEndpointSummaries = SummaryHelpers.GetMachineEndpointSummaries(targets);
            var machineSummaries = SummaryHelpers.GetDeploymentTargetSummaries(targets);
            // The overall upgrade flag is true if at least one environment summary that was kept
            // reports a required Tentacle upgrade.
            var tentacleUpgradesRequiredOnAnEnvironment = environmentSummaries.Any(e => e.TentacleUpgradesRequired);
            // Distinct removes repeats that arise when one target sits in several environments and
            // so shows up in several per-environment lists.
            var machineIdsForCalamariUpgradeOnAnEnvironment = environmentSummaries.SelectMany(e => e.MachineIdsForCalamariUpgrade).Distinct().ToArray();

            // Totals come from the flat target list rather than from summing environments. For
            // example, a target in environments A and B counts 1 in A, 1 in B and 1 overall.
            return new MessageContracts.GetEnvironmentsSummaryResponseV2(targets.Count,
                targets.Count(x => x.IsDisabled),
                machineHealthStatusSummaries,
                machineEndpointSummaries,
                counter.GetOverallTenantCount(),
                counter.GetOverallTagCount(),
                environmentSummaries.Cast<MessageContracts.EnvironmentSummaryV2Resource>().ToList(),
                tentacleUpgradesRequiredOnAnEnvironment,
                machineIdsForCalamariUpgradeOnAnEnvironment,
                machineSummaries);
        }
    }
}
