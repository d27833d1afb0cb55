using System.Linq.Expressions;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArgoCDRestrictions;

public class ArgoCDApplicationSourceGitStateRestrictionFilter : ISpacePartitionRestrictionFilter<ArgoCDApplicationSourceGitState>
{
    const Permission ViewPermission = Permission.MachineView;
    /// <summary>
    /// Views are checked per record; a state with neither environment nor tenant is visible to
    /// everyone.
    /// </summary>
    public RestrictionResult ShouldInclude(ArgoCDApplicationSourceGitState model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        if (model.EnvironmentId == null &&
            model.TenantId == null)
        {
            return RestrictionResult.Allow();
        }

        var permissionBuilder = principal.When.Using(ViewPermission);
        // A missing environment or tenant means the grant must cover all of them, not that the
        // check is skipped.
        var scopedBuilder = model.EnvironmentId == null ? permissionBuilder.ForAllEnvironments() : permissionBuilder.ForEnvironment(model.EnvironmentId);
        scopedBuilder = model.TenantId == null ? scopedBuilder.ForAllTenants() : scopedBuilder.ForTenant(model.TenantId);
        return scopedBuilder.GetAuthorizationResult().ToRestrictionResult(ViewPermission);
    }
}
