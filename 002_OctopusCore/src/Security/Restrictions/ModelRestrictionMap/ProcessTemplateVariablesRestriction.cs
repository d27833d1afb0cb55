/*
 * Reuses the shared variable set restriction for process template variables, passing the owner
 * provider and query executor straight to the base. The attribute lists VariableEdit and
 * VariableView as the applicable space permissions, scopable by project, tenant and environment.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

[ApplicableSpacePermissions(
    Permission.VariableEdit,
    Permission.VariableView,
    PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
public class ProcessTemplateVariablesRestriction : VariableSetRestriction<ProcessTemplateVariables>
{
    public ProcessTemplateVariablesRestriction(VariableSetOwnerProvider ownerProvider,
        IOctopusQueryExecutor queryExecutor) : base(ownerProvider, queryExecutor)
    {
    }
}
