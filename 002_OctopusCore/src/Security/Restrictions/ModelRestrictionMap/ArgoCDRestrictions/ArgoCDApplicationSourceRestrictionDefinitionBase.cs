/*
 * Sets access rules for ArgoCD application sources. Anyone with MachineView may view them, but
 * only the system may create, edit or delete them. Access is scoped by each source's environment
 * and tenant.
 */
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArgoCDRestrictions;

public abstract class ArgoCDApplicationSourceRestrictionDefinitionBase<T> : SpaceDocumentRestrictionDefinition<T, ArgoCDApplicationSourceId> where T: ArgoCDApplicationSource
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<T, ArgoCDApplicationSourceId> restrictionBuilder)
    {
        return restrictionBuilder.AddConventionalRestriction(convention => convention.View(Permission.MachineView)
            .OnlySystemCanEdit()
            .OnlySystemCanCreate()
            .OnlySystemCanDelete(), scoping => scoping.Environment(a => a.EnvironmentId).Tenant(a => a.TenantId));
    }
}

/// <summary>
/// Applies the shared rules to the base source type itself.
/// </summary>
public class ArgoCDApplicationSourceRestrictionDefinition : ArgoCDApplicationSourceRestrictionDefinitionBase<ArgoCDApplicationSource>
{
}
