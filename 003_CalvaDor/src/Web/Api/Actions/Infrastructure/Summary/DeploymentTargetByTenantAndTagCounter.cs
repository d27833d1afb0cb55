/*
 * Counts deployment targets per visible tenant and per tenant tag, either across all environments
 * or for one environment. The constructor does all the matching once and stores the per-tenant and
 * per-tag results. Each public getter only reads those stored results, so a getter can be called
 * any number of times in any order. Every getter returns a fresh dictionary that starts with a
 * zero for each tenant or known tag.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.CoreUtilities.Extensions;

namespace CalvaDor.Web.Api.Actions.Infrastructure.Summary
{
    public class DeploymentTargetByTenantAndTagCounter
    {
        readonly IReadOnlyList<Tenant> tenantsThisUserCanSee;
        readonly TenantMachineCount[] tenantMachineCounts;
        readonly TagMachineCount[] tagMachineCounts;
        readonly HashSet<string> allTags;

        public DeploymentTargetByTenantAndTagCounter(IReadOnlyList<Tenant> tenantsThisUserCanSee, IReadOnlyList<TagSet> allTagSets, IReadOnlyList<DeploymentTarget> targetsToCount)
        {
            this.tenantsThisUserCanSee = tenantsThisUserCanSee;
            // Only used to seed tag results with zero, so tags with no matching targets still
            // appear in the output.
            allTags = allTagSets.SelectMany(s => s.Tags).Select(t => t.Id).ToHashSet();

            // Tests every visible tenant against every target. Each matching pair is then expanded
            // once per environment of the target and grouped by (tenant, environment). A target
            // with no environment ids is never counted, even if it matches.
            tenantMachineCounts = tenantsThisUserCanSee
                .Select(t => new
                {
                    t,
                    tester = new TenantTagTester(t)
                })
                .SelectMany(a => targetsToCount, (a, m) => new
                {
                    a,
                    m
                })
                .Where(a => a.a.tester.AreRulesSatisfied(a.m.TenantIds, a.m.TenantTags, useTenantTagRolesAsTags: true)
                )
                .SelectMany(a => a.m.EnvironmentIds, (a, e) => new
                {
                    a,
                    e
                })
                .GroupBy(a => (a.a.t.Id, e: a.e), a => a.a.m.Id)
                .Select(g => new TenantMachineCount
                {
                    TenantId = g.Key.Id,
                    EnvironmentId = g.Key.e,
                    MachineIds = g.ToArray(),
                })
                .ToArray();

            // For each tenant tag, this merges the machine lists of all tenants carrying it, per
            // environment, with duplicates removed. Example: tenants T1 and T2 both carry tag X
            // and both match machine M in environment E. Tag X then gets one entry (E, [M]), not
            // two.
            tagMachineCounts = tenantsThisUserCanSee
                .SelectMany(tenant => tenant.TenantTags, (tenant, tag) => new {tenant, tag})
                .GroupBy(a => a.tag, a => a.tenant.Id)
                .Select(g => new TagMachineCount
                {
                    TagId = g.Key,
                    MachinesByEnvironment = tenantMachineCounts
                        .Where(c => g.Contains(c.TenantId))
                        .GroupBy(c => c.EnvironmentId)
                        .Select(eg => (eg.Key, eg.SelectMany(x => x.MachineIds).Distinct().ToArray()))
                        .ToArray()
                })
                .ToArray();
        }

        /// <summary>
        /// A machine matched in several environments for one tenant shows up in several rows.
        /// Distinct counts it once: M in environments A and B gives the tenant a count of 1.
        /// </summary>
        public Dictionary<string, int> GetOverallTenantCount()
        {
            var resultDictionary = tenantsThisUserCanSee.ToDictionary(t => t.Id, t => 0);
            var groupedByTenant = tenantMachineCounts.GroupBy(c => c.TenantId);

            foreach (var tenantGrouping in groupedByTenant)
            {
                resultDictionary[tenantGrouping.Key] = tenantGrouping
                    .SelectMany(t => t.MachineIds)
                    .Distinct()
                    .Count();
            }

            return resultDictionary;
        }

        /// <summary>
        /// There is at most one row per tenant and environment, so assigning the count here never
        /// overwrites another row's value. Tenants with no row for this environment stay at 0.
        /// </summary>
        public Dictionary<string, int> GetEnvironmentTenantCount(string environmentId)
        {
            var resultDictionary = tenantsThisUserCanSee.ToDictionary(t => t.Id, t => 0);

            foreach (var item in tenantMachineCounts.Where(c => c.EnvironmentId == environmentId))
            {
                resultDictionary[item.TenantId] = item.MachineIds.Length;
            }

            return resultDictionary;
        }

        public Dictionary<string, int> GetOverallTagCount()
        {
            var resultDictionary = allTags.ToDictionary(t => t, t => 0);

            // The indexer setter adds a key, so a tenant tag that is missing from allTagSets still
            // gets an entry here.
            foreach (var tagCount in tagMachineCounts)
            {
                resultDictionary[tagCount.TagId] = tagCount.MachinesByEnvironment
                    .SelectMany(c => c.Item2)
                    .Distinct()
                    .Count();
            }

            return resultDictionary;
        }

        /// <summary>
        /// Filters to the environment before removing duplicates. A tag whose tenants match nothing
        /// in this environment is set to 0.
        /// </summary>
        public Dictionary<string, int> GetEnvironmentTagCount(string environmentId)
        {
            var resultDictionary = allTags.ToDictionary(t => t, t => 0);

            foreach (var tagCount in tagMachineCounts)
            {
                resultDictionary[tagCount.TagId] = tagCount.MachinesByEnvironment
                    .Where(c => c.Item1 == environmentId)
                    .SelectMany(m => m.Item2)
                    .Distinct()
                    .Count();
            }

            return resultDictionary;
        }

        /// <summary>
        /// One row per tenant and environment pair, listing the ids of the targets that matched
        /// that tenant in that environment.
        /// </summary>
        class TenantMachineCount
        {
            public string TenantId { get; set; }
            public string EnvironmentId { get; set; }
            public string[] MachineIds { get; set; }
        }

        class TagMachineCount
        {
            /// <summary>
            /// This is not an actual tag for a machine.
            /// This is an actual tag for a tenant, whose tags define a set of machines it's restricted to deploy to.
            /// To ensure generated machine count <= avail machine count, we need to calculate count at the machine level.
            /// </summary>
            public string TagId { get; set; }
            /// <summary>
            /// Each pair is an environment id and the distinct ids of machines that the tag's
            /// tenants matched in that environment.
            /// </summary>
            public IReadOnlyList<(string, string[])> MachinesByEnvironment { get; set; }
        }
    }
}
