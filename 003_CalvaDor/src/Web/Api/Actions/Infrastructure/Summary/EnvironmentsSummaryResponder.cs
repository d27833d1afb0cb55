/*
 * Builds a JSON summary of deployment targets grouped by environment, narrowed by query-string
 * filters. Execute opens one read transaction, loads tag sets and tenants, and keeps only the
 * tenants the caller can view. It then loads the selected environments, followed by the targets
 * inside them. GetEnvironments must run first, because the target query keeps only targets whose
 * environment ids overlap the chosen environments. The lookup from GetMachineHealthStatusLookup
 * and the tenant/tag counter are built once over all filtered targets, then reused for every
 * environment entry and for the overall totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Environments;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Data;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Api.Actions.Infrastructure.Summary
{
    /// <summary>
    /// Execute is the only entry point here; the two private helpers and the nested resource types
    /// exist only to serve it.
    /// </summary>
    public class EnvironmentsSummaryResponder : SummaryResponderBase<EnvironmentsSummaryResponder, DeploymentTarget>
    {
        readonly IOctopusRelationalStore store;
        private readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public EnvironmentsSummaryResponder(IOctopusRelationalStore store, ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.store = store;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        /// <summary>
        /// No action-level permission is demanded. Results are restricted per item instead, through
        /// the FilterForCanView calls on environments, targets and tenants.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        private IReadOnlyList<DeploymentEnvironment> GetEnvironments(IOctopusRelationalTransaction transaction)
        {
            // The dynamic Nancy query values are converted to string here and passed straight to
            // the Csv and partial-name filters.
            string ids = Request.Query.ids;
            string partialName = Request.Query.partialName;

            // The result is ordered by SortOrder and materialised to an array. It is enumerated
            // more than once, both for the id set in GetFilteredTargets and in Execute's loop, so
            // it must not stay a lazy query.
            return store.FullTableCache.ForReadingOnly
                .Get<DeploymentEnvironment>(transaction, null).FilterForCanView(singlePartitionPrincipal)
                .FilterByIdCsv(ids)
                .FilterByPartialName(partialName)
                .OrderBy(e => e.SortOrder)
                .ToArray();
        }

        private IReadOnlyList<DeploymentTarget> GetFilteredTargets(IOctopusRelationalTransaction transaction, 
            IReadOnlyList<DeploymentEnvironment> environments, IReadOnlyList<TagSet> tagSets, List<Octopus.Core.Model.Tenants.Tenant> tenantsThisUserCanSee)
        {
            string machinePartialName = Request.Query.machinePartialName;
            string roles = Request.Query.roles;
            // The dynamic query value is converted to bool.
            bool isDisabled = Request.Query.isDisabled;
            string healthStatuses = Request.Query.healthStatuses;
            string commStyles = Request.Query.commStyles;
            string tenantIds = Request.Query.tenantIds;
            string tenantTags = Request.Query.tenantTags;

            // A hash set keeps the Overlaps test cheap for each target. For example, a target in
            // Env-1 and Env-2 is kept when only Env-2 was selected.
            var environmentIds = environments.Select(e => e.Id).ToHashSet();
            
            // Each filter narrows the previous sequence. The tenant filter receives the tag sets,
            // wrapped in a DocumentList, and only the tenants this principal can view.
            var machines = store.FullTableCache.ForReadingOnly
                .Get<DeploymentTarget>(transaction.ApplyChecksToResultsOnly(), null).Where(t => t.EnvironmentIds.Overlaps(environmentIds))
                .FilterForCanView(singlePartitionPrincipal)
                .FilterByPartialName(machinePartialName)
                .FilterByRolesCsv(roles)
                .FilterByHealthStatusCsv(healthStatuses)
                .FilterByCommStyleCsv(commStyles)
                .FilterByTenants(transaction, tenantIds, tenantTags, new DocumentList<TagSet>(tagSets), tenantsThisUserCanSee);

            // When isDisabled is false, no filter is applied, so disabled targets are still
            // included; only true narrows the result to disabled targets.
            if (isDisabled)
                machines = machines.FilterByDisabled();

            // The list is materialised because Execute enumerates it many times: per environment,
            // for counts, and for the overall summaries.
            return machines.ToList();
        }

        protected override Response Execute()
        {
            using (var transaction =
                store.BeginTransaction(Nevermore.RetriableOperation.Select, "EnvironmentsSummaryResponder.Execute"))
            {
                // Tag sets and tenants come from a single cache call within the same transaction
                // that is used for the later queries.
                var (tagSets, tenants) = store.FullTableCache.ForReadingOnly.Get<TagSet, Core.Model.Tenants.Tenant>(transaction.ApplyChecksToResultsOnly());
                var tenantsThisUserCanSee = tenants.FilterForCanView(singlePartitionPrincipal).ToList();
                
                var environments = GetEnvironments(transaction);
                var filteredMachines = GetFilteredTargets(transaction, environments, tagSets, tenantsThisUserCanSee);
                var machineHealthStatusLookup = GetMachineHealthStatusLookup(filteredMachines);
                var machineTenantCounter = new DeploymentTargetByTenantAndTagCounter(tenantsThisUserCanSee, tagSets, filteredMachines);

                bool hideEmptyEnvironments = Request.Query.hideEmptyEnvironments;
                
                var environmentResults = new List<EnvironmentSummaryResource>();
                foreach (var environment in environments)
                {
                    var environmentResource = environment.ConvertTo<EnvironmentResource>(ResourceMapperMode.IncludeUnmappedProperties);
                    // A target attached to several environments appears in each of those
                    // environments' summaries. For example, a target in Env-1 and Env-2 adds 1 to
                    // both environments' TotalMachines, but only 1 to the overall TotalMachines.
                    var machines = filteredMachines.Where(x => x.EnvironmentIds.Contains(environment.Id)).Distinct().ToList();

                    // With hideEmptyEnvironments set, an environment with no matching targets is
                    // left out of EnvironmentSummaries entirely.
                    if (!hideEmptyEnvironments || machines.Any())
                    {
                        // Besides the returned flag, this fills machineIdsForCalamariUpgrade
                        // through the out parameter for this environment's targets.
                        var tentacleUpgradesRequired = CheckIfTentacleUpgradesRequiredForMachines(machines, machineHealthStatusLookup, out var machineIdsForCalamariUpgrade);
                        // Despite its name, activeMachineIds holds every target in the
                        // environment, so TotalMachines counts disabled targets as well.
                        var activeMachineIds = machines.Select(x => x.Id);
                        var disabledMachineIds = machines.Where(m => m.IsDisabled).Select(x => x.Id);

                        var machineHealthStatusSummaries = GetMachineHealthStatusSummaries(machines, machineHealthStatusLookup);
                        var machineEndpointSummaries = GetMachineEndpointSummaries(machines);
                        var tenantMachineCounts = machineTenantCounter.GetEnvironmentTenantCount(environment.Id);
                        var tenantTagMachineCounts = machineTenantCounter.GetEnvironmentTagCount(environment.Id);

                        var environmentSummaryResource = new EnvironmentSummaryResource
                        {
                            Environment = environmentResource,
                            TotalMachines = activeMachineIds.Count(),
                            TotalDisabledMachines = disabledMachineIds.Count(),
                            MachineHealthStatusSummaries = machineHealthStatusSummaries,
                            MachineEndpointSummaries = machineEndpointSummaries,
                            MachineTenantSummaries = tenantMachineCounts,
                            MachineTenantTagSummaries = tenantTagMachineCounts,
                            TentacleUpgradesRequired = tentacleUpgradesRequired,
                            MachineIdsForCalamariUpgrade = machineIdsForCalamariUpgrade.ToArray()
                        };

                        environmentResults.Add(environmentSummaryResource);
                    }
                }

                // The overall summaries are computed from filteredMachines directly rather than
                // summed from the environment entries, so a target in several environments is
                // counted once.
                var machineHealthStatusSummaries1 = GetMachineHealthStatusSummaries(filteredMachines, machineHealthStatusLookup);
                var machineEndpointSummaries1 = GetMachineEndpointSummaries(filteredMachines);
                var tenantSummaries = machineTenantCounter.GetOverallTenantCount();
                var tenantTagSummaries = machineTenantCounter.GetOverallTagCount();

                // The overall upgrade flag and ids are derived from the environment entries only.
                // Distinct removes the repeated ids of targets that belong to several
                // environments.
                var tentacleUpgradesRequired1 = environmentResults.Any(e => e.TentacleUpgradesRequired);
                var machineIdsForCalamariUpgrade1 = environmentResults.SelectMany(e => e.MachineIdsForCalamariUpgrade).Distinct().ToArray();
                
                return Response.AsOctopusJson(new EnvironmentsSummaryResource()
                {
                    TotalMachines = filteredMachines.Count,
                    TotalDisabledMachines = filteredMachines.Count(x => x.IsDisabled),
                    MachineHealthStatusSummaries = machineHealthStatusSummaries1,
                    MachineEndpointSummaries = machineEndpointSummaries1,
                    MachineTenantSummaries = tenantSummaries,
                    MachineTenantTagSummaries = tenantTagSummaries,
                    EnvironmentSummaries = environmentResults,
                    TentacleUpgradesRequired = tentacleUpgradesRequired1,
                    MachineIdsForCalamariUpgrade = machineIdsForCalamariUpgrade1
                });
            }
        }

        /// <summary>
        /// This is the top-level JSON body: totals across all filtered targets, plus one entry per
        /// environment that was not hidden.
        /// </summary>
        internal class EnvironmentsSummaryResource
        {
            public int TotalMachines { get; set; }
            public int TotalDisabledMachines { get; set; }
            /// <summary>
            /// Each summary dictionary maps a string key to a target count.
            /// </summary>
            public Dictionary<string, int> MachineHealthStatusSummaries { get; set; }
            public Dictionary<string, int> MachineEndpointSummaries { get; set; }
            public Dictionary<string, int> MachineTenantSummaries { get; set; }
            public Dictionary<string, int> MachineTenantTagSummaries { get; set; }
            public List<EnvironmentSummaryResource> EnvironmentSummaries { get; set; }
            public bool TentacleUpgradesRequired { get; set; }
            public string[] MachineIdsForCalamariUpgrade { get; set; }
        }

        /// <summary>
        /// This is one environment's entry, holding the same kinds of counts limited to targets in
        /// that environment.
        /// </summary>
        internal class EnvironmentSummaryResource
        {
            public EnvironmentResource Environment { get; set; }
            public int TotalMachines { get; set; }
            public int TotalDisabledMachines { get; set; }
            public Dictionary<string, int> MachineHealthStatusSummaries { get; set; }
            public Dictionary<string, int> MachineEndpointSummaries { get; set; }
            public Dictionary<string, int> MachineTenantSummaries { get; set; }
            public Dictionary<string, int> MachineTenantTagSummaries { get; set; }
            public bool TentacleUpgradesRequired { get; set; }
            public string[] MachineIdsForCalamariUpgrade { get; set; }
        }
    }
}
