using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions
{
    /// <summary>
    /// Finds <see cref="PermissionEscalation"/>s that enable users to elevate their permissions
    /// that are a result of changes to their <see cref="UserRole"/>s or <see cref="ScopedUserRole"/>s
    /// </summary>
    public interface IAccessEscalationEvaluator
    {
        /// <summary>
        /// Checks one changed role. A non-empty result lists the permissions that escalate access.
        /// </summary>
        IEnumerable< PermissionEscalation> GetPermissionsThatResultedInEscalation(IOctopusQueryExecutor queryExecutor ,ISystemPartitionPrincipal principal, UserRole changedUserRole);
          /// <summary>
          /// The same check across a list of scoped roles, done in one call through the given
          /// executor.
          /// </summary>
          IEnumerable< PermissionEscalation> GetPermissionsThatResultedInEscalation(IOctopusQueryExecutor queryExecutor ,  ISystemPartitionPrincipal principal, List<ScopedUserRole> affectedScopedUserRoles);
    }
}
