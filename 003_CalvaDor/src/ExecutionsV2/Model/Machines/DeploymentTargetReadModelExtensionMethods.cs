/*
 * Adds a Get extension that returns the deployment target for an id, or throws
 * EntityNotFoundException tagged with the DeploymentTarget type and the requested id value when
 * GetOrNull finds nothing, so callers never receive null.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Extensions;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Machines;

public static class DeploymentTargetReadModelExtensionMethods
{
    public static async Task<ExecutionsDeploymentTarget> Get(this IDeploymentTargetsReadModel deploymentTargetsReadModel, MachineId id, CancellationToken cancellationToken)
    {
        return await deploymentTargetsReadModel.GetOrNull(id, cancellationToken) ??
               throw new EntityNotFoundException().WithEntityType<DeploymentTarget>().WithData("Id", id.Value);
    }
}
