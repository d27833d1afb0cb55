/*
 * Applies the shared VariableSetRestriction logic to library variables, passing the owner provider
 * and query executor straight to the base. Declares LibraryVariableSetEdit and
 * LibraryVariableSetView as applicable, with environment and tenant scoping.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    [ApplicableSpacePermissions(Permission.LibraryVariableSetEdit, Permission.LibraryVariableSetView, PermissionScoping.Environments | PermissionScoping.Tenants)]
    public class LibraryVariablesRestriction : VariableSetRestriction<LibraryVariables>
    {
        public LibraryVariablesRestriction(VariableSetOwnerProvider ownerProvider, IOctopusQueryExecutor queryExecutor) : base(ownerProvider, queryExecutor)
        {
        }
    }
}
