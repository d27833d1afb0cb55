/*
 * Registers the custom restriction class as the rule set for ArgoCD application source git states,
 * keyed by their id type, in the space-scoped restriction configuration.
 */
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArgoCDRestrictions;

public class ArgoCDApplicationSourceGitStateRestrictionDefinition : SpaceDocumentRestrictionDefinition<ArgoCDApplicationSourceGitState, ArgoCDApplicationSourceGitStateId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ArgoCDApplicationSourceGitState, ArgoCDApplicationSourceGitStateId> restrictionBuilder)
    {
        return restrictionBuilder.AddCustomRestriction<ArgoCDApplicationSourceGitStateRestriction>();
    }
}
