/*
 * Reports whether a subject restricts access by at least one project, environment, tenant or
 * project group id.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;

namespace Octopus.Core.Features.ScopedUserRoles
{
    public static class CanHaveScopeRestrictionsExtensionMethods
    {
        public static bool HasScopeRestrictions(this ICanHaveScopeRestrictions subject)
        {
            return subject.ProjectIds.Any() || subject.EnvironmentIds.Any() || subject.TenantIds.Any() || subject.ProjectGroupIds.Any();
        }
    }
}
