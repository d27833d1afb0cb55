/*
 * Controls access to ArgoCD application records. Viewing is decided by a restriction filter.
 * Creating, updating and deleting are allowed only when IsSystemRunner() holds for the principal,
 * and ToRestrictionResult turns that boolean into the result. None of the write checks use the
 * model or the query executor.
 */
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArgoCDRestrictions;

/// <summary>
/// Declares the four Machine permissions, with tenant and environment scoping, as the space
/// permissions that apply to this restriction.
/// </summary>
[ApplicableSpacePermissions(Permission.MachineCreate, Permission.MachineDelete, Permission.MachineEdit, Permission.MachineView,
    PermissionScoping.Tenants | PermissionScoping.Environments)]
public class ArgoCDApplicationRestriction : SpaceDocumentRestriction<ArgoCDApplication>
{   
    /// <summary>
    /// Each read of this property builds a new filter instance.
    /// </summary>
    public override IRestrictionFilter<ArgoCDApplication, ISpacePartitionPrincipal> CanViewFilters => new ArgoCDApplicationRestrictionFilter();

    /// <summary>
    /// CanView goes through CanViewFilters, so a single-record check and list filtering use the
    /// same rule.
    /// </summary>
    public override RestrictionResult CanView(ArgoCDApplication model, ISpacePartitionPrincipal principal, Core.RelationalStorage.IOctopusQueryExecutor queryExecutor)
        => CanViewFilters.ShouldInclude(model, principal, queryExecutor);

    /// <summary>
    /// No permission is consulted here: only the system-runner identity counts, so holding
    /// MachineCreate alone does not pass this method.
    /// </summary>
    public override RestrictionResult CanCreate(ArgoCDApplication model, ISpacePartitionPrincipal principal, Core.RelationalStorage.IOctopusQueryExecutor queryExecutor)
        => principal.IsSystemRunner().ToRestrictionResult();

    public override RestrictionResult CanUpdate(ArgoCDApplication model, ISpacePartitionPrincipal principal, Core.RelationalStorage.IOctopusQueryExecutor queryExecutor)
        => principal.IsSystemRunner().ToRestrictionResult();

    public override RestrictionResult CanDelete(ArgoCDApplication model, ISpacePartitionPrincipal principal, Core.RelationalStorage.IOctopusQueryExecutor queryExecutor)
        => principal.IsSystemRunner().ToRestrictionResult();
}
