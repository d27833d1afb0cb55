/*
 * Registers ArgoCD applications, keyed by ArgoCDApplicationId, with space restrictions using only
 * the custom ArgoCDApplicationRestriction, with no conventional permission mapping added.
 */
using Octopus.Core.Model.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArgoCDRestrictions;

public class ArgoCDApplicationRestrictionDefinition : SpaceDocumentRestrictionDefinition<ArgoCDApplication, ArgoCDApplicationId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ArgoCDApplication, ArgoCDApplicationId> restrictionBuilder)
    {
        return restrictionBuilder
            .AddCustomRestriction<ArgoCDApplicationRestriction>();
    }
}
