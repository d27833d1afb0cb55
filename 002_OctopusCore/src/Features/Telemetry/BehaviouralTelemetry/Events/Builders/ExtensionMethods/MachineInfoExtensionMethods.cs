/*
 * Converts deployment targets and workers into the same MachineInfo shape. The Type is taken from
 * the endpoint's deployment target type id, so both kinds share one lookup format.
 */
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;

public static class MachineInfoExtensionMethods
{
    public static MachineInfo ToMachineInfo(this DeploymentTarget deploymentTarget)
    {
        return new MachineInfo(deploymentTarget.Name, deploymentTarget.Id, deploymentTarget.Endpoint.DeploymentTargetType.Id);
    }

    public static MachineInfo ToMachineInfo(this Worker worker)
    {
        return new MachineInfo(worker.Name, worker.Id, worker.Endpoint.DeploymentTargetType.Id);
    }
}
