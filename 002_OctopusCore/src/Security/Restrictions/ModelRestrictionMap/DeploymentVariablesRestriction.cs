/*
 * Binds the shared variable-set restriction logic to DeploymentVariables. The attribute declares
 * VariableEdit and VariableView as the applicable space permissions, scoped by projects, tenants
 * and environments.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

[ApplicableSpacePermissions(Permission.VariableEdit, Permission.VariableView, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
public class DeploymentVariablesRestriction : VariableSetRestriction<DeploymentVariables>
{
    /// <summary>
    /// Passes the owner provider and query executor straight to the base class; this type adds no
    /// behaviour of its own.
    /// </summary>
    public DeploymentVariablesRestriction(VariableSetOwnerProvider ownerProvider, IOctopusQueryExecutor queryExecutor) : base(ownerProvider, queryExecutor)
    {
    }
}
