using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArgoCDRestrictions;
/// <summary>
/// Create, edit and delete permissions are listed for scoping, but the overrides below only allow
/// the system runner to change records.
/// </summary>
[ApplicableSpacePermissions(Permission.MachineCreate,
    Permission.MachineDelete,
    Permission.MachineEdit,
    Permission.MachineView,
    PermissionScoping.Environments | PermissionScoping.Tenants)]
public class ArgoCDApplicationSourceGitStateRestriction(): SpaceDocumentRestriction<ArgoCDApplicationSourceGitState>
{
    /// <summary>
    /// A new filter is built on each access; viewing uses the same rules as query filtering.
    /// </summary>
    public override IRestrictionFilter<ArgoCDApplicationSourceGitState, ISpacePartitionPrincipal> CanViewFilters => new ArgoCDApplicationSourceGitStateRestrictionFilter();
    public override RestrictionResult CanView(ArgoCDApplicationSourceGitState model, ISpacePartitionPrincipal principal,
        IOctopusQueryExecutor queryExecutor)
    {
        return CanViewFilters.ShouldInclude(model, principal, queryExecutor);
    }
    /// <summary>
    /// Ordinary users never create states, whatever machine permissions they hold.
    /// </summary>
    public override RestrictionResult CanCreate(ArgoCDApplicationSourceGitState model, ISpacePartitionPrincipal principal,
        IOctopusQueryExecutor queryExecutor)
    {
        // For now, only the system runner can create ArgoCD application source git states
        return principal.IsSystemRunner().ToRestrictionResult();
    }

    public override RestrictionResult CanUpdate(ArgoCDApplicationSourceGitState model, ISpacePartitionPrincipal principal,
        IOctopusQueryExecutor queryExecutor)
    {
        // For now, only the system runner can update ArgoCD application source git states
        return principal.IsSystemRunner().ToRestrictionResult();
    }

    public override RestrictionResult CanDelete(ArgoCDApplicationSourceGitState model, ISpacePartitionPrincipal principal,
        IOctopusQueryExecutor queryExecutor)
    {
        // For now, only the system runner can delete ArgoCD application source git states
        return principal.IsSystemRunner().ToRestrictionResult();
    }
}
