/*
 * Binds the generic variable-set restriction to VariableSet, passing the owner provider and query
 * executor straight through, and declares which space permissions apply.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    /// <summary>
    /// Project variable permissions may be scoped by project, tenant and environment; library
    /// variable set permissions only by tenant and environment.
    /// </summary>
    [ApplicableSpacePermissions(
        Permission.VariableEdit,
        Permission.VariableView,
        PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)
    ]
    [ApplicableSpacePermissions(
        Permission.LibraryVariableSetEdit,
        Permission.LibraryVariableSetView,
        PermissionScoping.Tenants | PermissionScoping.Environments)
    ]
    public class VariableSetRestriction : VariableSetRestriction<VariableSet>
    {
        public VariableSetRestriction(VariableSetOwnerProvider ownerProvider, RelationalStorage.IOctopusQueryExecutor queryExecutor) : base(ownerProvider, queryExecutor)
        {
        }
    }
}
