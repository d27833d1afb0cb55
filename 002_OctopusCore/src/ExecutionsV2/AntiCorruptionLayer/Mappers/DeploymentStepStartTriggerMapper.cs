/*
 * Maps an execution-contract step start trigger to its deployment counterpart. StartAfterPrevious
 * and StartWithPrevious map by name, and anything else throws InvalidOperationException rather
 * than falling back to a default trigger.
 */
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class DeploymentStepStartTriggerMapper
{
    public static DeploymentStepStartTrigger Map(ExecutionStepStartTrigger executionStepStartTrigger) =>
        executionStepStartTrigger switch
        {
            ExecutionStepStartTrigger.StartAfterPrevious => DeploymentStepStartTrigger.StartAfterPrevious,
            ExecutionStepStartTrigger.StartWithPrevious => DeploymentStepStartTrigger.StartWithPrevious,
            _ => throw new InvalidOperationException($"Unable to map {executionStepStartTrigger} to DeploymentStepStartTrigger")
        };
}
