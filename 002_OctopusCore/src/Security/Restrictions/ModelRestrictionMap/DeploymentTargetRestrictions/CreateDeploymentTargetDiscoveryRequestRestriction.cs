/*
 * Allows a deployment target discovery request to be created only when the principal holds
 * MachineView in some scope. The authorization result is turned into a restriction result tagged
 * with that permission.
 */
using Octopus.Core.Features.Machines.Discovery;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.DeploymentTargetRestrictions
{
    [NoApplicableSpacePermissions]
    public class CreateDeploymentTargetDiscoveryRequestRestriction : SpaceDocumentRestriction<DeploymentTargetDiscoveryRequest>
    {
        public override RestrictionResult CanCreate(DeploymentTargetDiscoveryRequest model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The model is never read here; only the principal's MachineView grant decides the
            // outcome, so every request is judged the same way for a given principal.
            return principal.When
                .Using(Permission.MachineView)
                .ForAnyScope()
                .GetAuthorizationResult().ToRestrictionResult(Permission.MachineView);
        }
    }
}
