/*
 * For space-partition principals, the fixed permission is checked on the system principal obtained
 * through SwitchToSystemPrincipal, not within the space.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions;

public abstract class SpecificSystemPermissionOnlyRestrictionForSpaceDocument<TModel> : SpecificPermissionOnlyRestriction<TModel, ISpacePartitionPrincipal>
    where TModel : class
{
    protected SpecificSystemPermissionOnlyRestrictionForSpaceDocument(Permission permission) : base(permission)
    {
    }

    protected override ISystemPartitionPrincipal GetSystemPrincipal(ISpacePartitionPrincipal principal) => principal.SwitchToSystemPrincipal();
}
