/*
 * For system-partition principals, the principal is already at system level, so the fixed
 * permission is checked on it directly, with no conversion.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions;

public abstract class SpecificSystemPermissionOnlyRestrictionForSystemDocument<TModel>: SpecificPermissionOnlyRestriction<TModel, ISystemPartitionPrincipal>
    where TModel : class
{
    protected SpecificSystemPermissionOnlyRestrictionForSystemDocument(Permission permission) : base(permission)
    {
    }

    protected override ISystemPartitionPrincipal GetSystemPrincipal(ISystemPartitionPrincipal principal) => principal;
}
