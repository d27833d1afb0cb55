/*
 * Turns a deployment resource step start trigger into the execution-contract enum.
 * StartAfterPrevious and StartWithPrevious map by name, and any other value throws
 * InvalidOperationException, so both enums must keep the same members for this call to succeed.
 */
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class ExecutionStepStartTriggerMapper
{
    public static ExecutionStepStartTrigger Map(DeploymentStepStartTrigger deploymentStepStartTrigger) =>
        deploymentStepStartTrigger switch
        {
            DeploymentStepStartTrigger.StartAfterPrevious => ExecutionStepStartTrigger.StartAfterPrevious,
            DeploymentStepStartTrigger.StartWithPrevious => ExecutionStepStartTrigger.StartWithPrevious,
            _ => throw new InvalidOperationException($"Unable to map {deploymentStepStartTrigger} to ExecutionStepPackageRequirement")
        };
}
