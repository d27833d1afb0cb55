/*
 * Restricts project variable sets through the shared variable-set restriction logic. The attribute
 * declares VariableEdit and VariableView, scoped by project, tenant and environment. The
 * constructor only forwards its dependencies to the base class.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Diagnostics;
using Serilog;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    [ApplicableSpacePermissions(Permission.VariableEdit, Permission.VariableView,
        PermissionScoping.Projects
        | PermissionScoping.Tenants
        | PermissionScoping.Environments)]
    public class ProjectVariablesRestriction : VariableSetRestriction<ProjectVariables>
    {
        public ProjectVariablesRestriction(VariableSetOwnerProvider ownerProvider, IOctopusQueryExecutor queryExecutor) : base(ownerProvider, queryExecutor)
        {
        }
    }
}
