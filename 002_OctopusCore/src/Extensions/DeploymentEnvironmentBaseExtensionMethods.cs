/*
 * Produces the pair of environment ids used by message contracts: the environment's own id, and
 * its parent's id when it is an ephemeral environment.
 */
using Octopus.Core.Model.Environments;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Extensions;

public static class DeploymentEnvironmentBaseExtensionMethods
{
    public static (DeploymentEnvironmentId deploymentEnvironmentId, DeploymentEnvironmentId? ephemeralParentEnvironmentId) GetEnvironmentIds(
        this DeploymentEnvironmentBase deploymentEnvironmentBase)
    {
        var deploymentEnvironmentId = deploymentEnvironmentBase.Id.ToDeploymentEnvironmentId();
        // The parent id is null both for non-ephemeral environments and for ephemeral ones without
        // a parent.
        var ephemeralParentEnvironmentId = deploymentEnvironmentBase is EphemeralDeploymentEnvironment ephemeralDeploymentEnvironment
                                           && ephemeralDeploymentEnvironment.ParentEnvironmentId != null
            ? ephemeralDeploymentEnvironment.ParentEnvironmentId.ToDeploymentEnvironmentId()
            : null;

        return (deploymentEnvironmentId, ephemeralParentEnvironmentId);
    }
}
