/*
 * Lazy LINQ filters that narrow a sequence of deployment targets by viewer permissions, by roles
 * or environment IDs given as comma-separated text, by one environment, or by tenants chosen
 * through IDs and tags. Each returns a deferred query, so filters can be chained and are evaluated
 * only when the result is enumerated. The CSV filters treat an empty list as no filter. The tenant
 * filter can reduce the result to nothing when the given tags match no tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using CalvaDor.MessageContracts;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Machines
{
    public static class DeploymentTargetFilterExtensions
    {        
        /// <summary>
        /// Keeps a target when the principal may view at least one of its environments.
        /// </summary>
        public static IEnumerable<DeploymentTarget> FilterForCanViewEnvironment(this IEnumerable<DeploymentTarget> items, Model.Users.ISinglePartitionPrincipal principal)
        {
            return items.Where(m => m.EnvironmentIds.Any(e => principal.IsAuthorizedFor(Permission.EnvironmentView, e)));
        }

        public static IEnumerable<DeploymentTarget> FilterForCanView(this IEnumerable<DeploymentTarget> items, Model.Users.ISinglePartitionPrincipal principal)
        {
            // Environment view is required first, then machine view. A tenanted target needs
            // machine view for at least one environment and tenant pair, and an untenanted one
            // needs it for at least one environment.
            return items.FilterForCanViewEnvironment(principal).Where (m =>
            {
                if (!m.TenantIds.None()) //When filtering on environments we need to check all of the environments for the machine
                {
                    //this logic is not perfect - it should check machine/tenant as a pair.
                    //to do that the entire index of permission model needs to change to support an infinity large permission space
                    return m.EnvironmentIds.SelectMany(e => m.TenantIds, (e, t) => new { e, t })
                        .Where(a => principal.IsAuthorizedFor(Permission.MachineView, a.e, a.t)).Select(a => 1).Any();
                }
                
                return m.EnvironmentIds.Any(e => principal.IsAuthorizedFor(Permission.MachineView, e));
            });
        }

        public static IEnumerable<DeploymentTarget> FilterByRolesCsv(this IEnumerable<DeploymentTarget> items, string csv)
        {
            // An empty roles list leaves the sequence unchanged. Otherwise a target is kept when
            // it shares at least one role with the list.
            var roles = csv.SplitCsv();
            if (roles.Any())
                items = items.Where(i => i.Roles.Overlaps(roles));
            return items;
        }

        public static IEnumerable<DeploymentTarget> FilterByEnvironmentIdCsv(this IEnumerable<DeploymentTarget> items, string csv)
        {
            // Same rule as the roles filter, applied to environment IDs.
            var environments = csv.SplitCsv();
            if (environments.Any())
                items = items.Where(i => i.EnvironmentIds.Overlaps(environments));
            return items;
        }

        public static IEnumerable<DeploymentTarget> FilterByEnvironment(this IEnumerable<DeploymentTarget> items, Model.Environments.DeploymentEnvironment environment)
        {
            return items.Where(i => i.EnvironmentIds.Contains(environment.Id));
        }

        public static IEnumerable<DeploymentTarget> FilterByTenants(
            this IEnumerable<DeploymentTarget> machines,
            IRelationalTransaction transaction,
            string tenantIdsCsv,
            string tenantTagsCsv,
            IDocumentList<Model.TagSets.TagSet> allTagSets,
            List<Tenant> allTenants)
        {
            // Tenant IDs are collected from both the ID list and the tags, so a target that
            // applies to a tenant from either source is kept.
            ReferenceCollection tenantIds = new ReferenceCollection();
            
            if (!string.IsNullOrWhiteSpace(tenantIdsCsv))
            {
                var tenantIdValues = tenantIdsCsv.SplitCsv();
                tenantIds.AddRangeUnique(tenantIdValues);
            }

            if (!string.IsNullOrWhiteSpace(tenantTagsCsv))
            {
                var tagNameMapper = new CanonicalTagNameMapper(allTagSets);
                var tenantTagMatcher = new TenantTagMatcher(transaction, tagNameMapper);
                
                // Each tag value that matches an existing set and tag by formatted name,
                // case-insensitively, is passed through unchanged; anything else is taken as a tag
                // ID and mapped to its canonical name.
                var tenantTags = tenantTagsCsv.Split(',').Select(
                    t => allTagSets.Value.Any(
                        set => set.Tags.Any(
                            tag => CanonicalTagName.FromParts(set.Name, tag.Name).FormattedName.Equals(t, StringComparison.InvariantCultureIgnoreCase)))
                        ? t
                        : tagNameMapper.GetCanonicalTagNameFromTagId(t))
                    .ToArray();
                
                // Entries that the matcher marks as matched supply their keys as tenant IDs.
                var tenantIdsToAdd = tenantTagMatcher.MatchTenantsWithTags(null, tenantTags, allTenants)
                    .Where(v => v.Value.IsMatched)
                    .Select(v => v.Key)
                    .ToList();
                
                // A tag filter that matches no tenant yields no targets at all, rather than being
                // ignored.
                if (!tenantIdsToAdd.Any())
                    return Enumerable.Empty<DeploymentTarget>();
                
                tenantIds.AddRangeUnique(tenantIdsToAdd);
            }

            // With neither IDs nor tags, the targets pass through unfiltered.
            if (tenantIds.Any())
            {
                // Only IDs found in allTenants get a tester. A list made only of unknown IDs
                // leaves no tester and therefore no target.
                var tenantTesters = allTenants.Where(tenant => tenantIds.Contains(tenant.Id)).Select(t => new TenantTagTester(t)).ToArray();
                machines = machines.Where(m => tenantTesters.Any(m.AppliesToTenant));
            }

            return machines;
        }
    }
}
