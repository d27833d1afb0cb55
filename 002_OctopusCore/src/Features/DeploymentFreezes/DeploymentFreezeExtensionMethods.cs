/*
 * Decides which deployment freezes are in force at a given moment, and optionally which of them
 * cover a given project and environment, or a given tenant, project and environment. Each public
 * GetActive overload runs the same pipeline. During keeps freezes whose window contains the time.
 * NotIgnored, where an ignore source is passed, drops freezes whose ids it lists. InScope keeps
 * the freezes whose scope matches. During loads the whole query into memory, so all later
 * filtering runs in memory, not in the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Releases.Deployments;
using Octopus.Core.Model.DeploymentFreezes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.DeploymentFreezes
{
    public static class DeploymentFreezeExtensionMethods
    {
        public static IReadOnlyCollection<DeploymentFreeze> GetActive(this IQueryable<DeploymentFreeze> query, DateTimeOffset time)
        {
            return query
                .During(time)
                .ToList();
        }

        /// <summary>
        /// Only ProjectEnvironmentScope is checked here, so tenant-scoped entries in
        /// TenantProjectEnvironmentScope play no part in the non-tenant overloads.
        /// </summary>
        public static IReadOnlyCollection<DeploymentFreeze> GetActive(this IQueryable<DeploymentFreeze> query, DateTimeOffset time, ProjectId projectId, DeploymentEnvironmentId environmentId)
        {
            return query
                .During(time)
                .ToList()
                .InScope(projectId, environmentId)
                .ToList();
        }

        public static IReadOnlyCollection<DeploymentFreeze> GetActive(this IQueryable<DeploymentFreeze> query, DateTimeOffset time, ProjectId projectId, DeploymentEnvironmentId environmentId, IShouldIgnoreDeploymentFreezes shouldIgnoreDeploymentFreezes)
        {
            return query
                .During(time)
                .NotIgnored(shouldIgnoreDeploymentFreezes)
                .ToList()
                .InScope(projectId, environmentId)
                .ToList();
        }

        /// <summary>
        /// The tenant overloads test only TenantProjectEnvironmentScope, so a freeze scoped to this
        /// project and environment without a matching tenant entry is not returned.
        /// </summary>
        public static IReadOnlyCollection<DeploymentFreeze> GetActive(this IQueryable<DeploymentFreeze> query, DateTimeOffset time, TenantId tenantId, ProjectId projectId, DeploymentEnvironmentId environmentId, IShouldIgnoreDeploymentFreezes shouldIgnoreDeploymentFreezes)
        {
            return query
                .During(time)
                .NotIgnored(shouldIgnoreDeploymentFreezes)
                .ToList()
                .InScope(tenantId, projectId, environmentId)
                .ToList();
        }

        public static IReadOnlyCollection<DeploymentFreeze> GetActive(this IQueryable<DeploymentFreeze> query, DateTimeOffset time, TenantId tenantId, ProjectId projectId, DeploymentEnvironmentId environmentId)
        {
            return query
                .During(time)
                .ToList()
                .InScope(tenantId, projectId, environmentId)
                .ToList();
        }

        /// <summary>
        /// A freeze with a recurring schedule is active when the schedule says so. Otherwise it is
        /// active strictly between StartDate and EndDate, with both ends excluded: for a
        /// 10:00–12:00 window, a time of exactly 12:00 does not count. The query is materialised
        /// first, so this test runs in memory over every stored freeze.
        /// </summary>
        static IQueryable<DeploymentFreeze> During(this IQueryable<DeploymentFreeze> query, DateTimeOffset time)
            => query.ToList()
                .Where(freeze => (freeze.RecurringSchedule?.IsWithinSchedule(time, freeze.StartDate, freeze.EndDate)) ?? (freeze.StartDate < time && freeze.EndDate > time))
                .AsQueryable();

        /// <summary>
        /// Removes any freeze whose Id appears in the caller's Ignore collection; an empty
        /// collection removes nothing.
        /// </summary>
        static IQueryable<DeploymentFreeze> NotIgnored(this IQueryable<DeploymentFreeze> query, IShouldIgnoreDeploymentFreezes shouldIgnoreDeploymentFreezes)
            => query.Where(f => !shouldIgnoreDeploymentFreezes.Ignore.Contains(f.Id));

        /// <summary>
        /// Matches when some scope entry has the project as its key and lists the environment among
        /// its values; a freeze with an empty scope never matches.
        /// </summary>
        static IEnumerable<DeploymentFreeze> InScope(this IEnumerable<DeploymentFreeze> freezes, ProjectId projectId, DeploymentEnvironmentId environmentId)
            => freezes
                .Where(f => f.ProjectEnvironmentScope
                    .Any(scope => scope.Key.Equals(projectId)
                                  && scope.Value.Contains(environmentId)));

        static IEnumerable<DeploymentFreeze> InScope(this IEnumerable<DeploymentFreeze> freezes, TenantId tenantId, ProjectId projectId, DeploymentEnvironmentId environmentId)
            => freezes
                .Where(f => f.TenantProjectEnvironmentScope
                    .Any(scope => scope.TenantId.Equals(tenantId)
                                  && scope.ProjectId.Equals(projectId)
                                  && scope.EnvironmentId.Equals(environmentId)));
    }

    public static class DeploymentFreezeFilterExtensionMethods
    {
        /// <summary>
        /// Only the name part of the overview filter is applied, as a partial name match.
        /// </summary>
        public static IQueryable<DeploymentFreeze> FilterBy(this IQueryable<DeploymentFreeze> query, Bff.MessageContracts.DeploymentFreezeOverviewFilter filter)
            => query.FilterByPartialName(filter.FilterByName);
    }
}
