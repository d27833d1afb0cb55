/*
 * Sets access rules for Argo CD gateway documents in a space. Gateways reuse the machine view,
 * edit, create and delete permissions rather than having their own. Scoping is by the environments
 * and tenants listed on each gateway.
 */
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ArgoCDGatewayRestrictionDefinition : SpaceDocumentRestrictionDefinition<ArgoCDGateway, ArgoCDGatewayId>
{
    protected override IConfigurationComplete ConfigureRestriction(
        ISpaceRestrictionBuilder<ArgoCDGateway, ArgoCDGatewayId> restrictionBuilder)
    {
        return
            restrictionBuilder.AddConventionalRestriction(
                convention => convention
                              .View(Permission.MachineView)
                              .Edit(Permission.MachineEdit)
                              .Create(Permission.MachineCreate)
                              .Delete(Permission.MachineDelete),
                scoping => scoping
                           .Environments(g => g.EnvironmentIds)
                           .Tenants(g => g.TenantIds));
    }
}
