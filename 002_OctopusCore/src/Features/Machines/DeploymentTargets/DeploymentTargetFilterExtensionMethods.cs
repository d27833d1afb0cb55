/*
 * Narrows collections and queries of deployment targets by roles, environments, tenants, tenant
 * tags and target tags. Each filter returns its input unchanged when it has no usable criteria, so
 * filters can be chained without checking for each one. The IQueryable variants keep their
 * predicates as expressions so a LINQ provider can translate them. IsInEnvironment builds its
 * predicate by hand as an expression tree, and the in-memory environment overload compiles that
 * same tree. The CSV tenant overload splits its text and delegates to the array overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.TargetTags;
using Octopus.Core.Model.TagSets;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    public static class DeploymentTargetFilterExtensionMethods
    {
        public static IEnumerable<DeploymentTarget> FilterByRoles(this IEnumerable<DeploymentTarget> items, string[] roles)
        {
            // Null or empty roles mean no role filter; otherwise a target is kept when at least
            // one of its roles is in the list.
            if (roles != null && roles.Any())
                return items.Where(i => i.Roles.Overlaps(roles));
            return items;
        }

        public static IQueryable<DeploymentTarget> FilterByEnvironmentIds(this IQueryable<DeploymentTarget> items, DeploymentEnvironmentId[] environmentIds)
        {
            // A target matches if any requested id is among its EnvironmentIds, so several ids
            // widen the result rather than narrow it.
            if (!environmentIds.IsNullOrEmpty())
                return items.Where(i => environmentIds.Any(id => i.EnvironmentIds.Contains(id)));
            return items;
        }

        public static IQueryable<DeploymentTarget> FilterByEnvironment(this IQueryable<DeploymentTarget> items, DeploymentEnvironmentBase environment)
        {
            return items.Where(IsInEnvironment(environment));
        }

        public static IEnumerable<DeploymentTarget> FilterByEnvironment(this IEnumerable<DeploymentTarget> items, StaticDeploymentEnvironment environment)
        {
            // The tree is compiled on every call, and the resulting delegate runs in memory
            // against each item.
            return items.Where(IsInEnvironment(environment).Compile());
        }

        /// <summary>
        /// Builds deploymentTarget =&gt;
        /// deploymentTarget.EnvironmentIds.Contains(environment.Id.ToDeploymentEnvironmentId()).
        /// The environment is embedded as a constant, so its Id is read when the predicate runs,
        /// not when it is built. The reflection lookups assume EnvironmentIds is a
        /// HashSet&lt;DeploymentEnvironmentId&gt; and Id is a string, matching the method
        /// signatures requested here.
        /// </summary>
        public static Expression<Func<DeploymentTarget, bool>> IsInEnvironment(DeploymentEnvironmentBase environment)
        {
            var deploymentTarget = Expression.Parameter(typeof(DeploymentTarget), "deploymentTarget");

            return Expression.Lambda<Func<DeploymentTarget, bool>>(
                Expression.Call(
                    Expression.Property(deploymentTarget, typeof(DeploymentTarget).GetMethod("get_" + nameof(DeploymentTarget.EnvironmentIds), Array.Empty<Type>())),
                    typeof(HashSet<DeploymentEnvironmentId>).GetMethod("Contains", new[] { typeof(DeploymentEnvironmentId) }),
                    Expression.Call(
                        null,
                        typeof(CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentIdExtensionMethods).GetMethod(
                            nameof(CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentIdExtensionMethods.ToDeploymentEnvironmentId),
                            new[] { typeof(string) }),
                        Expression.Property(Expression.Constant(environment), typeof(DeploymentEnvironmentBase).GetMethod(
                            "get_" + nameof(DeploymentEnvironmentBase.Id), Array.Empty<Type>()))
                    )),
                deploymentTarget);
        }

        /// <summary>
        /// Filters the machines against a comma separated list of tenant ids. A machine will match if any of its tenant ids
        /// is in the list.
        /// </summary>
        /// <param name="machines">The machines to filter</param>
        /// <param name="tenantIdsCsv">A comma separated list of tenant ids</param>
        /// <param name="allTenants">All of the tenants</param>
        public static IEnumerable<DeploymentTarget> FilterByTenants(
            this IEnumerable<DeploymentTarget> machines,
            string? tenantIdsCsv,
            IReadOnlyCollection<Tenant> allTenants)
        {
            // A null CSV is treated as an empty string before splitting, so it reaches the array
            // overload instead of failing.
            var tenantIds = (tenantIdsCsv ?? string.Empty).SplitCsv().ToArray();
            return machines.FilterByTenants(tenantIds, allTenants);
        }

        public static IEnumerable<DeploymentTarget> FilterByTenants(this IEnumerable<DeploymentTarget> machines, string[]? tenantIds, IReadOnlyCollection<Tenant> allTenants)
        {
            // The ids are converted to a TenantId collection, and a machine is kept when any of
            // its tenant ids overlaps it.
            if (!tenantIds.IsNullOrEmpty())
                return machines.Where(m => m.TenantIds.Overlaps(tenantIds.ToReferenceCollection<TenantId>()));
            return machines;
        }

        public static IEnumerable<DeploymentTarget> FilterByTenantTags(this IEnumerable<DeploymentTarget> machines, string[]? tenantTags, IReadOnlyCollection<TagSet> allTagSets)
        {
            if (tenantTags.IsNullOrEmpty()) return machines;

            // Each requested tag is resolved against every tag in every tag set. The first tag
            // that matches it by canonical id or name supplies its canonical id; if no tag
            // matches, the raw text is kept as is and only matches targets whose tag converts to
            // that same text.
            var tagIds = tenantTags
                .Select(t => allTagSets.SelectMany(set => set.Tags).FirstOrDefault(tag => tag.IsMatch(t.ToTagCanonicalIdOrName()))?.CanonicalId.Value ?? t)
                .ToReferenceCollection<TagCanonicalId>();

            if (!tagIds.Any()) return machines;

            return machines.Where(m => m.TenantTags.Any(tag => tagIds.Contains(tag.ToTagCanonicalId())));
        }

        public static IEnumerable<DeploymentTarget> FilterByTargetTags(this IEnumerable<DeploymentTarget> targets, string[]? targetTags)
        {
            string[] validTags = targetTags?.Where(tag => !string.IsNullOrWhiteSpace(tag)).ToArray() ?? Array.Empty<string>();

            if (!validTags.Any()) return targets;

            // Only the TagId of each target tag is compared. For example, ["web", " "] becomes
            // ["web"], and a target is kept if any of its tags has TagId "web", while [" ", ""]
            // disables the filter.
            return targets.Where(t =>
                t.Tags.Any(tag => validTags.Contains(tag.TagId))
            );
        }

    }
}
