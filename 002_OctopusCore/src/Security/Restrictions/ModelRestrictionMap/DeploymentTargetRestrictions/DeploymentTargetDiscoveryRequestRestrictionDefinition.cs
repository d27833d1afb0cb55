/*
 * Wires DeploymentTargetDiscoveryRequest documents in a space to
 * CreateDeploymentTargetDiscoveryRequestRestriction, which gates creation on MachineView. No
 * conventional view, edit or delete rules are added in this definition.
 */
using Octopus.Core.Features.Machines.Discovery;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.DeploymentTargetRestrictions
{
    public class DeploymentTargetDiscoveryRequestRestrictionDefinition : SpaceDocumentRestrictionDefinition<DeploymentTargetDiscoveryRequest, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DeploymentTargetDiscoveryRequest, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<CreateDeploymentTargetDiscoveryRequestRestriction>();
        }
    }
}
